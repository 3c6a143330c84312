/*
 * Models a company read from a "company" XML element: its id and name attributes, and one
 * PswPublicationType for each "publication_type" child, all sharing this object's URL and
 * credentials. The publication types are exposed read-only by index, count and array copy.
 * CreatePswPublicationType is the only way to add one: it calls the SOAP insertPublicationType and
 * appends the result only after a confirming reply. Parsing failures throw
 * InvalidOperationException, while creation failures return null.
 */
using System.Xml;
using System.Collections.Generic;
using PsmLibrary.PrintShopWeb_Template;

namespace PsmLibrary.Runtime.Remoting
{
    public class PswCompany:PswPublishingBase
    {
        #region Properties

        public int ID
        {
            get
            {
                return id;
            }
        }
        public string Label
        {
            get
            {
                return label;
            }
        }
        public PswPublicationType[] PswPublicationTypes
        {
            // ToArray returns a copy, so changing the returned array does not affect the company's
            // list.
            get { return pswPublicationTypes.ToArray(); }
        }
        /// <summary>
        /// An index outside 0 to Count-1 throws ArgumentOutOfRangeException from the list.
        /// </summary>
        public PswPublicationType this[int index]
        {
            get
            {
                return pswPublicationTypes[index];
            }
        }
        public PswPublicationType GetPswPublicationType(int index)
        {
            return this[index];
        }
        public int Count
        {
            get
            {
                return pswPublicationTypes.Count;
            }
        }
        #endregion
        
        #region Privates
        private List<PswPublicationType> pswPublicationTypes = new List<PswPublicationType>();
        /// <summary>
        /// Stays -1 for the parameterless constructor, which also leaves baseUrl null, so
        /// GetTemplateService returns null and CreatePswPublicationType returns null.
        /// </summary>
        private int id = -1;
        private string label = string.Empty;
        #endregion

        #region Constructors

        public PswCompany()
        { }

        /// <summary>
        /// The element must be named "company". A missing or non-numeric id, or any failure while
        /// building a child publication type, is rethrown as the same InvalidOperationException.
        /// </summary>
        public PswCompany(string baseUrl, string username, string password, XmlElement element)
            : base(baseUrl, username, password)
        {
            if (element.Name != "company")
            {
                throw new System.InvalidOperationException("XML Node used for constructing the PswCompany is invalid");
            }
            try
            {
                // GetAttribute returns an empty string for a missing attribute, and int.Parse then
                // throws.
                id = int.Parse(element.GetAttribute("id"));
                label = element.GetAttribute("name");
                foreach (XmlNode node in element.ChildNodes)
                {
                    // Text and comment nodes are skipped, and elements with other names are
                    // ignored.
                    if (node is XmlElement)
                    {
                        if (node.Name == "publication_type")
                        {
                            pswPublicationTypes.Add(new PswPublicationType(baseUrl, username, password, (XmlElement)node));
                        }
                    }
                }
            }
            catch
            {

                throw new System.InvalidOperationException("XML Node used for constructing the PswCompany is invalid");
            }
        }

        /// <summary>
        /// Creates a company known only by id and label, with no publication types.
        /// </summary>
        internal PswCompany(string baseUrl, string username, string password, int id, string label)
            : base(baseUrl, username, password)
        {
            this.id = id;
            this.label = label;
        }

        #endregion

        #region Control Methods
        /// <summary>
        /// Returns the new publication type, or null when the service is unavailable, the reply is
        /// not a confirmation, the id is not a number or is negative, or any call throws.
        /// </summary>
        public PswPublicationType CreatePswPublicationType(string publicationTypeLabel, int engine)
        {
            try
            {
                templateService tempServ = GetTemplateService();

                if (tempServ == null) return null;

                // The company's ID is sent as the owner of the new publication type.
                string result = tempServ.insertPublicationType(username, password, publicationTypeLabel, engine, ID);
                System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                document.XmlResolver = null;
                document.LoadXml(result);
                // A valid reply is an IPMEntry with type Confirm and Module InsertPublicationType,
                // and a single Message child whose text is the new id.
                if (document.DocumentElement.Name != "IPMEntry" ||
                    document.DocumentElement.GetAttribute("type") != "Confirm" ||
                    document.DocumentElement.GetAttribute("Module") != "InsertPublicationType" ||
                    document.DocumentElement.ChildNodes.Count != 1 ||
                    document.DocumentElement.ChildNodes[0].Name != "Message")
                { //There was an error
                    return null;
                }
                int publicationTypeId = int.Parse(document.DocumentElement.ChildNodes[0].InnerText);
                // A negative id is treated as a failure reply.
                if (publicationTypeId < 0)
                {
                    return null;
                }
                PswPublicationType newPublicationType = new PswPublicationType(baseUrl, username, password, publicationTypeId, engine, publicationTypeLabel);
                // The type is added locally only after the server confirms it, so the local list
                // follows the server's state.
                pswPublicationTypes.Add(newPublicationType);
                return newPublicationType;
            }
            catch
            {
                return null;
            }
        }
        #endregion
    }
}
