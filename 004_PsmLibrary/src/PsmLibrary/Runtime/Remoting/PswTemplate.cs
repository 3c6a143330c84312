/*
 * Represents a template on the server. UploadData sends a zip through PswUploader, then either
 * stores it as the template's content via saveTemplate or, when JSON parameters are given, passes
 * it to printDocument; the template can also delete itself. The upload URL, which carries the
 * escaped credentials, is computed in the constructors. UploadData is synchronous, forwards
 * uploader progress as Progress, and returns a bool; UploadDataAsync runs it on a delegate worker
 * thread and reports through Uploaded. m_uploader is set only while UploadData runs, so
 * CancelUpload and the finalizer can reach the upload in progress.
 */
using System;
using System.Xml;
using System.IO;
using PsmLibrary.PrintShopWeb_Template;
using PrintShopWeb.Runtime.Remoting;

namespace PsmLibrary.Runtime.Remoting
{
    public class PswTemplate:PswPublishingBase
    {
        private string m_uploadUrl;
        /// <summary>
        /// Non-null only while UploadData runs, so CancelUpload returns false between uploads.
        /// </summary>
        private PswUploader m_uploader;

        #region Events

        /// <summary>
        /// Raised on the worker thread with UploadData's result.
        /// </summary>
        public event UploadedEventHandler Uploaded;
        public delegate void UploadedEventHandler(bool result);

        /// <summary>
        /// Raised once the delete reply passes the confirmation checks, even if the returned id
        /// differs from this template's ID.
        /// </summary>
        public event DeletedEventHandler Deleted;
        public delegate void DeletedEventHandler(PswTemplate sender);

        public event ProgressEventHandler Progress;
        public delegate void ProgressEventHandler(int percentageDone);
        
        #endregion
        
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

        #endregion
        
        #region Privates

        private int id = -1;
        private string label = string.Empty;
        #endregion

        #region Constructors

        public PswTemplate()
        { }


        /// <summary>
        /// The element must be named "template". A null base URL or credential also fails here when
        /// the upload URL is built, and is reported as the same InvalidOperationException.
        /// </summary>
        public PswTemplate(string baseUrl, string username, string password, XmlElement element)
            : base(baseUrl, username, password)
        {
            if (element.Name != "template")
            {
                throw new InvalidOperationException("XML Node used for constructing the PswTemplate is invalid");
            }
            try
            {
                m_uploadUrl = pswTools.GetPswUploadUrl(baseUrl, username, password);
                id = int.Parse(element.GetAttribute("id"));
                label = element.GetAttribute("name");
            }
            catch
            {

                throw new InvalidOperationException("XML Node used for constructing the PswTemplate is invalid");
            }
        }

        /// <summary>
        /// There is no try block here, so errors from building the upload URL reach the caller
        /// unchanged.
        /// </summary>
        public PswTemplate(string baseUrl, string username, string password, int id, string label)
            : base(baseUrl, username, password)
        {
            m_uploadUrl = pswTools.GetPswUploadUrl(baseUrl, username, password);
            this.id = id;
            this.label = label;
        }

        #endregion

        #region Destructors

