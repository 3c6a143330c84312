/*
 * Calls the publishing library step by step and prints each result, so the console output follows
 * the calls in order. The one asynchronous upload is awaited through an event before the delete,
 * printer and wrong-password steps run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Xml;
using PsmLibrary.Runtime.Remoting;

/// <summary>
/// The caller's part of the publishing library, against a portal at the URL given (user "psm",
/// password "secret"): a company from XML, a new publication type and template, uploads, a delete,
/// a printer element, and a call with a wrong password.
/// </summary>
static class Program
{
	const string User = "psm", Password = "secret";

	static void Main(string[] args)
	{
		// With no argument this throws IndexOutOfRangeException; every Psw object below is built
		// against this one URL.
		string baseUrl = args[0];
		XmlDocument xml = new XmlDocument();
		xml.LoadXml("<company id=\"1\" name=\"Example Print Co\"><publication_type id=\"10\" engine=\"6\" name=\"Letters\">"
			+ "<template id=\"100\" name=\"Welcome letter\"/><template id=\"101\" name=\"Reminder\"/></publication_type></company>");
		PswCompany company = new PswCompany(baseUrl, User, Password, xml.DocumentElement);
		Console.WriteLine("company {0} '{1}': {2} publication type(s); '{3}' has {4} template(s)", company.ID, company.Label, company.Count, company[0].Label, company[0].Count);

		PswPublicationType flyers = company.CreatePswPublicationType("Flyers", 6);
		Console.WriteLine("created publication type {0} '{1}'", flyers.ID, flyers.Label);
		PswTemplate spring = flyers.CreatePswTemplate("Spring flyer");
		Console.WriteLine("created template {0} '{1}'", spring.ID, spring.Label);

		string zip = Path.Combine(Path.GetTempPath(), "spring-flyer.zip");
		// Removes a zip left by an earlier run; File.Delete raises no error when the file does not
		// exist.
		File.Delete(zip);
		using (ZipArchive archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
		using (Stream entry = archive.CreateEntry("flyer.tpl").Open())
		{
			// Seeded with 1, so each run writes the same bytes, and random data barely compresses,
			// so the zip stays close to 300000 bytes.
			byte[] content = new byte[300000];
			new Random(1).NextBytes(content);
			entry.Write(content, 0, content.Length);
		}
		// Subscribed before both synchronous uploads, so each prints its percentages on the same
		// console line as its label.
		spring.Progress += delegate (int percentage) { Console.Write(" {0}%", percentage); };
		Console.Write("upload as template {0}:", spring.ID);
		// Passes an empty data string here, while the next call passes JSON parameter data; the
		// labels print the two outcomes as saved and printed.
		Console.WriteLine(" -> saved: {0}", spring.UploadData(zip, string.Empty));
		Console.Write("upload as a printed document with JSON data:");
		Console.WriteLine(" -> printed: {0}", spring.UploadData(zip, "{\"copies\": 2, \"name\": \"Anna\"}"));

		// Starts unsignalled; the Uploaded handler sets it once the asynchronous upload reports
		// its result.
		ManualResetEvent uploaded = new ManualResetEvent(false);
		spring.Uploaded += delegate (bool result) { Console.WriteLine(); Console.WriteLine("asynchronous upload: Uploaded({0})", result); uploaded.Set(); };
		Console.Write("asynchronous upload started: {0}:", spring.UploadDataAsync(zip, string.Empty));
		// The result of WaitOne is ignored, so after 30000 ms without Uploaded the program moves
		// on to the delete with no message.
		uploaded.WaitOne(30000);

		PswPublicationType letters = company[0];
		PswTemplate reminder = letters[1];
		// Arguments are evaluated left to right, so the template's ID and Label are read before
		// Delete runs and letters.Count after it.
		Console.WriteLine("delete template {0} '{1}': {2}; '{3}' now has {4} template(s)", reminder.ID, reminder.Label, reminder.Delete(), letters.Label, letters.Count);

		xml.LoadXml("<printer optimized_postscript_support=\"true\"><printer_name>Laser1</printer_name><server_name>printsrv</server_name>"
			+ "<printer_drivername>Generic PostScript</printer_drivername></printer>");
		PswPrinter printer = new PswPrinter(baseUrl, User, Password, xml.DocumentElement);
		Console.WriteLine("printer '{0}' on '{1}', driver '{2}', optimized PostScript {3}, devmode extra size {4}",
			printer.PrinterName, printer.ServerName, printer.DriverName, printer.OptimizedPostScriptSupport, printer.DevModeExtraSize);

		xml.LoadXml("<company id=\"1\" name=\"Example Print Co\"/>");
		// Same company id with a different password; the next line prints a null result from
		// CreatePswPublicationType as refused.
		PswCompany intruder = new PswCompany(baseUrl, User, "wrong", xml.DocumentElement);
		Console.WriteLine("with a wrong password, CreatePswPublicationType gives {0}", intruder.CreatePswPublicationType("Stolen", 6) == null ? "null (refused)" : "a publication type");
	}
}
