/*
 * Models a publication type with an id, an engine, an editable label and its templates, which are
 * built from "template" children or added by CreatePswTemplate. Every template, however it is
 * obtained, has its Deleted event wired to template_Deleted, so when the template raises Deleted
 * it is removed from this list. IsModified only compares the current label with the label as
 * loaded; nothing here sends a label change to the server.
 */
using System.Collections.Generic;
using System.Xml;

namespace PsmLibrary.Runtime.Remoting
{
    public class PswPublicationType:PswPublishingBase
    {
        #region Properties

        public int ID
        {
            get
            {
                return id;
            }
        }
        public int Engine
        {
            get
            {
                return engine;
            }
        }
        public string Label
        {
            get
            {
                return label;
            }
            set
            {
                label = value;
            }
        }
        public bool IsModified
        {
            get
            {
                // Example: loaded as "Flyers" and set to "Posters" gives true; set back to
                // "Flyers" gives false again.
                return (loaded_label != label);
            }
        }
        public PswTemplate[] PswTemplates
        {
            // Returns a copy of the list.
            get { return pswTemplates.ToArray(); }
        }
        public PswTemplate this[int index]
        {
            get
            {
                return pswTemplates[index];
            }
        }
        public PswTemplate GetPswTemplate(int index)
        {
            return this[index];
        }
        public int Count
        {
            get
            {
                return pswTemplates.Count;
            }
        }

        #endregion
        
        #region Privates
        private List<PswTemplate> pswTemplates = new List<PswTemplate>();
        private int id = -1;
        private int engine = -1;
        /// <summary>
        /// A snapshot of the label as received, used only by IsModified.
        /// </summary>
        private string loaded_label = string.Empty;
        private string label = string.Empty;
        #endregion

        #region Constructors

        public PswPublicationType()
        { }

        /// <summary>
        /// The element must be named "publication_type", with integer id and engine attributes. Any
        /// failure, including a template child that fails to build, is rethrown as
        /// InvalidOperationException.
        /// </summary>
        public PswPublicationType(string baseUrl, string username, string password, XmlElement element)
            : base(baseUrl, username, password)
        {
            if (element.Name != "publication_type")
            {
                throw new System.InvalidOperationException("XML Node used for constructing the PswPublicationType is invalid");
            }
            try
            {
                id = int.Parse(element.GetAttribute("id"));
                engine = int.Parse(element.GetAttribute("engine"));
                // Setting both fields means a freshly parsed object reports IsModified as false.
                label = loaded_label = element.GetAttribute("name");

                //add templates if any
                foreach (XmlNode node in element.ChildNodes)
                {
                    if (node is XmlElement)
                    {
                        if (node.Name == "template")
                        {
                            PswTemplate template = new PswTemplate(baseUrl, username, password, (XmlElement)node);
                            // Wiring Deleted lets the template remove itself from this list when
                            // it is deleted.
                            template.Deleted+=new PswTemplate.DeletedEventHandler(template_Deleted);
                            pswTemplates.Add(template);
                        }
                    }
                }
            }
            catch
            {
 
                throw new System.InvalidOperationException("XML Node used for constructing the PswPublicationType is invalid");
            }
        }

        /// <summary>
        /// Creates a type with no templates, used by PswCompany after the server confirms its
        /// creation.
        /// </summary>
        internal PswPublicationType(string baseUrl, string username, string password, int id, int engine, string label)
            : base(baseUrl, username, password)
        {
            this.id = id;
            this.engine = engine;
            this.label = loaded_label = label;
        }

        #endregion

        #region Control Methods

        /// <summary>
        /// Returns the new template, or null when the reply is not a confirmation, the id is not a
        /// number or is negative, or any step throws.
        /// </summary>
        public PswTemplate CreatePswTemplate(string templateLabel)
        {
            PswTemplate newTemplate = null;
            try
            {

                // There is no null check here: an unavailable service throws
                // NullReferenceException, which the catch turns into null.
                PrintShopWeb_Template.templateService ts = GetTemplateService();
                // The template is created under this type's ID and Engine.
                string result = ts.insertTemplate(username, password, templateLabel, ID, Engine);
                System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                document.XmlResolver = null;
                document.LoadXml(result);
                // A valid reply is an IPMEntry with type Confirm and Module InsertTemplate, and a
                // single Message child that holds the new template id.
                if (document.DocumentElement.Name != "IPMEntry" ||
                    document.DocumentElement.GetAttribute("type") != "Confirm" ||
                    document.DocumentElement.GetAttribute("Module") != "InsertTemplate" ||
                    document.DocumentElement.ChildNodes.Count != 1 ||
                    document.DocumentElement.ChildNodes[0].Name != "Message")
                { //There was an error
                    return null;
                }
                int templateId = int.Parse(document.DocumentElement.ChildNodes[0].InnerText);
                if (templateId < 0)
                {
                    return null;
                }
                // This constructor also computes the template's upload URL.
                newTemplate = new PswTemplate(baseUrl, username, password, templateId, templateLabel);
                newTemplate.Deleted += new PswTemplate.DeletedEventHandler(template_Deleted);
                pswTemplates.Add(newTemplate);
            }
            catch
            {
                // If the template was already built when a step failed, it is deleted on the
                // server; its Deleted event removes it from the list if it had been added.
                if (newTemplate != null)
                {
                    newTemplate.Delete();
                }
                return null;
            }
            return newTemplate;
        }
        #endregion
        /// <summary>
        /// The Contains check makes a repeated Deleted event harmless.
        /// </summary>
        void template_Deleted(PswTemplate sender)
        {
            if (pswTemplates.Contains(sender))
            {
                pswTemplates.Remove(sender);
            }
        }
    }
}
