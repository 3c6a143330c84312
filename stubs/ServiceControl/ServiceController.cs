// STAND-IN: not Windows' service control. The Service Control Manager is a host that this machine
// lacks, and Mono's ServiceController is not implemented here. This is what the service manager
// (003) calls of it, on a service table kept in the folder that the environment variable
// PSS_SERVICES names: a file NAME.service for each installed service, its lines the service
// program's path and the account it runs as. A service runs under mono-service with the lock file
// NAME.lock in that folder, which holds the process id while it runs.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		StartPending = 2,
		StopPending = 3,
		Running = 4,
		ContinuePending = 5,
		PausePending = 6,
		Paused = 7,
	}

	public class ServiceController
	{
		const int SIGTERM = 15, SIGUSR1 = 10, SIGUSR2 = 12;

		[DllImport("libc", SetLastError = true)]
		static extern int kill(int pid, int signal);

		internal static string Folder
		{
			get { return Environment.GetEnvironmentVariable("PSS_SERVICES"); }
		}

		readonly string m_program;
		readonly string m_lockFile;
		ServiceControllerStatus m_status;
		// StartPending or StopPending from a Start or Stop until the lock file shows the change.
		ServiceControllerStatus m_pending;

		ServiceController(string file)
		{
			ServiceName = Path.GetFileNameWithoutExtension(file);
			m_program = File.ReadAllLines(file)[0];
			m_lockFile = Path.Combine(Folder, ServiceName + ".lock");
			Refresh();
		}

		public static ServiceController[] GetServices()
		{
			if (!Directory.Exists(Folder))
				return new ServiceController[0];
			return Directory.GetFiles(Folder, "*.service").Select(file => new ServiceController(file)).ToArray();
		}

		public string ServiceName { get; private set; }

		public ServiceControllerStatus Status
		{
			get { return m_status; }
		}

		/// <summary>
		/// The process id in the lock file, if that process lives; else 0.
		/// </summary>
		int processId()
		{
			int id;
			string text;
			try { text = File.ReadAllText(m_lockFile); }
			catch (IOException) { return 0; }
			return int.TryParse(text.Trim(), out id) && kill(id, 0) == 0 ? id : 0;
		}

		public void Refresh()
		{
			ServiceControllerStatus status = processId() != 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
			if ((m_pending == ServiceControllerStatus.StartPending && status == ServiceControllerStatus.Stopped)
				|| (m_pending == ServiceControllerStatus.StopPending && status == ServiceControllerStatus.Running))
				status = m_pending;
			else
				m_pending = 0;
			m_status = status;
		}

		public void Start()
		{
			if (processId() != 0)
				throw new InvalidOperationException("An instance of the service is already running.");
			// A lock file left by a service that died: mono-service does not start over it.
			File.Delete(m_lockFile);
			m_status = m_pending = ServiceControllerStatus.StartPending;
			Process.Start(new ProcessStartInfo("mono-service", "-l:" + m_lockFile + " -d:" + Folder + " " + m_program) { UseShellExecute = false }).WaitForExit();
		}

		void signal(int number)
		{
			int id = processId();
			if (id == 0)
				throw new InvalidOperationException("The service has not been started.");
			kill(id, number);
		}

		public void Stop()
		{
			signal(SIGTERM);
			m_status = m_pending = ServiceControllerStatus.StopPending;
		}

		public void Pause()
		{
			signal(SIGUSR1);
		}

		public void Continue()
		{
			signal(SIGUSR2);
		}
	}
}