        ~PswTemplate()
        {
            // Sets the cancel flag on any uploader still referenced when the object is collected.
            CancelUpload();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns whether an uploader existed, not whether it actually stopped.
        /// </summary>
        public bool CancelUpload()
        {
            if (m_uploader == null)
            {
                return false;
            }
            m_uploader.CancelUpload();
            return true;
        }

        /// <summary>
        /// Returns true only if the upload succeeds and the following server call confirms it;
        /// every error becomes false. An empty jsonParameterData selects saveTemplate, and a null
        /// one throws at Length, which also returns false.
        /// </summary>
        public bool UploadData(string zipPath, string jsonParameterData)
        {
            bool bRet = false;
            try
            {
                FileInfo zipFile = new FileInfo(zipPath);
                if (!zipFile.Exists)
                {
                    // A missing zip file drops into the catch and returns false.
                    throw new Exception();
                }

                m_uploader = new PswUploader();
                m_uploader.Progress += new PswUploader.ProgressEventHandler(m_uploader_Progress);
                Exception exception;
                string tempFilename = m_uploader.UploadFile(m_uploadUrl, zipFile, out exception);
                // Removing a new delegate instance works because delegates compare equal by target
                // and method.
                m_uploader.Progress -= new PswUploader.ProgressEventHandler(m_uploader_Progress);
                if (exception != null)
                {
                    // The uploader does not throw; rethrowing here sends its error to the catch.
                    throw exception;
                }
                bRet = true;
                if (bRet)
                {
                    templateService ts = GetTemplateService();
                    string s = null;
                    if (jsonParameterData.Length == 0)
                    {
                        // The temporary name returned by the upload links the uploaded file to
                        // this template.
                        s = ts.saveTemplate(username, password, ID, tempFilename);
                        XmlDocument document = new XmlDocument();
                        document.XmlResolver = null;
                        document.LoadXml(s);
                        if (document.DocumentElement.Name != "IPMEntry" ||
                            document.DocumentElement.GetAttribute("type") != "Confirm" ||
                            document.DocumentElement.GetAttribute("Module") != "SaveTemplate" ||
                            document.DocumentElement.ChildNodes.Count != 1 ||
                            document.DocumentElement.ChildNodes[0].Name != "Message")
                        { //There was an error
                            throw new Exception();
                        }
                        int templateId = int.Parse(document.DocumentElement.ChildNodes[0].InnerText);
                        // Example: with ID 42, a Message of "42" gives true and "0" gives false.
                        bRet = (templateId == this.ID);
                    }
                    else
                    {
                        // On the print path, success is only a reply of exactly "1".
                        string result = ts.printDocument(username, password, tempFilename, jsonParameterData);
                        bRet = (result == "1");
                    }
                }
            }
            catch
            {
                bRet = false;
            }
            // Reached after both success and failure, because the catch does not return.
            m_uploader = null;

            return bRet;
        }

        void m_uploader_Progress(PswUploader sender, int percentageDone)
        {
            if (Progress != null)
            {
                Progress(percentageDone);
            }
        }

        /// <summary>
        /// Returns true once the worker is queued, not when the upload succeeds; the real result
        /// comes through Uploaded.
        /// </summary>
        public bool UploadDataAsync(string zipPath, string jsonParameterData)
        {
            try
            {
                uploadDataAsync uploadData = new uploadDataAsync(UploadData);
                uploadData.BeginInvoke(zipPath, jsonParameterData, new AsyncCallback(uploadDataCompleted), uploadData);
                return true;
            }
            catch
            {
                return false;
            }

        }

        private delegate bool uploadDataAsync(string zipPath, string jsonParameterData);

        private void uploadDataCompleted(IAsyncResult ar)
        {
            uploadDataAsync uploadData = (uploadDataAsync)ar.AsyncState;
            // UploadData catches its own exceptions, so EndInvoke here returns its bool.
            bool success = uploadData.EndInvoke(ar);

            if (Uploaded != null)
            {
                Uploaded(success);
            }
        }

        /// <summary>
        /// Returns false when the reply is not a confirmation or when anything throws, including an
        /// unavailable service, which throws NullReferenceException. The template ID is sent as a
        /// string.
        /// </summary>
        public bool Delete()
        {
            try
            {
                templateService ts = GetTemplateService();
                string result = ts.deleteTemplate(username, password, ID.ToString());
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.LoadXml(result);
                if (document.DocumentElement.Name != "IPMEntry" ||
                    document.DocumentElement.GetAttribute("type") != "Confirm" ||
                    document.DocumentElement.GetAttribute("Module") != "DeleteTemplate" ||
                    document.DocumentElement.ChildNodes.Count != 1 ||
                    document.DocumentElement.ChildNodes[0].Name != "Message")
                { //There was an error
                    return false;
                }
                int templateId = int.Parse(document.DocumentElement.ChildNodes[0].InnerText);
                // The comparison decides the return value, but Deleted below is raised either way.
                bool success = (templateId == this.ID);

                if (Deleted != null)
                {
                    Deleted(this);
                }
                return success;
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
