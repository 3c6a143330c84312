/*
 * Builds a Render request inside the PSW_to_PSS document supplied by the base class. The
 * constructor adds a Render element with a fixed record range and child elements for the template
 * and database URIs. The add methods then append optional printer, jpeg, pdf, print or preflight
 * elements, or set destination_path on Render. Each add call creates a new child element, so
 * calling one twice appends two elements while the field keeps only the last.
 */
namespace PrintShopServer.Xml
{
	using System.Xml;

	using PrintShopServer;
	using PrintShopServer.Diagnostics;

	public class Render : PSW_to_PSS
	{
	        private XmlElement	m_Render;

	    private XmlElement m_template_uri;
	    private XmlElement m_database_uri;
	    private XmlElement m_printer;
	    private XmlElement m_jpeg;
	    private XmlElement m_pdf;
	        private XmlElement m_print;
	        private XmlElement m_preflight;

		public Render(string template_uri, string database_uri)
		{
			m_Render = m_xmldoc.CreateElement("Render");
				m_PSW_to_PSS.AppendChild(m_Render);

			// The record range is fixed at 1 to 1000000, and no method here changes it.
			m_Render.SetAttribute("first_record", "1");
			m_Render.SetAttribute("last_record", "1000000");

			m_template_uri = m_xmldoc.CreateElement("template_uri");
			m_template_uri.InnerText = template_uri;
			m_Render.AppendChild(m_template_uri);

			m_database_uri = m_xmldoc.CreateElement("database_uri"); 
			m_database_uri.InnerText = database_uri; 
			m_Render.AppendChild(m_database_uri);
		}
		
		/// <summary>
		/// This sets the same destination_path attribute on Render that the pdf overloads with a
		/// path set, so whichever call runs last wins.
		/// </summary>
		public void addDestinationPath(string pathname)
		{
			m_Render.SetAttribute("destination_path", pathname);
		}

		public void addPrinter(string printer, string server)
		{
			m_printer = m_xmldoc.CreateElement("printer"); 
				m_Render.AppendChild(m_printer);

			XmlElement printer_name_el = m_xmldoc.CreateElement("printer_name"); 
				printer_name_el.InnerText = printer; 
				m_printer.AppendChild(printer_name_el);

			XmlElement server_name_el = m_xmldoc.CreateElement("server_name"); 
				server_name_el.InnerText = server; 
				m_printer.AppendChild(server_name_el);
		}

		
		public void addJpegInfo(int layout_number)
		{
			m_jpeg = m_xmldoc.CreateElement("jpeg");
			XmlAttribute layout_attribute = m_xmldoc.CreateAttribute("layout_number");
				// The layout number becomes decimal text, so 3 becomes layout_number="3".
				layout_attribute.Value = System.Convert.ToString(layout_number);
				m_jpeg.SetAttributeNode(layout_attribute);
				m_Render.AppendChild(m_jpeg);
		}

        public void addPdfInfo()
        {
            // Produces a pdf element with preview="false" and crop_to_layout="false".
            addPdfInfo(false, false);
        }
        
        public void addPdfInfo(bool preview, bool cropped)
		{
			m_pdf = m_xmldoc.CreateElement("pdf");
			// The lowercase "true" and "false" are written explicitly; bool.ToString would give
			// "True" and "False".
			m_pdf.SetAttribute("preview", preview ? "true" : "false");
			m_pdf.SetAttribute("crop_to_layout", cropped ? "true" : "false");
			m_Render.AppendChild(m_pdf);
		}
        
        public void addPdfInfo(string destination_path)
        {
            addPdfInfo(false, false, destination_path);
        }

        public void addPdfInfo(bool preview, bool cropped, string destination_path)
        {
            addPdfInfo(preview, cropped);
            // The path is set on the Render element, not on pdf, and SetAttributeNode replaces any
            // destination_path that was already there.
            XmlAttribute destinationpath_attribute = m_xmldoc.CreateAttribute("destination_path");
                destinationpath_attribute.Value = destination_path;
                m_Render.SetAttributeNode(destinationpath_attribute);
        }

	        public void addPrintInfo()
	        {
	            m_print = m_xmldoc.CreateElement("print");
	            m_Render.AppendChild(m_print);
	        }

	        public void addPreflightInfo()
	        {
	    m_preflight = m_xmldoc.CreateElement("preflight");
	    m_Render.AppendChild(m_preflight);
	        }
	}
}
