// STAND-IN: not the composition engine. The engine is a COM server, a renderer and a host program
// with a licence dongle; none of it exists on this machine. This assembly has the name and the
// public types of the interop assembly (002_PrintShopMail60) that the print server calls, as plain
// managed code, so the server's own code runs here. Its formats are its own:
// - a template is a text file, one layout a line; [Field] in a layout stands for that field's value;
// - a database is a text file: a header line of comma-separated field names, then one record a line;
// - print output is text, one block a page; a printer is a device, so printing appends the output to
//   the spool file named after the printer in the folder "psm-spool" under the temporary folder.
// No dongle is present: DongleID reads 0, and the licence calls always refuse.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;

namespace PrintShopMail60
{
	public delegate void IAutomatedPrintingEvents_ProgressEventHandler(int percentage, out bool result);

	public interface AutomatedPrinting
	{
		bool OpenDocument(string path);
		bool CloseDocument();
		bool HasDocument { get; }
		string DocumentPath { get; }
		DateTime DocumentFileLastWriteTime { get; }
		string DocumentSchemaVersion { get; }
		uint DongleID { get; }
		string Versions { get; }
		bool OpenDatabase(string path);
		void CloseDatabase();
		void SelectPrinter(string printer);
		void ResetPrinter();
		void SetJobOptions(string jobOptions);
		void SetLanguage(string isoLanguage);
		string Alive();
		string Verify();
		string CreatePDF(int fromRecord, int toRecord, bool bPreview, bool bSingleLayout, string pdfDestinationPath);
		Array CreateJPEGPreviewOfLayout(int layoutIdx);
		bool PrintRecordRange(int recordFirst, int recordLast);
		string PrintToFile(int fromRecord, int toRecord);
		int LastPageCount { get; }
		int LastLayoutCount { get; }
		int Copies { get; set; }
		void DeathAndTaxes(int milliseconds);
		string GetUpgradeURL();
		bool Upgrade(string upgradeCode);
		string GetDongleLicence(int nActionID, string challenge);
		event IAutomatedPrintingEvents_ProgressEventHandler Progress;
	}

	public class AutomatedPrintingClass : AutomatedPrinting
	{
		private string m_documentPath = string.Empty;
		private DateTime m_documentWriteTime;
		private List<string> m_layouts;
		private string[] m_fields;
		private List<string[]> m_records;
		private string m_printer;
		private string m_language = string.Empty;
		private string m_jobOptions = string.Empty;
		private int m_lastPageCount;
		private int m_lastLayoutCount;

		public event IAutomatedPrintingEvents_ProgressEventHandler Progress;

		public bool OpenDocument(string path)
		{
			if (!File.Exists(path))
				return false;
			m_layouts = new List<string>();
			foreach (string line in File.ReadAllLines(path))
				if (line.Trim().Length > 0)
					m_layouts.Add(line.Trim());
			m_documentPath = path;
			m_documentWriteTime = File.GetLastWriteTime(path);
			return m_layouts.Count > 0;
		}

		public bool CloseDocument()
		{
			m_layouts = null;
			m_documentPath = string.Empty;
			return true;
		}

		public bool HasDocument { get { return m_layouts != null; } }
		public string DocumentPath { get { return m_documentPath; } }
		public DateTime DocumentFileLastWriteTime { get { return m_documentWriteTime; } }
		public string DocumentSchemaVersion { get { return "6.1.0 (stand-in)"; } }
		public uint DongleID { get { return 0; } }
		public string Versions { get { return "<versions source=\"PrintShopMail60 stand-in\"><version component=\"engine\">6.0 (stand-in)</version></versions>"; } }

		public bool OpenDatabase(string path)
		{
			if (!File.Exists(path))
				return false;
			string[] lines = File.ReadAllLines(path);
			if (lines.Length == 0)
				return false;
			m_fields = lines[0].Split(',');
			m_records = new List<string[]>();
			for (int i = 1; i < lines.Length; i++)
				if (lines[i].Length > 0)
					m_records.Add(lines[i].Split(','));
			return true;
		}

