/*
 * Runs the installed service program end to end and reads it from this process over IPC. The test
 * writes registry settings and a descriptor folder named by PSS_SERVICES, starts the service
 * through PssService, and waits on a Monitor proxy until the service reports a client. It checks
 * the event log entries written since a recorded count. Then it restarts the IPC client, kills the
 * service process whose id is in the lock file, and checks that the next start logs the failed
 * shutdown. The static client and monitor are created on the first start and shared by later
 * starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using PrintShopServer.Monitoring;
using PrintShopServer.Monitoring.Remoting;
using PrintShopServer.Service;
using Xunit;
using Monitor = PrintShopServer.Monitoring.Remoting.Monitor;

/// <summary>
/// The service program itself, started and stopped by the service manager's PssService through the
/// service control stand-in beside the portal stand-in, and read from this process over IPC. The
/// event log is read while no service writes to it.
/// </summary>
public class ServiceProcessTests
{
	/// <summary>
	/// The executable must sit beside the test assembly; its path becomes the first line of the
	/// service descriptor.
	/// </summary>
	static string service = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PrintShopServer.exe");
	static Monitor s_monitor;
	static RemotingClient s_client = new RemotingClient();

	/// <summary>
	/// Returns the whole log; callers use Skip with an earlier length to keep only entries written
	/// after that point.
	/// </summary>
	internal static EventLogEntry[] entries()
	{
		using (EventLog log = new EventLog("PrintShopServer"))
			return log.Entries.Cast<EventLogEntry>().ToArray();
	}

	/// <summary>
	/// Polls every 200 ms until the deadline. An exception from the condition counts as "not yet",
	/// so IPC calls that fail while the service is still starting are retried rather than failing
	/// the test.
	/// </summary>
	static bool waitFor(Func<bool> condition, int seconds)
	{
		for (DateTime until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(200))
			try
			{
				if (condition())
					return true;
			}
			catch (Exception)
			{
			}
		return false;
	}

	/// <summary>
	/// Starts the service and waits until its monitor answers over IPC.
	/// </summary>
	static void start(PssService pss)
	{
		// The IPC client is started before the first Monitor is created, and both are reused by
		// every later start.
		if (s_monitor == null)
		{
			s_client.Start();
			s_monitor = new Monitor();
		}
		pss.Start();
		Assert.True(waitFor(() => pss.Status == ServiceControllerStatus.Running, 30));
		// A client count of at least one means the service answers over IPC and has started its
		// work.
		Assert.True(waitFor(() => s_monitor.PswClients_Count >= 1, 30));
	}

	static void stop(PssService pss)
	{
		pss.Stop();
		Assert.True(waitFor(() => pss.Status == ServiceControllerStatus.Stopped, 60));
	}

	[Fact]
	public void TheServiceStartsIsMonitoredOverIpcAndStops()
	{
		using (PortalProcess portal = new PortalProcess(8095))
		{
			string temporary = Path.Combine(portal.Folder, "temporary");
			Directory.CreateDirectory(Path.Combine(temporary, "left-over"));
			ServiceTests.Server.Settings(new object[] { "PrintShopWebURL", portal.Url, "TemporaryFiles", temporary, "ThreadCountMin", 2 });
			// The old PSS_SERVICES value is kept so the finally block can restore it.
			string services = Path.Combine(portal.Folder, "services"), before = Environment.GetEnvironmentVariable("PSS_SERVICES");
			Directory.CreateDirectory(services);
			// The descriptor holds two lines: the executable path and the account name.
			File.WriteAllLines(Path.Combine(services, "PrintShopServer.service"), new[] { service, Environment.UserName });
			Environment.SetEnvironmentVariable("PSS_SERVICES", services);
			PssService pss = new PssService();
			try
			{
				Assert.True(pss.Connect());
				int logged = entries().Length;
				start(pss);
				Assert.True(RemotingServices_IsProxy(s_monitor));
				// Two matches the ThreadCountMin of 2 written above.
				Assert.Equal(2, s_monitor.PsmInstances_Count);
				Assert.False(Directory.Exists(Path.Combine(temporary, "left-over")));
				Assert.True(waitFor(() => Directory.GetFiles(portal.File_("system")).Length == 1, 10));
				portal.Run(1, 16, "");
				Assert.Contains("upgrade?dongle_id=0", portal.Result(1));
				stop(pss);
				Assert.False(Directory.Exists(temporary));
				EventLogEntry[] since = entries().Skip(logged).ToArray();
				Assert.Contains(since, e => e.InstanceId == (long)EventId.PSS_ServiceStartup && e.Message.StartsWith("STARTUP: PrintShopServer successfully started"));
				// Shutdown must be the last entry, so nothing may log after it.
				Assert.Equal((long)EventId.PSS_ServiceShutdown, since.Last().InstanceId);
				Assert.Equal(2, since.Count(e => e.Message.StartsWith("PrintShop Mail Instance created.")));
				Assert.Contains(since, e => e.InstanceId == (long)EventId.PSS_Ipc_Monitor);

				// the IPC client stopped and started again
				s_client.Stop();
				s_client.Start();
				s_monitor = new Monitor();

				// a start that is never stopped, and the next start
				start(pss);
				Thread.Sleep(1000);
				// The lock file holds the service's process id; killing that process leaves a
				// start that was never stopped.
				Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(services, "PrintShopServer.lock")))).Kill();
				Assert.True(waitFor(() => pss.Status == ServiceControllerStatus.Stopped, 10));
				logged = entries().Length;
				start(pss);
				stop(pss);
				Assert.Contains(entries().Skip(logged), e => e.Message.Contains("Last shutdown of PrintShopServer FAILED"));
			}
			finally
			{
				// Stops a service left running by a failed assertion; the null values then delete
				// the registry settings.
				if (pss.Status == ServiceControllerStatus.Running)
					stop(pss);
				Environment.SetEnvironmentVariable("PSS_SERVICES", before);
				ServiceTests.Server.Settings(new object[] { "PrintShopWebURL", null, "TemporaryFiles", null, "ThreadCountMin", null });
			}
		}
	}

	static bool RemotingServices_IsProxy(object value)
	{
		return System.Runtime.Remoting.RemotingServices.IsTransparentProxy(value);
	}
}
