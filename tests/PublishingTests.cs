/*
 * Exercises the publishing library against a portal process on port 8097, which an xUnit class
 * fixture shares among all tests in the class. Each test builds a company from an inline element
 * holding one publication type with two templates. It then creates, uploads or deletes through the
 * library and checks the portal's folder (templates.log, documents, uploads, users.txt) for the
 * effect. Every upload sends the same 150000-byte file written in the test constructor.
 */
extern alias Publishing;
using System;
using System.IO;
using System.Threading;
using System.Xml;
using Publishing::PrintShopWeb.Runtime.Remoting;
using Publishing::PsmLibrary.Runtime.Remoting;
using Xunit;

/// <summary>
/// The publishing library (004) against the portal stand-in, as its caller uses it.
/// </summary>
public class PublishingTests : IClassFixture<PublishingTests.Portal>
{
	public class Portal : IDisposable
	{
		/// <summary>
		/// The fixture is created once for the class, so all its tests share one process and
		/// folder, and changes such as the extra users.txt line carry over.
		/// </summary>
		public readonly PortalProcess Process = new PortalProcess(8097);
		public void Dispose() { Process.Dispose(); }
	}

	readonly PortalProcess m_portal;
	readonly string m_zip;

	/// <summary>
	/// xUnit builds a new instance of the class for each test, so the zip is rewritten into the
	/// shared folder before every test.
	/// </summary>
	public PublishingTests(Portal portal)
	{
		m_portal = portal.Process;
		m_zip = m_portal.File_("template.zip");
		File.WriteAllBytes(m_zip, new byte[150000]);
	}

	static XmlElement element(string xml)
	{
		XmlDocument document = new XmlDocument();
		document.LoadXml(xml);
		return document.DocumentElement;
	}

	/// <summary>
	/// The element holds type 10 with templates 100 and 101, so company(...)[0] is Letters, [0][0]
	/// is Welcome and [0][1] is Reminder. The password is what the portal checks against users.txt.
	/// </summary>
	PswCompany company(string password)
	{
		return new PswCompany(m_portal.Url, "psm", password, element(
			"<company id='1' name='Print Co'><publication_type id='10' engine='6' name='Letters'>"
			+ "<template id='100' name='Welcome'/><template id='101' name='Reminder'/></publication_type></company>"));
	}

	[Fact]
	public void ACompanyCreatesAPublicationTypeAndATemplateAndUploadsIt()
	{
		PswCompany printCo = company("secret");
		Assert.Equal("Letters", printCo[0].Label);
		Assert.Equal(2, printCo[0].Count);

		// Creating a type or template adds it to its parent's list, so the company now counts 2
		// types and the new template is index 0 of Flyers.
		PswPublicationType flyers = printCo.CreatePswPublicationType("Flyers", 6);
		Assert.NotNull(flyers);
		Assert.Equal(2, printCo.Count);
		PswTemplate spring = flyers.CreatePswTemplate("Spring");
		Assert.NotNull(spring);
		Assert.Same(spring, flyers[0]);

		int lastProgress = 0;
		spring.Progress += delegate (int percentage) { lastProgress = percentage; };
		// Progress fires during the synchronous upload and ends at 100. The portal logs
		// saveTemplate with the new template's ID.
		Assert.True(spring.UploadData(m_zip, string.Empty));
		Assert.Equal(100, lastProgress);
		Assert.Contains("saveTemplate " + spring.ID, File.ReadAllText(m_portal.File_("templates.log")));

		// A non-empty second argument reaches the portal as a document, found by reading every
		// file in its documents folder.
		Assert.True(spring.UploadData(m_zip, "{\"copies\": 2}"));
		Assert.Contains("{\"copies\": 2}", string.Concat(Array.ConvertAll(Directory.GetFiles(m_portal.File_("documents")), File.ReadAllText)));

		// a created template leaves its publication type when deleted
		Assert.True(spring.Delete());
		Assert.Equal(0, flyers.Count);

		// a password with characters that a query string reserves
		File.AppendAllText(m_portal.File_("users.txt"), "psm:a&b+c\n");
		Assert.True(company("a&b+c")[0][0].UploadData(m_zip, string.Empty));
	}

