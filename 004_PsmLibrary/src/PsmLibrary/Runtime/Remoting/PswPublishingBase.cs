/*
 * Base class for the remote objects: it holds the base URL and credentials passed to every SOAP
 * call, creates the template service client at the URL from pswTools, and checks XML replies.
 * Check_XmlResult parses a reply and validates it against PrintShopCommunication.xsd next to the
 * assembly. It then finds the first event under PSW_to_PSM/Events whose severity is not
 * "information" and turns it into a failed ExtendedBoolean with that event's id and message.
 * check_XmlSchema and validationCallBack share m_xmlValidationException, which is cleared before
 * each validation, set by the callback, and thrown at the end.
 */
using PsmLibrary.PrintShopWeb_Template;
using System;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using System.Xml.Schema;
using System.IO;
using System.Reflection;
namespace PsmLibrary.Runtime.Remoting
{
    public abstract class PswPublishingBase
    {
        protected string baseUrl;
        protected string username;
        protected string password;

        /// <summary>
        /// Only the last validation error is kept, because each callback overwrites it.
        /// </summary>
        private XmlException m_xmlValidationException;
        internal PswPublishingBase()
        { }

        internal PswPublishingBase(string baseUrl, string username, string password)
        {
            this.baseUrl = baseUrl;
            this.username = username;
            this.password = password;
        }

        /// <summary>
        /// Returns null when there is no base URL or when building the client throws, so callers
        /// must check for null rather than catch an exception.
        /// </summary>
        internal templateService GetTemplateService()
        {
            try
            {
                if (baseUrl == null || baseUrl == string.Empty)
                {
                    return null;
                }

                templateService ts = new templateService();
                ts.Url = pswTools.GetPswSoapUrl(baseUrl);

                return ts;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// There are three outcomes: success with the parsed document, failure with an event id and
        /// message, or an ExtendedBoolean wrapping the exception with xmldoc set to null. After a
        /// validation failure, xmldoc still holds the parsed document.
        /// </summary>
        internal ExtendedBoolean Check_XmlResult(string xml, out XmlDocument xmldoc)
        {
            xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;

            try
            {
                xmldoc.LoadXml(xml);
                //Check if the XML is according to the XSD schema we made.
                try
                {
                    check_XmlSchema(xmldoc);
                }
                catch (Exception e1)
                {
                    // MessageBox.Show is modal, so the calling thread waits until the message box
                    // is dismissed.
                    MessageBox.Show( e1.Message);
                    return new ExtendedBoolean(false, "XML validation failed.");
                }

                // The root must contain a PSW_to_PSM element.
                if (xmldoc.DocumentElement["PSW_to_PSM"] == null)
                {
                    return new ExtendedBoolean(false, -1, "Invalid XML; missing PSW_to_PSM element");
                }

                XmlElement eventElement = xmldoc.DocumentElement["PSW_to_PSM"]["Events"];
                if (eventElement != null)
                {


                    XmlElement errorElement = null;
                    // The foreach casts every child to XmlElement, so a comment or text child
                    // throws InvalidCastException, which the outer catch returns as an error.
                    foreach (XmlElement element in eventElement.ChildNodes)
                    {
                        // The first event that is not "information" decides the result, and later
                        // events are ignored.
                        if (element.Name == "event" && element.GetAttribute("severity") != "information")
                        {
                            errorElement = element;
                            break;
                        }
                    }

                    if (errorElement != null)
                    {
                        int n;
                        // A missing or non-numeric event id is reported as -1.
                        if (!int.TryParse(errorElement.GetAttribute("id"), out n)) n = -1;
                        return new ExtendedBoolean(false, n, errorElement.GetAttribute("message"));
                    }
                }

                return new ExtendedBoolean(true);

            }
            catch (Exception ex)
            {
                xmldoc = null;
                return new ExtendedBoolean(ex);
            }
        }

        private void validationCallBack(object sender, ValidationEventArgs args)
        {

            m_xmlValidationException = new XmlException(args.Message);
        }

        /// <summary>
        /// Looks for the schema in the executing assembly's folder; if the file is missing, Open
        /// throws, and Check_XmlResult reports that as a validation failure.
        /// </summary>
        public void check_XmlSchema(XmlDocument xmldoc)
        {
            m_xmlValidationException = null;
            FileInfo assemblyLocationFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
            FileInfo schemaFile = new FileInfo(assemblyLocationFile.DirectoryName + "\\" + "PrintShopCommunication.xsd");

            XmlSchemaSet schemaSet = new XmlSchemaSet();
            // FileShare.ReadWrite lets other processes keep the schema file open while it is read
            // here.
            FileStream fs = schemaFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            TextReader tx = new StreamReader(fs, Encoding.UTF8);
            XmlReader schemaReader = XmlReader.Create(tx);
            // Add the schema to the collection.
            schemaSet.Add(null, schemaReader);

            // Set the validation settings.
            XmlReaderSettings settings = new XmlReaderSettings();
            // A DTD in the document is allowed, and with no resolver its external parts are not
            // fetched.
            settings.ProhibitDtd = false;
            settings.XmlResolver = null;
            settings.ValidationType = ValidationType.Schema;
            settings.Schemas.Add(schemaSet);
            settings.ValidationEventHandler += new ValidationEventHandler(validationCallBack);
            // Create the XmlReader object.
            XmlReader reader = XmlReader.Create(new StringReader(xmldoc.OuterXml), settings);
            // Parse the XML document, which validates it
            do
            {
            } while (reader.Read());
            reader.Close();
            schemaReader.Close();
            tx.Close();
            fs.Close();
            // The stored error is thrown only after the readers and the file are closed.
            if (m_xmlValidationException != null)
                throw m_xmlValidationException;
        }
    }
}
