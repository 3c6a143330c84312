/*
 * Holds printer details read from a "printer" XML element: the optimized_postscript_support
 * attribute and the printer_name, server_name and printer_drivername children, which are all
 * required, plus an optional printer_devmodeextrasize. The values are read-only after
 * construction, and any malformed input throws XmlException.
 */
using System.Xml;

namespace PsmLibrary.Runtime.Remoting
{
    public class PswPrinter:PswPublishingBase
    {
        private string printerName;
        private string serverName;
        private string driverName;
        private bool optimizedPostScriptSupport = true;
        private int extraSize;

        public bool OptimizedPostScriptSupport
        {
            get { return optimizedPostScriptSupport; }
        }

        public string PrinterName
        {
            get { return printerName; }
        }
        public string ServerName
        {
            get { return serverName; }
        }
        public string DriverName
        {
            get { return driverName; }
        }

        public int DevModeExtraSize
        {
            get { return extraSize; }
        }

        public PswPrinter(string baseUrl, string username, string password, XmlElement element)
            :base(baseUrl, username, password)
        {
            if (element.Name != "printer")
            {
                throw new XmlException("XML Node used for constructing the PswPrinter is invalid");
            }
            try
            {
                // XmlConvert.ToBoolean accepts "true", "false", "1" and "0"; a missing attribute
                // gives an empty string, which throws, so the attribute is required.
                optimizedPostScriptSupport = System.Xml.XmlConvert.ToBoolean(element.GetAttribute("optimized_postscript_support"));
                // A missing child makes the indexer return null, and the NullReferenceException
                // becomes the XmlException below.
                printerName = element["printer_name"].InnerText;
                serverName = element["server_name"].InnerText;
                driverName = element["printer_drivername"].InnerText;
                XmlElement eSize = element["printer_devmodeextrasize"];
                if (eSize != null)
                {
                    extraSize = int.Parse(eSize.InnerText);
                }
                else
                {
                    // -1 means the extra-size element was absent; a present but non-numeric value
                    // still fails.
                    extraSize = -1;
                }
            }
            catch
            {
                throw new XmlException("XML Node used for constructing the PswPrinter is invalid");
            }
        }
    }
}
