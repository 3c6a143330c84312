/*
 * Sends one stream to a URL as a single multipart/form-data file field and reads back an XML reply
 * whose root "file" element holds the name the server stored it under. The path, FileInfo and
 * byte[] overloads open or wrap a stream and end in the Stream overload, which reports failure as
 * an empty string plus an out exception instead of throwing. The async overloads run that same
 * Stream overload through a delegate's BeginInvoke; the completion callback closes the stream kept
 * in m_asyncDataStream and raises Uploaded. UploadFileThreaded needs a prior
 * UploadFileThreaded_Prepare, and the completion callback clears what Prepare stored.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace PrintShopWeb.Runtime.Remoting
{
	public class PswUploader
	{
        #region Events

        /// <summary>
        /// Raised from inside the copy loop, on the caller's thread for synchronous uploads and on
        /// the worker thread for async ones, and only when the whole-number percentage changes.
        /// </summary>
        public event ProgressEventHandler Progress;
        public delegate void ProgressEventHandler(PswUploader sender, int percentageDone);

        /// <summary>
        /// Raised only by the async paths; on failure tempFilename is empty and exception is set.
        /// </summary>
        public event UploadedEventHandler Uploaded;
        public delegate void UploadedEventHandler(PswUploader sender, string tempFilename, Exception exception);

        #endregion
        
        #region Privates

        /// <summary>
        /// Set by CancelUpload and cleared at the start of every Stream upload, so a cancel issued
        /// before an upload begins has no effect on it.
        /// </summary>
        private bool m_cancel = false;
        /// <summary>
        /// Holds the stream that the file and byte[] async overloads create, so the completion
        /// callback can close it; a stream passed directly to the Stream overload is not stored
        /// here.
        /// </summary>
        private Stream m_asyncDataStream;

        #endregion

        #region Constructor

        public PswUploader()
        { }
        #endregion

        #region Public Methods

        /// <summary>
        /// The flag is checked once per chunk, so the upload stops after the chunk in progress; the
        /// Stream overload then aborts the request and reports "User cancelled the request." as its
        /// exception.
        /// </summary>
        public void CancelUpload()
        {
            m_cancel = true;
        }

        //	*********************************************
        //	Synchronous methods.
        public string UploadFile(string url, string fullFilePath, out Exception exception)
		{
			try
			{
				// An invalid path makes FileInfo throw; the catch returns that as the out
				// exception.
				FileInfo uploadfile = new FileInfo(fullFilePath);
                return UploadFile(url, uploadfile, out exception);
			}
			catch(Exception ex)
			{
				exception = ex;
				return string.Empty;
			}
		}

        /// <summary>
        /// OpenRead failures, such as a missing file or denied access, land in this catch; the
        /// inner overload catches its own errors and reports them through exception.
        /// </summary>
        public string UploadFile(string url, FileInfo uploadfile, out Exception exception)
        {
            FileStream fs = null;
            string response = string.Empty;

            try
            {
                fs = uploadfile.OpenRead();
                
                response = UploadFile(url, uploadfile.Name, fs, out exception);
                
                fs.Close();
            }
            catch (Exception ex)
            {
                response = string.Empty;
                try
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }
                catch { }
                exception = ex;
            }
            return response;
        }

        public string UploadFile(string url, string shortFileName, byte[] data, out Exception exception)
        {
            MemoryStream ms = new MemoryStream(data);
            string result = UploadFile(url, shortFileName, ms, out exception);
            ms.Close();
            return result;
        }

		/// <summary>
		/// Returns the inner text of the reply's "file" element, or an empty string with exception
		/// set. dataStream must support Seek and Length because it is rewound and measured for
		/// Content-Length; it is not closed here.
		/// </summary>
		public string UploadFile(string url, string shortFileName, Stream dataStream, out Exception exception)
		{
            exception = null;
            System.Net.HttpWebRequest webRequest = null;
            try
            {
                // The flag is reset here, so a new upload starts uncancelled even if an earlier
                // one was cancelled.
                m_cancel = false;
                string fileFormName = "uploadfile";
                string contentType = "application/octet-stream";
                Uri uri = new Uri(url);
                // The boundary is ten dashes plus the current tick count in hex; the same value is
                // used in the Content-Type, the part header and the trailer.
                string formdataBoundary = "----------" + DateTime.Now.Ticks.ToString("x");

                webRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);

                // HttpWebRequest applies this timeout to GetRequestStream and GetResponse.
                webRequest.Timeout = 600000; // Ten minutes
                webRequest.ContentType = "multipart/form-data; boundary=" + formdataBoundary;
                webRequest.Method = "POST";

                // The part header is the boundary line, a Content-Disposition naming field
                // "uploadfile" with the file name inserted as given, the Content-Type line, and a
                // blank line before the data.
                StringBuilder sb = new StringBuilder();
                sb.Append("--");
                sb.Append(formdataBoundary);
                sb.Append("\r\n");
                sb.Append("Content-Disposition: form-data; name=\"");
                sb.Append(fileFormName);
                sb.Append("\"; filename=\"");
                sb.Append(shortFileName);
                sb.Append("\"");
                sb.Append("\r\n");
                sb.Append("Content-Type: ");
                sb.Append(contentType);
                sb.Append("\r\n");
                sb.Append("\r\n");

                string strPostHeader = sb.ToString();
                // Encoded as UTF-8, so the byte count, not the character count, goes into
                // Content-Length when the file name is not ASCII.
                byte[] postHeaderBytes = System.Text.Encoding.UTF8.GetBytes(strPostHeader);

                // Build the trailing boundary string as a byte array.
                byte[] boundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + formdataBoundary + "\r\n");

                //determine content length
                long length = postHeaderBytes.Length + dataStream.Length + boundaryBytes.Length;
                // Content-Length must equal header plus data plus trailer bytes exactly; for
                // example, a 25-character boundary gives a 31-byte trailer, so a 150-byte header
                // and a 1000-byte file need 1181.
                webRequest.ContentLength = length;

                Stream requestStream = webRequest.GetRequestStream();

                // Write out the header.
                requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);

                // Write out the file contents.
                dataStream.Seek(0, SeekOrigin.Begin);
                // The buffer is 64 KiB, or the stream's length if that is smaller; a zero-length
                // stream gets an empty buffer, so Read returns 0 at once and the loop does not
                // run.
                byte[] buffer = new Byte[System.Math.Min(65536, (int)dataStream.Length)];
                int bytesRead = 0;
                // Starting at -1 ensures the first chunk reports a percentage.
                int lastpercent = -1;
                while ((bytesRead = dataStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    // Checked after each read and before writing, so the current chunk is not sent
                    // once cancel is seen.
                    if (m_cancel)
                    {
                        throw new Exception("User cancelled the request.");
                    }
                    requestStream.Write(buffer, 0, bytesRead);
                    if (dataStream.Length > 0)
                    {
                        // Example: for a 150000-byte stream read in 65536-byte chunks, the reports
                        // are 43, 87 and 100. Position is a long, so the multiplication does not
                        // overflow for large files.
                        int percentDone = (int)(dataStream.Position * 100 / dataStream.Length);
                        if (percentDone != lastpercent && Progress != null)
                        {
                            lastpercent = percentDone;
                            Progress(this, percentDone);
                        }
                    }
                    else
                    {
                        if (Progress != null)
                        {
                            Progress(this, 100);
                        }
                    }
                }

                // Write out the trailing boundary.
                requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
                // Flushed so all bytes are sent before the response is requested.
                requestStream.Flush();
                // Read the response
                System.Net.WebResponse responseWeb = webRequest.GetResponse();
                Stream s = responseWeb.GetResponseStream();
                System.IO.StreamReader sr = new System.IO.StreamReader(s);
                // The whole reply is read as text before it is parsed.
                string response = sr.ReadToEnd();

                requestStream.Close();
                sr.Close();


                XmlDocument xmldoc = new XmlDocument();
                // With no resolver, the reply's external DTDs and entities are not fetched.
                xmldoc.XmlResolver = null;
                try
                {
                    xmldoc.LoadXml(response);
                }
                catch
                {
                    // A reply that is not XML becomes the exception message as raw text.
                    throw new Exception(response);
                }

                // An "error" root passes the whole reply XML as the message; any root other than
                // "file" gets a generic message.
                if (xmldoc.DocumentElement.Name == "error")
                {
                    throw new Exception(xmldoc.OuterXml);
                }

                if (xmldoc.DocumentElement.Name != "file")
                {
                    throw new Exception("Unknown error while uploading a file to PrintShop Web");
                }

                return xmldoc.DocumentElement.InnerText;

            }
            catch (Exception e)
            {
                // Aborting releases the connection; the error is returned through exception, not
                // thrown.
                if (webRequest != null)
                {
                    webRequest.Abort();
                }
                exception = e;
                return string.Empty;
            }
		}

		//	*********************************************
		//	Asynchronous methods.
		public void UploadFileAsync(string url, string fullFilePath)
		{
            // Errors from FileInfo, or errors rethrown by the FileInfo overload, are reported
            // through Uploaded instead of being thrown.
            try
            {
                FileInfo uploadfile = new FileInfo(fullFilePath);
                UploadFileAsync(url, uploadfile);
            }
            catch (Exception ex)
            {
                if (Uploaded != null)
                {
                    Uploaded(this, string.Empty, ex);
                }
            }
		}

		/// <summary>
		/// Stores the opened file in m_asyncDataStream so the completion callback closes it; if
		/// starting the upload fails, the file is closed here and the error is rethrown.
		/// </summary>
		public void UploadFileAsync(string url, FileInfo uploadfile)
		{
            FileStream fs = null;

            try
            {
                fs = uploadfile.OpenRead();
                m_asyncDataStream = fs;
                UploadFileAsync(url, uploadfile.Name, fs);
            }
            catch (Exception ex)
            {
                try
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }
                catch { }

                throw ex;
            }
		}

		public void UploadFileAsync(string url, string shortFileName, byte[] data)
		{
			// Storing the MemoryStream lets the completion callback close it.
			m_asyncDataStream = new System.IO.MemoryStream(data);
			UploadFileAsync(url, shortFileName, m_asyncDataStream);
		}

		/// <summary>
		/// Runs the synchronous Stream overload on a worker thread. The local exception is not
		/// where the result lands; the callback reads it from EndInvoke, and the delegate is passed
		/// as state so the callback can reach it.
		/// </summary>
		public void UploadFileAsync(string url, string shortFileName, Stream dataStream)
		{
			uploadFileAsync ufa = new uploadFileAsync(UploadFile);
			Exception exception;
			ufa.BeginInvoke(url, shortFileName, dataStream, out exception, new AsyncCallback(uploadFileAsyncCompleted), ufa);
		}

		/// <summary>
		/// Runs on the worker thread when the upload ends. It clears the threaded state, closes the
		/// stored stream, reads the result and exception from EndInvoke, then raises Uploaded on
		/// that same thread.
		/// </summary>
		private void uploadFileAsyncCompleted(IAsyncResult ar)
		{
            // Clearing the threaded fields here means a new Prepare is needed before each
            // UploadFileThreaded call.
            if (m_threaded_upload)
            {
                uploadFileThreaded_Finish();
            }

			string result = string.Empty;
			Exception exception = null;
			try
			{
                // This field holds one stream, so it belongs to the upload only while at most one
                // async upload runs per instance.
                if (m_asyncDataStream != null)
                {
                    m_asyncDataStream.Close();
                    m_asyncDataStream = null;
                }
				uploadFileAsync ufa = (uploadFileAsync)(ar.AsyncState);
				result = ufa.EndInvoke(out exception, ar);
			}
			catch (Exception ex)
			{
				result = string.Empty;
				exception = ex;
			}

			if (Uploaded != null)
			{
				Uploaded(this, result, exception);
			}
		}

        //########################
        //Threaded methods

        private delegate string uploadFileAsync(string url, string shortFileName, System.IO.Stream dataStream, out Exception exception);

        /// <summary>
        /// True between UploadFileThreaded_Prepare and completion of the upload it started.
        /// </summary>
        private bool m_threaded_upload = false;
        private string m_threaded_url = null;
        private string m_threaded_shortFileName = null;
        private byte[] m_threaded_data = null;

        /// <summary>
        /// Only stores the arguments; they are checked when UploadFileThreaded runs.
        /// </summary>
        public void UploadFileThreaded_Prepare(string url, string shortFileName, byte[] data)
        {
            m_threaded_upload = true;
            m_threaded_url = url;
            m_threaded_shortFileName = shortFileName;
            m_threaded_data = data;
            return;
        }

        private void uploadFileThreaded_Finish()
        {
            m_threaded_upload = false;
            m_threaded_url = null;
            m_threaded_shortFileName = null;
            m_threaded_data = null;
            return;
        }

        /// <summary>
        /// Takes no arguments and does not block; it starts the byte[] async upload from the
        /// prepared values, and the result arrives through Uploaded.
        /// </summary>
        public void UploadFileThreaded()
        {
            if (!m_threaded_upload || m_threaded_url == null || m_threaded_shortFileName == null || m_threaded_data == null)
            {
                // Thrown when Prepare was not called or stored a null value; no parameter name is
                // given.
                throw new ArgumentNullException();
            }
            UploadFileAsync(m_threaded_url, m_threaded_shortFileName, m_threaded_data);
        }
        #endregion
    }
}
