/*
 * Builds and checks XML messages with a PrintShopCommunication root. The public constructor loads
 * a string and validates it against PrintShopCommunication.xsd beside the assembly. It throws the
 * validation error when the check fails. The protected constructor builds an empty root carrying
 * schema location and version. PSS_to_PSW and Events append their elements to that root.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Reflection;
using PrintShopServer.Monitoring;

namespace PrintShopServer.Xml
{
	public class PrintShopCommunication
	{
		protected XmlDocument m_xmldoc = new XmlDocument();
		public XmlDocument XmlDocument	{get {return m_xmldoc;}}
		public string Xml	{get {return m_xmldoc.OuterXml;}}

		public PrintShopCommunication(string xml)
		{
			// With no resolver, LoadXml does not fetch external resources the text refers to.
			m_xmldoc.XmlResolver = null;
			m_xmldoc.LoadXml(xml);

			if (!IsValid)
			{
				Library.Log.WriteException(string.Format("Xml data is not conform the Xml-Schema \"{0}\".", CONSTANTS.CONST_PSCOM_SCHEMAURI), m_xmlValidationException);
				throw m_xmlValidationException;
			}
		}

		private XmlException m_xmlValidationException;
		/// <summary>
		/// Each validation message replaces the previous one, so only the last is kept.
		/// </summary>
		private void validationCallBack(object sender, ValidationEventArgs args)
		{
			m_xmlValidationException = new XmlException("PrintShopCommunication XML validation failure:\r\n" + args.Message);
		}

		/// <summary>
		/// Re-reads the schema from disk on every access. The document is serialized back through a
		/// validating reader. The result is true only if no callback fired and nothing threw.
		/// </summary>
		public bool IsValid
		{
			get
			{
				m_xmlValidationException = null;
				FileStream stream = null;

				try
				{
					// Find Xml schema file directory...
					FileInfo fileInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);
					// The path is built from the executing assembly's directory with a backslash
					// separator.
					FileInfo schemaFile = new FileInfo(fileInfo.DirectoryName + "\\Resources\\" + "PrintShopCommunication.xsd");

					// Create schema for file and initialize validator set-up...
					XmlSchemaSet schemas = new XmlSchemaSet();
					stream = schemaFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					TextReader textReader = new StreamReader(stream, Encoding.UTF8);
					XmlReader xmlReader = XmlReader.Create(textReader);
					schemas.Add(null, xmlReader);

					XmlReaderSettings settings = new XmlReaderSettings();
					settings.ProhibitDtd = false;
					settings.XmlResolver = null;
					settings.ValidationType = ValidationType.Schema;
					settings.Schemas.Add(schemas);
					settings.ValidationEventHandler += new ValidationEventHandler(validationCallBack);

					XmlReader reader = XmlReader.Create(new StringReader(m_xmldoc.OuterXml), settings);

					// Parse Xml by calling read()...
					do { } while (reader.Read());

					reader.Close();
					xmlReader.Close();
					textReader.Close();
					stream.Close();
					return (m_xmlValidationException == null);
				}
				catch (Exception e)
				{
					// The schema could not be read or used: that is the reason given.
					m_xmlValidationException = new XmlException("PrintShopCommunication XML validation failure:\r\n" + e.Message, e);
					if (stream != null)
						stream.Close();
					return false;
				}
			}
		}

		protected PrintShopCommunication()
		{
			m_xmldoc.AppendChild(m_xmldoc.CreateXmlDeclaration("1.0","UTF-8",""));

			m_xmldoc.AppendChild(m_xmldoc.CreateElement("PrintShopCommunication"));

			// The attribute is created with the xsi namespace first. SetAttribute then finds it by
			// its qualified name "xsi:noNamespaceSchemaLocation" and only sets its value.
			XmlAttribute xmlAtt = m_xmldoc.CreateAttribute("xsi", "noNamespaceSchemaLocation","http://www.w3.org/2001/XMLSchema-instance");
			m_xmldoc.DocumentElement.SetAttributeNode(xmlAtt);
			m_xmldoc.DocumentElement.SetAttribute("xsi:noNamespaceSchemaLocation",CONSTANTS.CONST_PSCOM_SCHEMAURI);

			m_xmldoc.DocumentElement.SetAttribute("version",CONSTANTS.CONST_PSCOM_VERSION);
		}
	}

	public abstract class PSS_to_PSW : PrintShopCommunication
	{
		protected XmlElement m_PSS_to_PSW;

		protected PSS_to_PSW()
		{
			m_PSS_to_PSW = m_xmldoc.CreateElement("PSS_to_PSW");
			m_xmldoc.DocumentElement.AppendChild(m_PSS_to_PSW);
		}
	}

	//--------------------------------------------------------------------------

	public class Events:PSS_to_PSW
	{
		protected XmlElement m_Events;

		public Events()
		{
			m_Events = m_xmldoc.CreateElement("Events");
			m_PSS_to_PSW.AppendChild(m_Events);
		}
		public Events(Exception exception):this()
		{
			AddException(exception);

		}
		/// <summary>
		/// Result is appended under PSS_to_PSW after Events, with status_code holding the integer
		/// value of id.
		/// </summary>
		public Events(EventId id, string message):this()
		{
			XmlElement result = m_xmldoc.CreateElement("Result");
			result.SetAttribute("status_code", ((int)id).ToString());
			m_PSS_to_PSW.AppendChild(result);
		}
		public Events(EventId id, string message, Exception exception):this(id, message)
		{
			AddException(exception);
		}

		/// <summary>
		/// Each call appends one error event carrying the exception's Message.
		/// </summary>
		public void AddException(Exception exception)
		{
			XmlElement xmlException = m_xmldoc.CreateElement("event");

			xmlException.SetAttribute("severity", "error");
			xmlException.SetAttribute("message", exception.Message);

			m_Events.AppendChild(xmlException);
		}
	}
}
