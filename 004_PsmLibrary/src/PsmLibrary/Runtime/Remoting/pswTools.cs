/*
 * Builds full server URLs by normalizing a base URL and appending the fixed service paths; the
 * upload URL also carries the escaped user name and password as query parameters.
 */
using PsmLibrary;

namespace PsmLibrary.Runtime.Remoting
{
	internal abstract class pswTools
	{
        internal static string GetPswSoapUrl(string baseUrl)
        {
            return getPswBase(baseUrl) + CONSTANTS.CONST_PSCOM_templateService;
        }

        internal static string GetPswUploadUrl(string baseUrl, string uid, string pwd)
        {
            return getPswBase(baseUrl) + CONSTANTS.CONST_PSCOM_FileUpload + string.Format("?uid={0}&pwd={1}", System.Uri.EscapeDataString(uid), System.Uri.EscapeDataString(pwd));
        }

        private static string getPswBase(string baseUrl)
        {
            string url = baseUrl.Trim().Trim(new char[] { '/' });

            if (!url.ToLower().StartsWith("http"))
            {
                url = "http://" + url;
            }

            return url;
        }
    }
}
