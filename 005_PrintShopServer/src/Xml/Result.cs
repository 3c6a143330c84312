/*
 * Builds the XML reply: Result carries a numeric status_code and an optional body, RenderResult
 * adds a render element with file name and counts, and PreflightRenderResult copies a preflight
 * result beneath it.
 */
using System.Xml;
using System.Web;

namespace PrintShopServer.Xml
{
	public class Result : PSS_to_PSW
	{
		public enum printshop_status
		{
			generic_failure = 0,
			OK = 1,
			no_output = (int)Monitoring.EventId.PSM_NoOutput
		}

		protected XmlElement m_Result;

		public Result(printshop_status status)
			: base()
		{
			m_Result = m_xmldoc.CreateElement("Result");
			m_Result.SetAttribute("status_code", ((int)status).ToString());
			m_PSS_to_PSW.AppendChild(m_Result);
		}

		public void XmlResultBody(XmlElement xmlResultDocument)
		{
			// Skips null and content-less elements; the element must already belong to this
			// reply's document.
			if (xmlResultDocument != null && !xmlResultDocument.IsEmpty)
				m_Result.AppendChild(xmlResultDocument);
		}
	}

	public class RenderResult : Result
	{
		protected XmlElement render;

		public RenderResult(long pagecount, long layoutcount) : this("", pagecount, layoutcount)
		{
		}
		
		public RenderResult(string filename) : this(filename, -1, -1)
		{
		}

		public RenderResult(string filename, long pagecount, long layoutcount)
			: base(printshop_status.OK)
		{
			render = m_xmldoc.CreateElement("render");
			m_Result.AppendChild(render);

			if (filename != null && filename != string.Empty)
				render.SetAttribute("filename", filename);

			// Negative counts are left out; the file-name constructor passes -1 for both, so only
			// filename is written.
			if (pagecount >= 0)
				render.SetAttribute("number_of_pages", pagecount.ToString());

			if (layoutcount >= 0)
				render.SetAttribute("number_of_layouts", layoutcount.ToString());
		}
	}

	public class PreflightRenderResult : RenderResult
	{
		public PreflightRenderResult(XmlElement result, long pagecount, long layoutcount)
			: base(pagecount, layoutcount)
		{
			// Imported first because a node from another XmlDocument cannot be appended directly.
			XmlNode source = this.m_xmldoc.ImportNode(result, true);
			this.render.AppendChild(source);
		}
	}
}
