/// <summary>
/// Builds the server-relative paths of the SOAP template service and the upload script, and the
/// schema URI, from the version string; for example, "1.3" becomes the folder "/soap_1_3".
/// </summary>
internal static class CONSTANTS
{
    internal const string CONST_PSCOM_VERSION = "1.3";
    internal static string CONST_PSCOM_templateService { get { return CONST_PSCOM_SOAPPATH + "/STemplate.php"; } }
	internal static string CONST_PSCOM_SOAPPATH    {get {return "/soap_"+CONST_PSCOM_VERSION.Replace(".","_");}}
	internal static string CONST_PSCOM_FileUpload  {get {return CONST_PSCOM_SOAPPATH+"/functions/FAttachment.php";}}
	internal static string CONST_PSCOM_SCHEMAURI    {get {return "http://www.psc-schemas.example/support/xml/schemas/psc/version-"+CONST_PSCOM_VERSION.Replace(".","_")+"/PrintShopCommunication.xsd";}}
}
