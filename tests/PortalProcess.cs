/*
 * Runs the portal program as a separate mono process on a given port, over a new temporary folder
 * seeded with a users.txt login, and returns only once the port accepts connections. Tests hand it
 * actions as files dropped into the folder's queue subfolder and read back its per-action log and
 * result files under actions. Dispose kills the process and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

/// <summary>
/// The portal stand-in (stubs/Portal), run as its own process on a port of this machine with a
/// fresh folder.
/// </summary>
public sealed class PortalProcess : IDisposable
{
	public readonly int Port;
	public readonly string Folder;
	Process m_process;

	public PortalProcess(int port)
	{
		Port = port;
		Folder = Path.Combine(Path.GetTempPath(), "pss-portal-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Folder);
		File.WriteAllText(Path.Combine(Folder, "users.txt"), "psm:secret\n");
		Start();
	}

	public string Url { get { return "http://localhost:" + Port; } }

	public string File_(params string[] parts) { return Path.Combine(Folder, Path.Combine(parts)); }

	public void Start()
	{
		// Portal.exe is looked up beside the test assembly. The loop tries a TCP connect up to 100
		// times, 100 ms apart, so about 10 seconds pass before the timeout.
		string exe = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Portal.exe");
		m_process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Port + " \"" + Folder + "\"") { UseShellExecute = false });
		for (int i = 0; i < 100; i++)
		{
			try { using (new TcpClient("127.0.0.1", Port)) return; }
			catch (SocketException) { Thread.Sleep(100); }
		}
		throw new TimeoutException("The portal stand-in did not start.");
	}

	public void Stop()
	{
		if (m_process != null && !m_process.HasExited)
		{
			m_process.Kill();
			m_process.WaitForExit();
		}
	}

	/// <summary>
	/// Queues an action and waits until the portal has its finish (or the time runs out); returns its log.
	/// </summary>
	public string Run(int id, int type, string data, int seconds = 30)
	{
		Queue(id, type, data);
		return WaitFor(id, "finish", seconds);
	}

	/// <summary>
	/// The action is written under a temporary name and then moved, so it appears in queue under
	/// its .action name only once fully written.
	/// </summary>
	public void Queue(int id, int type, string data)
	{
		string temporary = File_(id + ".tmp");
		File.WriteAllText(temporary, type + "\n" + data);
		File.Move(temporary, File_("queue", id + ".action"));
	}

	public string WaitFor(int id, string text, int seconds = 30)
	{
		string log = File_("actions", id + ".log");
		DateTime until = DateTime.Now.AddSeconds(seconds);
		while (DateTime.Now < until)
		{
			// Once the text appears, the log is read again 100 ms later, giving the portal time to
			// write the lines that follow. On timeout, whatever log exists is returned, or "(no
			// log)" if there is none.
			if (File.Exists(log) && File.ReadAllText(log).Contains(text))
			{
				Thread.Sleep(100);
				return File.ReadAllText(log);
			}
			Thread.Sleep(100);
		}
		return File.Exists(log) ? File.ReadAllText(log) : "(no log)";
	}

	public string Result(int id)
	{
		return File.ReadAllText(File_("actions", id + ".result"));
	}

	public void Dispose()
	{
		Stop();
		try { Directory.Delete(Folder, true); } catch { }
	}
}
