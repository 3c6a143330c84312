using System.Drawing.Printing;
using System.Xml;

namespace PrintShopServer.Xml
{
	/// <summary>
	/// The status of this server for PrintShop Web: its dongle, the document schema version and
	/// component versions of PrintShop Mail, and the printers it can print to, each in the printer
	/// form that PrintShop Web reads.
	/// </summary>
	public class Status : PSS_to_PSW
	{
		public Status(uint dongleId, string documentSchemaVersion, XmlDocument versions)
		{
			XmlElement status = m_xmldoc.CreateElement("Status");
			status.SetAttribute("dongle_id", dongleId.ToString());
			status.SetAttribute("document_schema_version", documentSchemaVersion);
			m_PSS_to_PSW.AppendChild(status);

			XmlElement printers = m_xmldoc.CreateElement("printers");
			status.AppendChild(printers);
			foreach (string name in PrinterSettings.InstalledPrinters)
			{
				XmlElement printer = m_xmldoc.CreateElement("printer");
				printer.SetAttribute("optimized_postscript_support", "false");
				printer.AppendChild(m_xmldoc.CreateElement("printer_name")).InnerText = name;
				printer.AppendChild(m_xmldoc.CreateElement("server_name"));
				printer.AppendChild(m_xmldoc.CreateElement("printer_drivername"));
				printers.AppendChild(printer);
			}

			if (versions != null && versions.DocumentElement != null)
				status.AppendChild(m_xmldoc.ImportNode(versions.DocumentElement, true));
		}
	}
}
