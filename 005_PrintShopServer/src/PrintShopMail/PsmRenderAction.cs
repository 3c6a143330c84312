/*
 * Parses one render request element into template and database URIs, an optional printer, a record
 * or layout range and a copy count, and carries the outcome back in ResultData and
 * ResultException.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.Timers;

namespace PrintShopServer.PrintShopMail
{
	public class PsmRenderAction
	{
		private XmlElement xmlRender;
		private RenderType renderType;

		private System.Exception resultException;
		
		public object ResultData;

		/// <summary>
		/// Copies by re-parsing the source's element and type; ResultData and ResultException start
		/// empty again.
		/// </summary>
		public PsmRenderAction(PsmRenderAction source) : this(source.renderType, source.xmlRender)
		{
		}

		private string templateURL = string.Empty;
		private string databaseURL = string.Empty;
		private string printerOverride = string.Empty;
		private int indexFrom = -1;
		private int indexTo = -1;
		private int numCopies = 1;

		public PsmRenderAction(RenderType renderType, XmlElement xmlRender)
		{
			this.indexFrom = -1;
			this.indexTo = -1;
			this.numCopies = 1;

			// A copies attribute that is missing or not a number gives 1, since a failed TryParse
			// leaves 0; copies="0" parses and stays 0.
			if (xmlRender["print"] != null)
				if (!int.TryParse(xmlRender["print"].GetAttribute("copies"), out this.numCopies))
					this.numCopies = 1;

			if (renderType == RenderType.JPEG)
			{
				// A missing jpeg element or layout number that is no number gives layout 1.
				if (xmlRender["jpeg"] == null || !int.TryParse(xmlRender["jpeg"].GetAttribute("layout_number"), out this.indexFrom))
					this.indexFrom = 1;
				this.indexTo = this.indexFrom;
			}
			// Print and PDF take a record range defaulting to 1 and 10000000; Preflight keeps -1
			// for both ends.
			if (renderType == RenderType.Print ||
				renderType == RenderType.PDF)
			{
				if (!int.TryParse(xmlRender.GetAttribute("first_record"), out this.indexFrom))
					this.indexFrom = 1;
				if (!int.TryParse(xmlRender.GetAttribute("last_record"), out this.indexTo))
					this.indexTo = 10000000;
			}

			this.renderType = renderType;
			this.xmlRender = xmlRender;

			// template_uri and database_uri must be present; a missing one makes InnerText throw a
			// NullReferenceException and the constructor fails.
			this.templateURL = xmlRender["template_uri"].InnerText;
			this.databaseURL = xmlRender["database_uri"].InnerText;
			this.printerOverride = getPrinterFromRender(xmlRender);
		}

		public string GetAttribute(string nameAttribute)
		{
			// Reads the child named after the render type in lower case, so RenderType.PDF looks
			// in <pdf>; no such child gives an empty string.
			XmlElement element = this.xmlRender[this.renderType.ToString().ToLower()];
			if (element == null)
				return string.Empty;
			return element.GetAttribute(nameAttribute);
		}

		public string DestinationPath
		{
			get
			{
				return this.xmlRender.GetAttribute("destination_path");
			}
		}

		private string getPrinterFromRender(XmlElement xmlRender)
		{
			string printer = null;

			// apply printer override
			XmlElement printerElement = xmlRender["printer"];
			if (printerElement != null)
			{
				// printer_name must exist whenever a printer element does; a non-empty server_name
				// turns printer P1 on server S into \\S\P1, and no printer element gives null.
				printer = printerElement["printer_name"].InnerText;
				XmlElement serverElement = printerElement["server_name"];
				if (serverElement != null && serverElement.InnerText.Length > 0)
				{
					printer = @"\\" + serverElement.InnerText + @"\" + printer;
				}
			}

			return printer;
		}

		public RenderType RenderType
		{
			get { return this.renderType; }
		}

		public string TemplateURL
		{
			get { return this.templateURL; }
		}

		public string DatabaseURL
		{
			get { return this.databaseURL; }
		}

		public string PrinterOverride
		{
			get { return this.printerOverride; }
		}

		public int IndexFrom
		{
			get { return this.indexFrom; }
		}

		public int IndexTo
		{
			get { return this.indexTo; }
		}

		public int NumCopies
		{
			get { return this.numCopies; }
		}

		public System.Exception ResultException
		{
			get { return resultException; }
			set { resultException = value; }
		}

	}
}
