using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using PrintShopServer.Monitoring;
using PrintShopServer.Monitoring.Remoting;
using Xunit;
using Monitor = PrintShopServer.Monitoring.Remoting.Monitor;

/// <summary>
/// The service program itself, started under mono-service beside the portal stand-in, and read
/// from this process over IPC. The event log is read while no service writes to it.
/// </summary>
public class ServiceProcessTests
{
	static string service = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PrintShopServer.exe");
	static Monitor s_monitor;

	static EventLogEntry[] entries()
	{
		using (EventLog log = new EventLog("PrintShopServer"))
			return log.Entries.Cast<EventLogEntry>().ToArray();
	}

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
	static Process start(string lockFile, string folder)
	{
		if (s_monitor == null)
		{
			new RemotingClient().Start();
			s_monitor = new Monitor();
		}
		Process process = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + lockFile + " -d:" + folder + " " + service) { UseShellExecute = false });
		Assert.True(waitFor(() => s_monitor.PswClients_Count >= 1, 30));
		return process;
	}

	static void stop(string lockFile, Process process)
	{
		Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
		Assert.True(process.WaitForExit(60000));
	}

	[Fact]
	public void TheServiceStartsIsMonitoredOverIpcAndStops()
	{
		using (PortalProcess portal = new PortalProcess(8095))
		{
			string temporary = Path.Combine(portal.Folder, "temporary");
			Directory.CreateDirectory(Path.Combine(temporary, "left-over"));
			ServiceTests.Server.Settings(new object[] { "PrintShopWebURL", portal.Url, "TemporaryFiles", temporary, "ThreadCountMin", 2 });
			string lockFile = Path.Combine(portal.Folder, "service.lock");
			Process running = null;
			try
			{
				int logged = entries().Length;
				running = start(lockFile, portal.Folder);
				Assert.True(RemotingServices_IsProxy(s_monitor));
				Assert.Equal(2, s_monitor.PsmInstances_Count);
				Assert.False(Directory.Exists(Path.Combine(temporary, "left-over")));
				Assert.True(waitFor(() => Directory.GetFiles(portal.File_("system")).Length == 1, 10));
				portal.Run(1, 16, "");
				Assert.Contains("upgrade?dongle_id=0", portal.Result(1));
				stop(lockFile, running);
				Assert.False(Directory.Exists(temporary));
				EventLogEntry[] since = entries().Skip(logged).ToArray();
				Assert.Contains(since, e => e.InstanceId == (long)EventId.PSS_ServiceStartup && e.Message.StartsWith("STARTUP: PrintShopServer successfully started"));
				Assert.Equal((long)EventId.PSS_ServiceShutdown, since.Last().InstanceId);
				Assert.Equal(2, since.Count(e => e.Message.StartsWith("PrintShop Mail Instance created.")));
				Assert.Contains(since, e => e.InstanceId == (long)EventId.PSS_Ipc_Monitor);

				// a start that is never stopped, and the next start
				running = start(lockFile, portal.Folder);
				Thread.Sleep(1000);
				running.Kill();
				running.WaitForExit();
				File.Delete(lockFile);
				logged = entries().Length;
				running = start(lockFile, portal.Folder);
				stop(lockFile, running);
				running = null;
				Assert.Contains(entries().Skip(logged), e => e.Message.Contains("Last shutdown of PrintShopServer FAILED"));
			}
			finally
			{
				if (running != null && !running.HasExited)
					stop(lockFile, running);
				ServiceTests.Server.Settings(new object[] { "PrintShopWebURL", null, "TemporaryFiles", null, "ThreadCountMin", null });
			}
		}
	}

	static bool RemotingServices_IsProxy(object value)
	{
		return System.Runtime.Remoting.RemotingServices.IsTransparentProxy(value);
	}
}
