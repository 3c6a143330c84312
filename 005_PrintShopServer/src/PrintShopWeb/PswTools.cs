/*
 * Talks to the PrintShopWeb server over HTTP. TestPswConnection normalises a server address,
 * appends the action WSDL path from Configuration, fetches it with a five-second timeout and
 * returns true only when the reply parses as XML whose service child is named actionService. Every
 * failure in it becomes false. DownloadAndSaveFileFromUrl returns a local file path as is, or
 * copies a remote resource into a new GUID-named folder under the configured temporary-files
 * directory and returns that path. It logs failures and returns null, and returns string.Empty for
 * an empty url. Neither method keeps state between calls.
 */
using System;

using System.Runtime.InteropServices;
using System.Xml;
using System.IO;
using System.Net;
using System.Web;

using static PrintShopServer.Library;

namespace PrintShopServer.PrintShopWeb
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public static class PswTools
    {
        /// <summary>
        /// Tests the connection to the PrintShopWeb. <param> url target </param>
        /// </summary>
        public static bool TestPswConnection(string ServerUrl)
        {
            try
            {
                Configuration conf = new Configuration();
                if (ServerUrl.Length > 0)
                {
                    if (ServerUrl.Length < 7)
                    {
                        ServerUrl = "http://" + ServerUrl;
                    }
                    else
                    {
                        if (ServerUrl.Substring(0, 4) != "http")
                        {
                            ServerUrl = "http://" + ServerUrl;
                        }
                    }
                }
                ServerUrl = ServerUrl.Trim('/', ' ', '\r', '\n', '\t') + conf.PrintShopWebURL_ActionWsdl;

                HttpWebRequest objHttpWebRequest = (HttpWebRequest)WebRequest.Create(ServerUrl);
                objHttpWebRequest.Timeout = 5000;
                HttpWebResponse objHttpWebResponse = (HttpWebResponse)objHttpWebRequest.GetResponse();
                // Other success codes, such as 204, also count as failure.
                if (objHttpWebResponse.StatusCode != HttpStatusCode.OK) return false;

                XmlDocument response = new XmlDocument();

                TextReader textReader = new StreamReader(objHttpWebResponse.GetResponseStream());
                string responseXml = textReader.ReadToEnd();
                textReader.Close();
                objHttpWebResponse.Close();
                response.LoadXml(responseXml);

                // The indexer matches the first child element by qualified name, so a prefixed
                // service element would not match here.
                XmlElement service = response.DocumentElement["service"];
                if (service == null) return false;
                if (service.GetAttribute("name") != "actionService") return false;

                return true;
            }
            catch
            {
                // A null url, a bad URI, a timeout, an error status or a non-XML body all end
                // here, so callers cannot tell the causes apart.
                return false;
            }
        }

        public static string DownloadAndSaveFileFromUrl(string url)
        {
            // An empty url returns string.Empty, which differs from the null that the failure
            // paths below return.
            if (string.IsNullOrEmpty(url)) return string.Empty;

            try
            {
                WebRequest request = WebRequest.Create(url);
                FileInfo info;

                // See if this is a local file.
                if (request is FileWebRequest)
                {
                    // For a file url or path the local path is returned without copying, or null if
                    // the file does not exist.
                    info = new FileInfo(request.RequestUri.LocalPath);
                    return info.Exists ? request.RequestUri.LocalPath : null;
                }

                // Backslashes are normalised so the LastIndexOf("/") below finds the final path
                // segment.
                url = url.Replace("\\", "/");

                Configuration conf = new Configuration();
                string tempfolder = conf.GetTemporaryFiles();
                // Braced GUID folders give each download its own directory, so equal file names
                // never collide and CreateNew below does not meet an existing file.
                tempfolder = tempfolder + "\\" + Guid.NewGuid().ToString("B") + "\\";

                new DirectoryInfo(tempfolder).Create();

                string fileName = url.Substring(url.LastIndexOf("/") + 1);

                // Remove the .xml extension from .psm5.xml files.
                if (fileName.ToLower().EndsWith(".psm5.xml")) fileName = fileName.Substring(0, fileName.Length - 4);

                string destFilename = tempfolder + fileName;

                FileStream destStream = new FileStream(destFilename, FileMode.CreateNew, FileAccess.Write);

                Stream downloadStream = null;
                WebResponse response;

                try
                {
                    response = request.GetResponse();
                    downloadStream = response.GetResponseStream();
                }
                catch (Exception e)
                {
                    destStream.Close();
                    Log.WriteException(string.Format("An error occurred while downloading the file from \"{0}\".", url), e);
                    return null;
                }

                try
                {
                    // Bytes are copied one at a time until ReadByte returns -1 at the end of the
                    // stream.
                    int currentByte = downloadStream.ReadByte();
                    while (currentByte != -1)
                    {
                        destStream.WriteByte((byte)currentByte);
                        currentByte = downloadStream.ReadByte();
                    }
                }
                finally
                {
                    // Both streams close even when the copy throws; the exception then reaches the
                    // outer catch, which logs it and returns null.
                    downloadStream.Close();
                    destStream.Close();
                }

                return destFilename;
            }
            catch (Exception e)
            {
                Log.WriteException(string.Format("An error occurred while downloading and saving the file from \"{0}\".", url), e);
            }

            // Something went wrong.
            return null;
        }
    }
}
