using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using PrintShopServer.Monitoring;
using PrintShopServer.PrintShopWeb;
using Xunit;

/// <summary>
/// The service's jobs, through PswClients as PSS joins it, with the engine and portal stand-ins.
/// </summary>
public class ServiceTests : IClassFixture<ServiceTests.Server>
{
	public class Server : IDisposable
	{
		public readonly PortalProcess Portal = new PortalProcess(8096);
		public readonly PswClients Clients;
		public readonly string Spool = Path.Combine(Path.GetTempPath(), "psm-spool");

		public Server()
		{
			// These limits drive later assertions: a maximum of three clients with one printing at
			// a time, and a four-second timeout that shows up in the hang message.
			Settings(new object[] { "PrintShopWebURL", Portal.Url, "ThreadCountMin", 1, "ThreadCountMax", 3, "ThreadCountMaxPrint", 1,
				"ThreadTimeoutSeconds", 4, "TemporaryFiles", Path.Combine(Portal.Folder, "temporary") });
			// The template has two layouts. There are three people, and Bob has an empty City,
			// which the preflight reports as record 2.
			File.WriteAllText(Portal.File_("letter.tpl"), "Dear [Name] of [City]\nEnvelope for [Name]\n");
			File.WriteAllText(Portal.File_("people.csv"), "Name,City\nAnna,Gent\nBob,\nCarla,Lyon\n");
			StringBuilder many = new StringBuilder("Name,City\n");
			// 20000 records keep a print busy long enough to be cancelled or to hold the print
			// slot.
			for (int i = 0; i < 20000; i++)
				many.Append("Person ").Append(i).Append(",Town\n");
			File.WriteAllText(Portal.File_("many.csv"), many.ToString());
			// The flag is reset before the clients start, so a status sent in an earlier run does
			// not hide this one.
			PswClient.StatusUpdated = false;
			Clients = new PswClients();
			// Registered before Start so that PssSystemData counts these clients.
			PssSystemData.PswClients = Clients;
			Assert.True(Clients.Start());
		}

		/// <summary>
		/// Takes name/value pairs flattened into one array. A null value deletes the name, and
		/// deleting a name that is missing does not throw.
		/// </summary>
		public static void Settings(object[] pairs)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PrintShopServer"))
				for (int i = 0; i < pairs.Length; i += 2)
					if (pairs[i + 1] == null)
						key.DeleteValue((string)pairs[i], false);
					else
						key.SetValue((string)pairs[i], pairs[i + 1]);
		}