	[Fact]
	public void TheAsynchronousUploadReportsThroughUploaded()
	{
		PswTemplate welcome = company("secret")[0][0];
		bool? result = null;
		ManualResetEvent done = new ManualResetEvent(false);
		welcome.Uploaded += delegate (bool uploaded) { result = uploaded; done.Set(); };
		// UploadDataAsync returns true at once and reports the outcome later through Uploaded, so
		// the test waits on the event for up to 30 seconds.
		Assert.True(welcome.UploadDataAsync(m_zip, string.Empty));
		Assert.True(done.WaitOne(30000));
		Assert.True(result);

		// the uploader's own asynchronous upload of a file, and of a missing one
		PswUploader uploader = new PswUploader();
		string stored = null;
		Exception error = null;
		AutoResetEvent uploaded = new AutoResetEvent(false);
		// One AutoResetEvent serves both uploads, since it resets after each wait. The handler
		// receives the name the portal stored the file under, which is then checked in its uploads
		// folder.
		uploader.Uploaded += delegate (PswUploader sender, string tempFilename, Exception exception) { stored = tempFilename; error = exception; uploaded.Set(); };
		uploader.UploadFileAsync(m_portal.Url + "/soap_1_3/functions/FAttachment.php", new FileInfo(m_zip));
		Assert.True(uploaded.WaitOne(30000));
		Assert.Null(error);
		Assert.Equal(150000, new FileInfo(m_portal.File_("uploads", stored)).Length);
		// A missing file is reported through Uploaded with a FileNotFoundException, not thrown by
		// the call.
		uploader.UploadFileAsync(m_portal.Url + "/soap_1_3/functions/FAttachment.php", m_portal.File_("missing.zip"));
		Assert.True(uploaded.WaitOne(30000));
		Assert.IsType<FileNotFoundException>(error);
	}

	[Fact]
	public void ADeletedTemplateLeavesItsPublicationType()
	{
		PswPublicationType letters = company("secret")[0];
		PswTemplate reminder = letters[1];
		Assert.True(reminder.Delete());
		Assert.Equal(1, letters.Count);
		Assert.DoesNotContain(reminder, letters.PswTemplates);
	}

	[Fact]
	public void APrinterElementIsRead()
	{
		// Name, server, driver and extra size are read from child elements, and the PostScript
		// flag from an attribute of the printer element.
		PswPrinter printer = new PswPrinter(m_portal.Url, "psm", "secret", element(
			"<printer optimized_postscript_support='false'><printer_name>Laser1</printer_name><server_name>srv</server_name>"
			+ "<printer_drivername>PS</printer_drivername><printer_devmodeextrasize>12</printer_devmodeextrasize></printer>"));
		Assert.Equal("Laser1", printer.PrinterName);
		Assert.Equal("srv", printer.ServerName);
		Assert.Equal("PS", printer.DriverName);
		Assert.Equal(12, printer.DevModeExtraSize);
		Assert.False(printer.OptimizedPostScriptSupport);
	}

	[Fact]
	public void TheClassesRefuseWhatTheyCheckFor()
	{
		// a wrong password: the portal answers an Error entry, not a Confirm
		PswCompany intruder = company("wrong");
		// With a wrong password the portal answers an Error entry, and each call returns null or
		// false instead of throwing.
		Assert.Null(intruder.CreatePswPublicationType("Stolen", 6));
		Assert.Null(intruder[0].CreatePswTemplate("Stolen"));
		Assert.False(intruder[0][0].Delete());
		// a wrong element name
		Assert.Throws<InvalidOperationException>(() => new PswCompany(m_portal.Url, "psm", "secret", element("<firm id='1'/>")));
		Assert.Throws<InvalidOperationException>(() => new PswTemplate(m_portal.Url, "psm", "secret", element("<templates id='1'/>")));
		// A printer element without its child elements throws XmlException, while a wrongly named
		// company or template element throws InvalidOperationException.
		Assert.Throws<XmlException>(() => new PswPrinter(m_portal.Url, "psm", "secret", element("<printer/>")));
		// a missing zip file
		Assert.False(company("secret")[0][0].UploadData(m_portal.File_("missing.zip"), string.Empty));
	}

	[Fact]
	public void TheSchemaRefusesWhatItDoesNotDescribe()
	{
		PswPublishingBase publishing = company("secret");
		XmlDocument answer = new XmlDocument();
		answer.LoadXml("<PrintShopCommunication version='1.3'><PSW_to_PSM><Events><event severity='error' id='3' message='No such template'/></Events></PSW_to_PSM></PrintShopCommunication>");
		// check_XmlSchema returns quietly for an Events answer the schema describes, and throws
		// XmlException for the bare Event element it does not.
		publishing.check_XmlSchema(answer);
		answer.LoadXml("<PrintShopCommunication version='1.3'><PSW_to_PSM><Event/></PSW_to_PSM></PrintShopCommunication>");
		Assert.Throws<XmlException>(() => publishing.check_XmlSchema(answer));
	}
}