		public void CloseDatabase()
		{
			m_fields = null;
			m_records = null;
		}

		public void SelectPrinter(string printer) { m_printer = printer; }
		public void ResetPrinter() { m_printer = null; }
		public void SetJobOptions(string jobOptions) { m_jobOptions = jobOptions; }
		public void SetLanguage(string isoLanguage) { m_language = isoLanguage; }
		public string Alive() { return "alive"; }
		public int LastPageCount { get { return m_lastPageCount; } }
		public int LastLayoutCount { get { return m_lastLayoutCount; } }
		public int Copies { get; set; } = 1;
		public void DeathAndTaxes(int milliseconds) { Thread.Sleep(milliseconds); }

		public string GetUpgradeURL()
		{
			return "http://www.printshopmail.example/upgrade?dongle_id=" + DongleID;
		}

		public bool Upgrade(string upgradeCode) { return false; }

		public string GetDongleLicence(int nActionID, string challenge)
		{
			throw new InvalidOperationException("No dongle is attached.");
		}

		/// <summary>
		/// One warning for each empty field of each record.
		/// </summary>
		public string Verify()
		{
			requireDocument();
			StringBuilder xml = new StringBuilder("<PrintShopCommunication><PSS_to_PSW><Preflight_Warnings>");
			for (int r = 0; m_records != null && r < m_records.Count; r++)
				for (int f = 0; f < m_fields.Length; f++)
					if (value(m_records[r], f).Trim().Length == 0)
						xml.AppendFormat("<warning record=\"{0}\" field=\"{1}\" message=\"The field '{1}' of record {0} is empty.\"/>",
							r + 1, System.Security.SecurityElement.Escape(m_fields[f]));
			xml.Append("</Preflight_Warnings></PSS_to_PSW></PrintShopCommunication>");
			m_lastLayoutCount = m_layouts.Count;
			m_lastPageCount = 0;
			return xml.ToString();
		}

		public Array CreateJPEGPreviewOfLayout(int layoutIdx)
		{
			requireDocument();
			if (layoutIdx < 1 || layoutIdx > m_layouts.Count)
				throw new ArgumentOutOfRangeException("layoutIdx", "The document has no layout " + layoutIdx + ".");
			string text = merge(m_layouts[layoutIdx - 1], m_records != null && m_records.Count > 0 ? m_records[0] : null);
			using (Bitmap bitmap = new Bitmap(420, 297))
			using (Graphics g = Graphics.FromImage(bitmap))
			using (Font font = new Font(FontFamily.GenericSansSerif, 12))
			using (MemoryStream stream = new MemoryStream())
			{
				g.Clear(Color.White);
				g.DrawRectangle(Pens.Black, 0, 0, 419, 296);
				g.DrawString(text, font, Brushes.Black, new RectangleF(10, 10, 400, 277));
				bitmap.Save(stream, ImageFormat.Jpeg);
				m_lastPageCount = 1;
				m_lastLayoutCount = 1;
				return stream.ToArray();
			}
		}

		public string CreatePDF(int fromRecord, int toRecord, bool bPreview, bool bSingleLayout, string pdfDestinationPath)
		{
			List<string> pages = makePages(fromRecord, toRecord, bSingleLayout ? 1 : int.MaxValue);
			if (pages == null)
				return string.Empty;
			string path = string.IsNullOrEmpty(pdfDestinationPath) ? Path.GetTempFileName() + ".pdf" : pdfDestinationPath;
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
			File.WriteAllBytes(path, pdf(pages, bPreview));
			return path;
		}

		public bool PrintRecordRange(int recordFirst, int recordLast)
		{
			List<string> pages = makePages(recordFirst, recordLast, int.MaxValue);
			if (pages == null)
				return false;
			string spool = Path.Combine(Path.GetTempPath(), "psm-spool");
			Directory.CreateDirectory(spool);
			string printer = m_printer == null ? "Default" : m_printer.Trim('\\').Replace('\\', '_');
			File.AppendAllText(Path.Combine(spool, printer + ".prn"), string.Concat(pages.ToArray()));
			return true;
		}

