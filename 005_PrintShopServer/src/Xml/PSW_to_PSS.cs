/*
 * Builds on PrintShopCommunication's m_xmldoc. The constructor needs that document's root to exist
 * already, and appends a PSW_to_PSS element with language "NL" under it. Language reads the
 * attribute back from that element.
 */
using System.Xml;

namespace PrintShopServer.Xml
{
    public abstract class PSW_to_PSS : PrintShopCommunication
    {
        protected XmlElement m_PSW_to_PSS;

        public PSW_to_PSS()
        {
            m_PSW_to_PSS = m_xmldoc.CreateElement("PSW_to_PSS");
            m_PSW_to_PSS.SetAttribute("language", "NL");
            m_xmldoc.DocumentElement.AppendChild(m_PSW_to_PSS);
        }

        public string Language
        {
            get { return m_xmldoc.DocumentElement["PSW_to_PSS"].GetAttribute("language"); }
        }
    }
}
