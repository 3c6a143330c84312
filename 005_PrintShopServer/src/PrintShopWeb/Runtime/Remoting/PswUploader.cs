/*
 * Sends one file to a URL as a multipart/form-data POST and returns the file name from the
 * server's XML reply. The path, FileInfo and byte-array overloads all reduce to the Stream
 * overload, which does the work and reports errors through an out parameter instead of throwing.
 * The async overloads run that same method through a delegate's BeginInvoke, and the completion
 * callback raises Uploaded. Progress fires with whole percentages as data is written.
 * UploadFileThreaded_Prepare stores arguments that UploadFileThreaded later passes to the async
 * byte-array overload, and that state is cleared when the upload completes.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;

namespace PrintShopWeb.Runtime.Remoting
{
	public class PswUploader
	{
		/// <summary>
		/// Set by CancelUpload, possibly from another thread; the upload loop checks it before each
		/// chunk, and each new upload resets it to false.
		/// </summary>
		private bool m_cancel;
		/// <summary>
		/// Holds the stream that the file and byte-array async overloads opened, so that the
		/// completion callback can close it; a later async call on the same instance overwrites it.
		/// </summary>
		private Stream m_asyncDataStream;

		public delegate void ProgressEventHandler(PswUploader sender, int percentageDone);
		public event ProgressEventHandler Progress;

		public delegate void UploadedEventHandler(PswUploader sender, string tempFilename, Exception exception);

		public event UploadedEventHandler Uploaded;


		public PswUploader()
		{
		}

		public void CancelUpload()
		{
			m_cancel = true;
		}

		/// <summary>
		/// Failures such as a bad path end up in the out exception with an empty return, so callers
		/// check the exception rather than catching.
		/// </summary>
		public string UploadFile(string url, string fullFilePath, out Exception exception)
		{
			try
			{
				FileInfo fileinfo = new FileInfo(fullFilePath);
				return UploadFile(url, fileinfo, out exception);
			}
			catch (Exception ex)
			{
				exception = ex;
				return string.Empty;
			}
		}

		public string UploadFile(string url, FileInfo uploadfile, out Exception exception)
		{
			FileStream fs = null;
			string filename = string.Empty;
			try
			{
				fs = uploadfile.OpenRead();
				filename = UploadFile(url, uploadfile.Name, fs, out exception);
				// The file stream is closed here after a normal return, and in the catch block if
				// opening or uploading throws.
				fs.Close();
			}
			catch (Exception ex)
			{
				filename = string.Empty;
				try
				{
					if (fs != null)
						fs.Close();
				}
				catch { }
				exception = ex;
			}
			return filename;
		}

		public string UploadFile(string url, string shortFileName, byte[] data, out Exception exception)
		{
			MemoryStream dataStream = new MemoryStream(data);
			string filename = UploadFile(url, shortFileName, dataStream, out exception);
			dataStream.Close();
			return filename;
		}

		public string UploadFile(string url, string shortFileName, Stream dataStream, out Exception exception)
		{
			exception = null;
			string returnString;
			HttpWebRequest request = null;
			try
			{
				m_cancel = false;

				string fieldName = "uploadfile";
				string contentType = "application/octet-stream";
				Uri uri = new Uri(url);

				// Create a boundary that is most likely to not appear within the data
				string boundary = "----------" + DateTime.Now.Ticks.ToString("x");

				// Create the web request
				request = (HttpWebRequest)HttpWebRequest.Create(uri);
				// HttpWebRequest.Timeout is in milliseconds and applies to GetRequestStream and
				// GetResponse.
				request.Timeout = 600000; // 10 Minuten Timeout
				request.ContentType = "multipart/form-data; boundary=" + boundary;
				request.Method = "POST";

				// Build up the post message header
				StringBuilder sb = new StringBuilder();
				sb.Append("--");
				sb.Append(boundary);
				sb.Append("\r\n");
				sb.Append("Content-Disposition: form-data; name=\"");
				sb.Append(fieldName);
				sb.Append("\"; filename=\"");
				sb.Append(shortFileName);
				sb.Append("\"");
				sb.Append("\r\n");
				sb.Append("Content-Type: ");
				sb.Append(contentType);
				sb.Append("\r\n");
				sb.Append("\r\n");

				string postHeader = sb.ToString();
				byte[] postHeaderBytes = Encoding.UTF8.GetBytes(postHeader);

				// Build the trailing boundary string as a byte array
				// ensuring the boundary appears on a line by itself
				byte[] boundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

				// ContentLength must equal exactly the bytes written: the UTF-8 part header, the
				// whole data stream and the trailing boundary. The stream must therefore support
				// Length and Seek.
				long length = postHeaderBytes.Length + dataStream.Length + boundaryBytes.Length;
				request.ContentLength = length;

				Stream requestStream = request.GetRequestStream();

				// Write out our post header		
				requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);

				// Write out the file contents
				dataStream.Seek(0, SeekOrigin.Begin);
				// The buffer is at most 64 KB. For example, a 200,000-byte stream uses a
				// 65,536-byte buffer and is sent in four reads; after the first read Progress
				// reports 65,536 × 100 / 200,000 = 32.
				byte[] buffer = new Byte[(int)System.Math.Min(65536, (int)dataStream.Length)];
				int bytesRead = 0;
				int lastpercent = -1;
				while ((bytesRead = dataStream.Read(buffer, 0, buffer.Length)) != 0)
				{
					// Cancellation throws inside the try block, so the request is aborted below
					// and the caller receives the cancellation as the out exception.
					if (m_cancel)
						throw new Exception("User cancelled the request.");

					requestStream.Write(buffer, 0, bytesRead);

					if (dataStream.Length > 0)
					{
						int i = (int)(dataStream.Position * 100 / dataStream.Length);
						// Progress is raised only when the whole percentage changes, so small
						// chunks do not produce repeated identical reports.
						if (i != lastpercent && Progress != null)
						{
							lastpercent = i;
							Progress(this, i);
						}
					}
					else
					{
						if (Progress != null)
							Progress(this, 100);
					}
				}

				// Write out the trailing boundary
				requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
				requestStream.Flush();

				// Read the file name from the response stream
				WebResponse response = request.GetResponse();
				Stream responseStream = response.GetResponseStream();
				StreamReader sr = new StreamReader(responseStream);

				string result = sr.ReadToEnd();

				requestStream.Close();
				sr.Close();

				XmlDocument responseDoc = new XmlDocument();
				// Clearing the resolver keeps LoadXml from fetching external resources such as
				// DTDs referenced by the response.
				responseDoc.XmlResolver = null;
				try
				{
					responseDoc.LoadXml(result);
				}
				catch
				{
					// response is no XML
					throw new Exception(result);
				}

				// The reply must have a "file" root whose text is the name the server assigned. An
				// "error" root becomes an exception carrying the whole XML, and any other root
				// becomes a generic exception.
				if (responseDoc.DocumentElement.Name == "error")
				{
					throw new Exception(responseDoc.OuterXml);
				}
				else if (responseDoc.DocumentElement.Name != "file")
				{
					throw new Exception("Unknown error while uploading a file to PrintShop Web");
				}

				returnString = responseDoc.DocumentElement.InnerText;
			}
			catch (Exception ex)
			{
				// Aborting releases the connection after a failure at any stage; the empty return
				// string signals failure alongside the exception.
				if (request != null)
					request.Abort();
				exception = ex;
				returnString = string.Empty;
			}
			return returnString;
		}

		public void UploadFileAsync(string url, string fullFilePath)
		{
			try
			{
				FileInfo fileinfo = new FileInfo(fullFilePath);
				UploadFileAsync(url, fileinfo);
			}
			catch (Exception ex)
			{
				// Errors from building the FileInfo, or rethrown by the FileInfo overload, are
				// reported through Uploaded instead of propagating to the caller.
				if (Uploaded != null)
					Uploaded(this, string.Empty, ex);
			}
		}

		public void UploadFileAsync(string url, FileInfo uploadfile)
		{
			FileStream fs = null;
			try
			{
				fs = uploadfile.OpenRead();
				// Storing the stream here lets the completion callback close the file once the
				// background upload ends.
				m_asyncDataStream = fs;
				UploadFileAsync(url, uploadfile.Name, fs);
			}
			catch (Exception ex)
			{
				try
				{
					if (fs != null)
						fs.Close();
				}
				catch { }
				throw ex;
			}
		}

		public void UploadFileAsync(string url, string shortFileName, byte[] data)
		{
			m_asyncDataStream = new MemoryStream(data);
			UploadFileAsync(url, shortFileName, m_asyncDataStream);
		}

		/// <summary>
		/// This overload does not set m_asyncDataStream itself, so a stream passed in directly is
		/// left for the caller to close.
		/// </summary>
		public void UploadFileAsync(string url, string shortFileName, Stream dataStream)
		{
			uploadFileAsync ui = new uploadFileAsync(UploadFile);
			Exception dummyException;
			// The out argument to BeginInvoke is ignored; the real exception comes from EndInvoke
			// in the callback. The delegate is passed as AsyncState so the callback can find it
			// and call EndInvoke.
			ui.BeginInvoke(url, shortFileName, dataStream, out dummyException, new AsyncCallback(uploadFileAsyncCompleted), ui);
		}

		private void uploadFileAsyncCompleted(IAsyncResult ar)
		{
			// Threaded-upload state is cleared before Uploaded fires, so a handler can prepare a
			// new threaded upload.
			if (m_threaded_upload == true)
				uploadFileThreaded_Finish();

			string returnString = string.Empty;
			Exception returnException = null;
			try
			{
				if (m_asyncDataStream != null)
				{
					m_asyncDataStream.Close();
					m_asyncDataStream = null;
				}

				uploadFileAsync ui = (uploadFileAsync)ar.AsyncState;
				// EndInvoke returns the file name and the exception the Stream overload wrote to
				// its out parameter; the catch only handles exceptions from EndInvoke or from
				// closing the stream.
				returnString = ui.EndInvoke(out returnException, ar);
			}
			catch (Exception ex)
			{
				returnString = string.Empty;
				returnException = ex;
			}
			if (Uploaded != null)
				Uploaded(this, returnString, returnException);
		}

		private delegate string uploadFileAsync(string url, string shortFileName, Stream dataStream, out Exception exception);
		#region File upload in a thread

		bool	m_threaded_upload = false;
		string	m_threaded_url = null;
		string	m_threaded_shortFileName = null;
		byte[]	m_threaded_data = null;

		/// <summary>
		/// Only stores the arguments; nothing is sent until UploadFileThreaded runs, which suits a
		/// parameterless thread start method.
		/// </summary>
		public void UploadFileThreaded_Prepare(string url, string shortFileName, byte[] data)
		{
			m_threaded_upload = true;
			m_threaded_url = url;
			m_threaded_shortFileName = shortFileName;
			m_threaded_data = data;
		}

		void uploadFileThreaded_Finish()
		{
			m_threaded_upload = false;
			m_threaded_url = null;
			m_threaded_shortFileName = null;
			m_threaded_data = null;
		}

		public void UploadFileThreaded()
		{
			// Calling this without a prior Prepare, or after a completed upload has cleared the
			// state, throws ArgumentNullException.
			if (m_threaded_upload == false ||
				m_threaded_url == null ||
				m_threaded_shortFileName == null ||
				m_threaded_data == null)
			{
				throw new ArgumentNullException();
			}

			this.UploadFileAsync(m_threaded_url, m_threaded_shortFileName, m_threaded_data);			
		}

		#endregion
	}
}