		public string PrintToFile(int fromRecord, int toRecord)
		{
			List<string> pages = makePages(fromRecord, toRecord, int.MaxValue);
			if (pages == null)
				return string.Empty;
			string path = Path.GetTempFileName() + ".prn";
			File.WriteAllText(path, string.Concat(pages.ToArray()));
			return path;
		}

		private void requireDocument()
		{
			if (m_layouts == null)
				throw new InvalidOperationException("No document is open.");
		}

		private static string value(string[] record, int field)
		{
			return field < record.Length ? record[field] : string.Empty;
		}

		private string merge(string layout, string[] record)
		{
			if (record == null || m_fields == null)
				return layout;
			for (int f = 0; f < m_fields.Length; f++)
				layout = layout.Replace("[" + m_fields[f] + "]", value(record, f));
			return layout;
		}

		/// <summary>
		/// One page per copy, record in range and layout, raising Progress after each page; null
		/// when Progress asks to cancel.
		/// </summary>
		private List<string> makePages(int fromRecord, int toRecord, int maxLayouts)
		{
			requireDocument();
			int records = m_records == null ? 1 : m_records.Count;
			int first = Math.Max(fromRecord, 1), last = Math.Min(toRecord, records);
			int layouts = Math.Min(maxLayouts, m_layouts.Count);
			int copies = Math.Max(Copies, 1);
			int total = Math.Max((last - first + 1) * layouts * copies, 1);
			List<string> pages = new List<string>();
			for (int c = 1; c <= copies; c++)
				for (int r = first; r <= last; r++)
					for (int l = 1; l <= layouts; l++)
					{
						string[] record = m_records == null ? null : m_records[r - 1];
						pages.Add(string.Format("--- page {0}: copy {1}, record {2}, layout {3} ---\r\n{4}\r\n",
							pages.Count + 1, c, r, l, merge(m_layouts[l - 1], record)));
						bool cancel = false;
						if (Progress != null)
							Progress(pages.Count * 100 / total, out cancel);
						if (cancel)
							return null;
					}
			m_lastPageCount = pages.Count;
			m_lastLayoutCount = last >= first ? layouts : 0;
			return pages;
		}

		/// <summary>
		/// A PDF 1.4 file with one page for each page of text, in Helvetica.
		/// </summary>
		private static byte[] pdf(List<string> pages, bool preview)
		{
			List<string> objects = new List<string>();
			objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
			StringBuilder kids = new StringBuilder();
			for (int i = 0; i < pages.Count; i++)
				kids.AppendFormat("{0} 0 R ", 4 + 2 * i);
			objects.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Count + " >>");
			objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
			foreach (string page in pages)
			{
				StringBuilder content = new StringBuilder("BT /F1 12 Tf 50 790 Td 14 TL\n");
				if (preview)
					content.Append("(PREVIEW) Tj T*\n");
				foreach (string line in page.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
					content.AppendFormat("({0}) Tj T*\n", line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)"));
				content.Append("ET");
				objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count + 2) + " 0 R >>");
				objects.Add("<< /Length " + Encoding.ASCII.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream");
			}
			StringBuilder file = new StringBuilder("%PDF-1.4\n");
			List<int> offsets = new List<int>();
			for (int i = 0; i < objects.Count; i++)
			{
				offsets.Add(Encoding.ASCII.GetByteCount(file.ToString()));
				file.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
			}
			int xref = Encoding.ASCII.GetByteCount(file.ToString());
			file.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Count + 1);
			foreach (int offset in offsets)
				file.AppendFormat("{0:D10} 00000 n \n", offset);
			file.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Count + 1, xref);
			return Encoding.ASCII.GetBytes(file.ToString());
		}
	}
}
