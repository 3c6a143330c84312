/*
 * Checks, one rule per test, what the server library's jobs rest on. These include how a render
 * element becomes range, copies, printer and paths, and that messages it builds pass the schema.
 * They also cover how Configuration validates and stores settings, how the instance pool chooses,
 * and LockManager's turn order. Several tests change process-wide state (stored Configuration,
 * PsmInstances.loadVersions, PssSystemData.SimulationMode, server settings) and put it back in
 * finally, because later tests read the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using PrintShopServer;
using PrintShopServer.Diagnostics;
using PrintShopServer.Monitoring;
using PrintShopServer.PrintShopMail;
using PrintShopServer.PrintShopWeb;
using PrintShopServer.Threading;
using Xunit;
using Communication = PrintShopServer.Xml;

/// <summary>
/// The rules the service's jobs rest on, in the server library (005).
/// </summary>
public class ServerLibraryTests
{
	static XmlElement render(string xml)
	{
		XmlDocument document = new XmlDocument();
		document.LoadXml(xml);
		return document.DocumentElement;
	}

	[Fact]
	public void ARenderRequestGivesRangeCopiesLayoutAndPrinter()
	{
		// For Print the range comes from first_record and last_record, copies from print/@copies,
		// and a printer with a server name becomes the UNC path \\srv\Laser1.
		PsmRenderAction print = new PsmRenderAction(RenderType.Print, render(
			"<Render first_record='3' last_record='7' destination_path='/tmp/out.prn'><template_uri>t.tpl</template_uri><database_uri>d.csv</database_uri>"
			+ "<printer><printer_name>Laser1</printer_name><server_name>srv</server_name></printer><print copies='2'/></Render>"));
		Assert.Equal(3, print.IndexFrom);
		Assert.Equal(7, print.IndexTo);
		Assert.Equal(2, print.NumCopies);
		Assert.Equal(@"\\srv\Laser1", print.PrinterOverride);
		Assert.Equal("t.tpl", print.TemplateURL);
		Assert.Equal("d.csv", print.DatabaseURL);
		Assert.Equal("/tmp/out.prn", print.DestinationPath);

		// For JPEG the range is the single layout_number, 2 to 2, and a printer without
		// server_name is used by its bare name.
		PsmRenderAction jpeg = new PsmRenderAction(RenderType.JPEG, render(
			"<Render><template_uri>t</template_uri><database_uri>d</database_uri><jpeg layout_number='2'/><printer><printer_name>Local</printer_name></printer></Render>"));
		Assert.Equal(2, jpeg.IndexFrom);
		Assert.Equal(2, jpeg.IndexTo);
		Assert.Equal("Local", jpeg.PrinterOverride);
	}

	[Fact]
	public void ARenderRequestWithoutRangeCoversTheWholeDatabaseOnce()
	{
		// Without range attributes the request runs from 1 to 10000000 with one copy, no printer
		// override and an empty destination. Other attributes of the output element stay readable
		// through GetAttribute.
		PsmRenderAction pdf = new PsmRenderAction(RenderType.PDF, render(
			"<Render><template_uri>t</template_uri><database_uri>d</database_uri><pdf preview='true'/></Render>"));
		Assert.Equal(1, pdf.IndexFrom);
		Assert.Equal(10000000, pdf.IndexTo);
		Assert.Equal(1, pdf.NumCopies);
		Assert.Null(pdf.PrinterOverride);
		Assert.Equal("true", pdf.GetAttribute("preview"));
		Assert.Equal(string.Empty, pdf.DestinationPath);

		PsmRenderAction jpeg = new PsmRenderAction(RenderType.JPEG, render("<Render><template_uri>t</template_uri><database_uri>d</database_uri></Render>"));
		Assert.Equal(1, jpeg.IndexFrom);
		// Without a jpeg element the range still starts at 1. A request lacking database_uri is
		// expected to fail with NullReferenceException in the constructor.
		Assert.Throws<NullReferenceException>(() => new PsmRenderAction(RenderType.PDF, render("<Render><template_uri>t</template_uri></Render>")));
	}

	[Fact]
	public void TheMessagesTheServerBuildsAndReadsPassTheSchema()
	{
		// Each message is built through the library's own constructors and must report IsValid,
		// with its Xml shown on failure. It must also parse again from that Xml without throwing.
		Communication.Render request = new Communication.Render("http://portal/t.tpl", "http://portal/d.csv");
		request.addPrinter("Laser1", "srv");
		request.addPdfInfo(true, false, "/tmp/out.pdf");
		request.addPrintInfo();
		XmlDocument status = new XmlDocument();
		status.LoadXml("<versions><version>1</version></versions>");
		XmlDocument warnings = new XmlDocument();
		warnings.LoadXml("<Preflight><Preflight_Warnings><warning record='1' field='City'/></Preflight_Warnings></Preflight>");
		foreach (Communication.PrintShopCommunication message in new Communication.PrintShopCommunication[] {
			request,
			new Communication.Upgrade("QUJD"),
			new Communication.Events(PrintShopServer.Monitoring.EventId.PSS_FailedToRender, "failed", new Exception("no template")),
			new Communication.RenderResult("preview.jpg", 3, 2),
			new Communication.PreflightRenderResult(warnings.DocumentElement, 0, 2),
			new Communication.Result(Communication.Result.printshop_status.no_output),
			new Communication.Status(0, "6.1.0", status) })
		{
			Assert.True(message.IsValid, message.Xml);
			new Communication.PrintShopCommunication(message.Xml);
		}
	}

	[Fact]
	public void AMessageOutsideTheSchemaIsRefused()
	{
		// A Render without template_uri, and a root element the schema does not know, both throw
		// XmlException when parsed.
		Assert.Throws<XmlException>(() => new Communication.PrintShopCommunication(
			"<PrintShopCommunication version='1.3'><PSW_to_PSS><Render><database_uri>d</database_uri></Render></PSW_to_PSS></PrintShopCommunication>"));
		Assert.Throws<XmlException>(() => new Communication.PrintShopCommunication("<garbage/>"));
	}

	[Fact]
	public void ConfigurationRefusesBadValuesAndKeepsChangesUntilSaved()
	{
		Configuration configuration = new Configuration();
		configuration.ResetDefaults();
		// Setters return an exception object, null on success, instead of throwing. Min above max,
		// a min of 0, a thread TTL of 0 and a document TTL of -2 are refused, and refused values
		// leave Modified false. A document TTL of -1 is accepted below.
		Assert.IsType<ConfigurationThreadRangeException>(configuration.SetThreadCountMinMax(3, 2));
		Assert.IsType<ConfigurationThreadRangeException>(configuration.SetThreadCountMinMax(0, 2));
		Assert.NotNull(configuration.SetThreadTTL(0));
		Assert.NotNull(configuration.SetDocumentTTL(-2));
		Assert.False(configuration.Modified);

		Assert.Null(configuration.SetThreadCountMinMax(2, 6));
		Assert.Null(configuration.SetDocumentTTL(-1));
		Assert.True(configuration.Modified);
		// A new Configuration reads what is stored, so unsaved changes are seen only by the
		// instance that made them until Save.
		Assert.Equal(1, new Configuration().GetThreadCountMin());
		configuration.Save();
		Assert.False(configuration.Modified);
		Assert.Equal(6, new Configuration().GetThreadCountMax());
		Assert.Equal(-1, new Configuration().GetDocumentTTL());

		Assert.Null(configuration.SetThreadTTL(90));
		// Reset discards the unsaved 90, so the thread TTL reads the stored 60 again.
		configuration.Reset();
		Assert.Equal(60, configuration.GetThreadTTL());

		// ResetDefaults stores the defaults, as a fresh Configuration then reads: 1 and 4 threads,
		// and document TTL 300.
		configuration.ResetDefaults();
		Configuration fresh = new Configuration();
		Assert.Equal(1, fresh.GetThreadCountMin());
		Assert.Equal(4, fresh.GetThreadCountMax());
		Assert.Equal(300, fresh.GetDocumentTTL());
	}

	[Fact]
	public void AFreeInstanceWithTheSameUnchangedDocumentIsChosenFirst()
	{
		Configuration configuration = new Configuration();
		configuration.ResetDefaults();
		// Storing 2 to 4 threads makes Start open two instances. loadVersions is static, so it is
		// switched off here and restored in finally.
		configuration.SetThreadCountMinMax(2, 4);
		configuration.Save();
		string folder = Path.Combine(Path.GetTempPath(), "pss-instances-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		string template = Path.Combine(folder, "letter.tpl"), database = Path.Combine(folder, "people.csv");
		File.WriteAllText(template, "Dear [Name]\n");
		File.WriteAllText(database, "Name\nAnna\n");

		PsmInstances instances = new PsmInstances();
		PsmInstances.loadVersions = false;
		Assert.True(instances.Start());
		try
		{
			Assert.Equal(2, instances.Count);
			Guid client = Guid.NewGuid();
			// first is still held when the next instance is asked for, so the pool hands out a
			// different one.
			PsmInstance first = instances.GetInstance(client, template);
			PsmInstance second = instances.GetInstance(client, template);
			Assert.NotSame(first, second);
			// the second one renders the template and so keeps it open
			second.PsmRenderAction = new PsmRenderAction(RenderType.Preflight, render(
				"<Render><template_uri>" + template + "</template_uri><database_uri>" + database + "</database_uri><preflight/></Render>"));
			// After both are released and revived, the pool prefers the instance that already has
			// this unchanged template open, so the next request gets second.
			second.Render();
			Assert.Null(second.PsmRenderAction.ResultException);
			first.Release();
			second.Release();
			first.Revive();
			second.Revive();
			Assert.Same(second, instances.GetInstance(client, template));

			// a render asked of a busy instance is refused and leaves the running job busy
			Thread hanging = new Thread(() => second.HangThread(2));
			hanging.Start();
			Thread.Sleep(300);
			second.Render();
			Assert.IsType<PrintShopServer.Exceptions.BusyException>(second.PsmRenderAction.ResultException);
			Assert.True(second.Busy);
			Assert.True(hanging.Join(5000));
			second.Release();
			second.Revive();

			// a template written since it was opened is closed, and a free instance without one comes first
			File.SetLastWriteTime(template, DateTime.Now.AddMinutes(5));
			Assert.Same(first, instances.GetInstance(client, template));
			Assert.Equal(string.Empty, second.DocumentPath);
		}
		finally
		{
			instances.Stop();
			PsmInstances.loadVersions = true;
			configuration.ResetDefaults();
			Directory.Delete(folder, true);
		}
	}

	[Fact]
	public void AFileUrlIsUsedInPlace()
	{
		string template = Path.GetTempFileName();
		// A file URL returns the local path itself, and once the file is deleted the same call
		// returns null.
		Assert.Equal(template, PrintShopServer.PrintShopWeb.PswTools.DownloadAndSaveFileFromUrl(new Uri(template).AbsoluteUri));
		File.Delete(template);
		Assert.Null(PrintShopServer.PrintShopWeb.PswTools.DownloadAndSaveFileFromUrl(new Uri(template).AbsoluteUri));
	}

	[Fact]
	public void AnAsynchronousUploadOfAMissingFileReportsItsError()
	{
		PrintShopWeb.Runtime.Remoting.PswUploader uploader = new PrintShopWeb.Runtime.Remoting.PswUploader();
		Exception error = null;
		ManualResetEvent uploaded = new ManualResetEvent(false);
		uploader.Uploaded += delegate (PrintShopWeb.Runtime.Remoting.PswUploader sender, string tempFilename, Exception exception) { error = exception; uploaded.Set(); };
		// The missing file is reported through the Uploaded event with FileNotFoundException
		// within 5 seconds, not thrown by UploadFileAsync.
		uploader.UploadFileAsync("http://localhost:8094/upload", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
		Assert.True(uploaded.WaitOne(5000));
		Assert.IsType<FileNotFoundException>(error);
	}

	[Fact]
	public void AReplayedSimulatedRequestIsWorkedAsAPortalAction()
	{
		PsmInstances instances = new PsmInstances();
		PsmInstances.loadVersions = false;
		// In RequestAndResults mode the client is expected to take the queued request and put its
		// outcome in the results queue, which the loop polls for up to 10 seconds.
		PssSystemData.SimulationMode = SimulationMode.RequestAndResults;
		Assert.True(instances.Start());
		PswClient client = new PswClient(instances);
		try
		{
			// An UpgradeURL action with id 7 must come back with the same id and a result
			// containing upgrade?dongle_id=.
			PssSystemData.SimulationRequests_Enqueue(new ActionSimulationData { nActionID = 7, nActionTypeID = (int)ActionType.UpgradeURL, nSimulatedPauseDuration = -1 });
			client.Start(ActionType.Any);
			for (int i = 0; i < 100 && PssSystemData.SimulationResults_Count == 0; i++)
				Thread.Sleep(100);
			ActionSimulationData result = PssSystemData.SimulationResults_Dequeue();
			Assert.Equal(7, result.nActionID);
			Assert.Contains("upgrade?dongle_id=", (string)result.Result);
		}
		finally
		{
			// Simulation mode and loadVersions are static, so they are put back for later tests.
			PssSystemData.SimulationMode = SimulationMode.None;
			client.Dispose();
			instances.Stop();
			PsmInstances.loadVersions = true;
		}
	}

	[Fact]
	public void AClientAsksAgainAfterAnIdleTimeoutAndADisposedOneNoLongerRetries()
	{
		PortalProcess portal = new PortalProcess(8094);
		// Settings takes alternating names and values; WsdlTimeout 1 makes the client stop waiting
		// before the portal answers, and the same names are set to null in finally.
		ServiceTests.Server.Settings(new object[] { "PrintShopWebURL", portal.Url, "WsdlTimeout", 1 });
		PswClient client = new PswClient(new PsmInstances()), retrying = null;
		try
		{
			bool finished = false;
			client.WorkFinished += delegate { finished = true; };
			// the portal holds each getAction for 3 seconds, longer than the client waits
			client.Start(ActionType.Any);
			// After 4 seconds the held getAction has outlasted the timeout. WorkFinished not
			// having fired shows the client did not end its work but asked again.
			Thread.Sleep(4000);
			Assert.False(finished);
			client.Dispose();

			// a client that finds no portal retries in 10 seconds, unless it is disposed first
			ServiceTests.Server.Settings(new object[] { "PrintShopWebURL", "http://localhost:8093" });
			// Only entries logged after this count are searched, so unreachable messages from
			// earlier tests cannot match. The loop polls for up to 5 seconds.
			int logged = ServiceProcessTests.entries().Length;
			retrying = new PswClient(new PsmInstances());
			retrying.Start(ActionType.Any);
			for (int i = 0; i < 50 && !ServiceProcessTests.entries().Skip(logged).Any(e => e.Message.Contains("PrintShop Web is unreachable")); i++)
				Thread.Sleep(100);
			Assert.Contains(ServiceProcessTests.entries().Skip(logged), e => e.Message.Contains("PrintShop Web is unreachable"));
			retrying.Dispose();
			logged = ServiceProcessTests.entries().Length;
			// 11 seconds covers the 10-second retry, so an unreachable message appearing now would
			// show a retry still running after Dispose.
			Thread.Sleep(11000);
			Assert.DoesNotContain(ServiceProcessTests.entries().Skip(logged), e => e.Message.Contains("PrintShop Web is unreachable"));
		}
		finally
		{
			client.Dispose();
			if (retrying != null)
				retrying.Dispose();
			portal.Dispose();
			ServiceTests.Server.Settings(new object[] { "PrintShopWebURL", null, "WsdlTimeout", null });
		}
	}

	[Fact]
	public void LockManagerAfterADeadlockClearLetsOneWaiterInAtATime()
	{
		LockManager lockManager = new LockManager();
		// The lock taken here is held across the first waiter's whole wait, so that waiter ends
		// with an exception, kept in deadlock.
		Guid stuck = lockManager.Lock();
		Exception deadlock = null;
		Thread first = new Thread(() => { try { lockManager.Lock(); } catch (Exception e) { deadlock = e; } });
		first.Start();
		// two more waiters come shortly before the first one gives up after 60 seconds
		Thread.Sleep(55000);
		int inside = 0, most = 0;
		Exception failure = null;
		List<Thread> waiters = new List<Thread>();
		for (int i = 0; i < 2; i++)
		{
			Thread waiter = new Thread(() =>
			{
				try
				{
					Guid ticket = lockManager.Lock();
					// inside counts waiters in the locked section at once and most keeps its peak,
					// both guarded by locking the waiters list. A peak of 1 shows the two never
					// overlapped.
					lock (waiters) most = Math.Max(most, ++inside);
					Thread.Sleep(1000);
					lock (waiters) inside--;
					lockManager.Unlock(ticket);
				}
				catch (Exception e) { failure = e; }
			});
			waiter.Start();
			waiters.Add(waiter);
		}
		Assert.True(first.Join(70000));
		Assert.NotNull(deadlock);
		// the stuck holder's late unlock takes no other waiter's turn
		Thread.Sleep(300);
		// This unlock uses the stale ticket after the deadlock was cleared, while a waiter may
		// hold the lock. If it released that waiter's turn, both could enter and the peak would
		// reach 2.
		lockManager.Unlock(stuck);
		foreach (Thread waiter in waiters)
			Assert.True(waiter.Join(5000));
		Assert.Null(failure);
		Assert.Equal(1, most);
	}

	[Fact]
	public void LockManagerLetsWaitersInFirstComeFirstServed()
	{
		LockManager lockManager = new LockManager();
		List<int> order = new List<int>();
		Guid held = lockManager.Lock();
		List<Thread> waiters = new List<Thread>();
		for (int i = 1; i <= 3; i++)
		{
			int number = i;
			Thread waiter = new Thread(() =>
			{
				Guid ticket = lockManager.Lock();
				lock (order) order.Add(number);
				lockManager.Unlock(ticket);
			});
			waiter.Start();
			waiters.Add(waiter);
			// The 100 ms pause between starts sets the order in which waiters reach Lock, which
			// the final order must match.
			Thread.Sleep(100);
		}
		// While held is still locked, no waiter can have entered.
		lock (order) Assert.Empty(order);
		lockManager.Unlock(held);
		foreach (Thread waiter in waiters)
			Assert.True(waiter.Join(5000));
		Assert.Equal(new[] { 1, 2, 3 }, order);
	}
}
