/*
 * Wraps a base64 upgrade code as the text of an Upgrade element appended to the PSW_to_PSS
 * document.
 */
namespace PrintShopServer.Xml
{
	using System.Xml;
	
	public class Upgrade : PSW_to_PSS
	{
		protected XmlElement	m_Upgrade;

		public Upgrade(string base64UpgradeCode)
		{
			m_Upgrade = m_xmldoc.CreateElement("Upgrade");
			m_Upgrade.InnerText = base64UpgradeCode;
			m_PSW_to_PSS.AppendChild(m_Upgrade);
		}
	}
}