		public void Dispose()
		{
			Clients.Stop();
			Portal.Dispose();
			Settings(new object[] { "PrintShopWebURL", null, "ThreadCountMin", null, "ThreadCountMax", null, "ThreadCountMaxPrint", null,
				"ThreadTimeoutSeconds", null, "TemporaryFiles", null });
		}
	}

	readonly Server m_server;
	readonly PortalProcess m_portal;

	public ServiceTests(Server server)
	{
		m_server = server;
		m_portal = server.Portal;
	}

	/// <summary>
	/// Attributes go on the Render element, and children follow the template and database URIs.
	/// </summary>
	string render(string attributes, string children, string database = "people.csv")
	{
		return "<PrintShopCommunication version=\"1.3\"><PSW_to_PSS language=\"EN\"><Render " + attributes + "><template_uri>" + m_portal.Url
			+ "/letter.tpl</template_uri><database_uri>" + m_portal.Url + "/" + database + "</database_uri>" + children + "</Render></PSW_to_PSS></PrintShopCommunication>";
	}

	/// <summary>
	/// Reads the first occurrence of name="..." in the text.
	/// </summary>
	static string attribute(string xml, string name)
	{
		int at = xml.IndexOf(name + "=\"") + name.Length + 2;
		return xml.Substring(at, xml.IndexOf('"', at) - at);
	}

	/// <summary>
	/// Parses the first log line containing the text, whose first 12 characters are a timestamp
	/// such as 12:03:07.250.
	/// </summary>
	static DateTime time(string log, string text)
	{
		string line = log.Split('\n').First(l => l.Contains(text));
		return DateTime.ParseExact(line.Substring(0, 12), "HH:mm:ss.fff", null);
	}

	/// <summary>
	/// Joins every message in the log, including entries from earlier tests and runs.
	/// </summary>
	static string eventLog()
	{
		using (EventLog log = new EventLog("PrintShopServer"))
			return string.Join("\n", log.Entries.Cast<EventLogEntry>().Select(e => e.Message));
	}

	[Fact]
	public void StartCreatesTheMinimumOfInstancesAndSendsTheStatusOnce()
	{
		Assert.True(PssSystemData.PsmInstances_Count >= 1);
		Assert.True(PssSystemData.PswClients_Count >= 1);
		// Waits so that a second status upload would have arrived before the single-file check.
		Thread.Sleep(4000);
		string[] status = Directory.GetFiles(m_portal.File_("system"));
		Assert.Single(status);
		Assert.Contains("<Status dongle_id=\"0\"", File.ReadAllText(status[0]));
	}

	[Fact]
	public void StopThenStartBringsTheInstancesAndAClientBack()
	{
		m_server.Clients.Stop();
		Assert.Equal(new[] { 0, 0 }, new[] { PssSystemData.PswClients_Count, PssSystemData.PsmInstances_Count });
		Assert.True(m_server.Clients.Start());
		// With ThreadCountMin 1, one client and one instance come back.
		Assert.Equal(new[] { 1, 1 }, new[] { PssSystemData.PswClients_Count, PssSystemData.PsmInstances_Count });
		Assert.Contains("finish status=4", m_portal.Run(20, 1, render("", "<jpeg layout_number=\"1\"/>")));
	}

	[Fact]
	public void AJpegPreviewIsUploadedAndNamedInTheResult()
	{
		Assert.Contains("finish status=4", m_portal.Run(1, 1, render("", "<jpeg layout_number=\"2\"/>")));
		string file = attribute(m_portal.Result(1), "filename");
		byte[] jpeg = File.ReadAllBytes(m_portal.File_("uploads", file));
		// FF D8 is the JPEG start-of-image marker.
		Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2).ToArray());
	}

	[Fact]
	public void APdfPreviewIsUploadedWithProgressOrWrittenToItsDestination()
	{
		string log = m_portal.Run(2, 2, render("", "<pdf preview=\"true\"/>"));
		Assert.Contains("update progress=", log);
		Assert.Contains("finish status=4", log);
		string file = attribute(m_portal.Result(2), "filename");
		Assert.StartsWith("%PDF", File.ReadAllText(m_portal.File_("uploads", file)));

		string destination = m_portal.File_("out", "letters.pdf");
		Assert.Contains("finish status=4", m_portal.Run(3, 2, render("destination_path=\"" + destination + "\"", "<pdf/>")));
		// Three records times two layouts gives six pages.
		Assert.Contains("number_of_pages=\"6\" number_of_layouts=\"2\"", m_portal.Result(3));
		Assert.StartsWith("%PDF", File.ReadAllText(destination));
	}

	[Fact]
	public void APreflightReturnsTheWarnings()
	{
		Assert.Contains("finish status=4", m_portal.Run(4, 4, render("", "<preflight/>")));
		Assert.Contains("<warning record=\"2\" field=\"City\"", m_portal.Result(4));
	}

	[Fact]
	public void APrintGoesToTheGivenPrinterOrToAFile()
	{
		string spool = Path.Combine(m_server.Spool, "srv_LaserT.prn");
		File.Delete(spool);
		// Records 2 to 3 are Bob and Carla, so Anna is absent; two records times two layouts times
		// two copies gives eight pages.
		Assert.Contains("finish status=4", m_portal.Run(5, 8, render("first_record=\"2\" last_record=\"3\"",
			"<printer><printer_name>LaserT</printer_name><server_name>srv</server_name></printer><print copies=\"2\"/>")));
		Assert.Contains("number_of_pages=\"8\"", m_portal.Result(5));
		string printed = File.ReadAllText(spool);
		Assert.Contains("Dear Carla of Lyon", printed);
		Assert.DoesNotContain("Anna", printed);

		Directory.CreateDirectory(m_portal.File_("printed"));
		string destination = m_portal.File_("printed", "letters.prn");
		// Without a record range every record is printed, so Anna's envelope appears.
		Assert.Contains("finish status=4", m_portal.Run(6, 8, render("destination_path=\"" + destination + "\"", "<print/>")));
		Assert.Contains("Envelope for Anna", File.ReadAllText(destination));
	}

	[Fact]
	public void TheDongleActionsAnswerTheUpgradeUrlAndRefuseTheRest()
	{
		Assert.Contains("finish status=4", m_portal.Run(7, 16, ""));
		Assert.Contains("upgrade?dongle_id=0", m_portal.Result(7));
		Assert.Contains("finish status=5", m_portal.Run(8, 32, "<PrintShopCommunication version=\"1.3\"><PSW_to_PSS><Upgrade>QUJD</Upgrade></PSW_to_PSS></PrintShopCommunication>"));
		Assert.Contains("Could not upgrade the dongle", m_portal.Result(8));
		Assert.Contains("finish status=5", m_portal.Run(9, 64, ""));
		Assert.Contains("<event severity=\"error\"", m_portal.Result(9));
	}

	[Fact]
	public void AThreadHangingLongerThanTheBusyTimeoutFailsAndIsReplaced()
	{
		// The job hangs past the four-second ThreadTimeoutSeconds, so the log names four inactive
		// seconds.
		Assert.Contains("finish status=5", m_portal.Run(10, 1 << 30, "8", 20));
		Assert.Contains("Hanging PrintShop Mail thread.", m_portal.Result(10));
		Assert.Contains("Hanging PrintShop Mail thread terminated after 4 inactive seconds.", eventLog());
		// Gives the pool time to replace the terminated instance before it is counted.
		Thread.Sleep(1000);
		Assert.True(PssSystemData.PsmInstances_Count >= 1);
		Assert.Contains("finish status=4", m_portal.Run(11, 16, ""));
	}

	[Fact]
	public void ACancelFromThePortalStopsTheJob()
	{
		// The cancel file for job 12 exists before the long many.csv print starts, so the job sees
		// it while still running.
		File.WriteAllText(m_portal.File_("cancel", "12"), "");
		string log = m_portal.Run(12, 8, render("", "<print/>", "many.csv"), 60);
		Assert.Contains("update progress=1 status=2", log);
		Assert.Contains("finish status=5", log);
		Assert.Contains("cancelled", m_portal.Result(12));
	}

	[Fact]
	public void InvalidRenderDataAndAnUnknownActionTypeAreReportedAsErrors()
	{
		Assert.Contains("finish status=5", m_portal.Run(13, 1, "<garbage/>"));
		Assert.Contains("Invalid JPEG rendering data sent by PrintShop Web.", m_portal.Result(13));
		Assert.Contains("finish status=5", m_portal.Run(14, 128, ""));
		Assert.Contains("The value of actiontype was set to 128, which is invalid.", m_portal.Result(14));
		Assert.Contains("ActionType: 128", eventLog());
	}

	[Fact]
	public void MoreWorkThanIdleClientsKeepsTheLastSlotForPreviewsAndThePrintLimit()
	{
		// maximum 3 clients, one of them printing at a time
		m_portal.Queue(15, 8, render("", "<print/>", "many.csv"));
		m_portal.WaitFor(15, "handed out");
		m_portal.Queue(16, 1 << 30, "3");
		m_portal.WaitFor(16, "handed out");
		m_portal.Queue(17, 8, render("", "<print/>"));
		m_portal.Queue(18, 1, render("", "<jpeg/>"));
		string print = m_portal.WaitFor(15, "finish", 60), hang = m_portal.WaitFor(16, "finish"),
			secondPrint = m_portal.WaitFor(17, "finish"), preview = m_portal.WaitFor(18, "finish");
		Assert.Contains("finish status=4", print + hang + secondPrint + preview);
		DateTime firstDone = new[] { time(print, "finish"), time(hang, "finish") }.Min();
		Assert.True(time(preview, "handed out") < firstDone, preview);
		Assert.True(time(secondPrint, "handed out") >= firstDone, secondPrint);
	}

	[Fact]
	public void AnUnreachablePortalIsLoggedAndAskedAgain()
	{
		// Stopping the portal for four seconds makes the clients' requests fail and get logged as
		// ConnectFailure. After the restart a job must still finish within 40 seconds.
		m_portal.Stop();
		Thread.Sleep(4000);
		m_portal.Start();
		Assert.Contains("ConnectFailure", eventLog());
		Assert.Contains("finish status=4", m_portal.Run(19, 16, "", 40));
	}
}
