/*
 * Holds shared constants: a protocol version string, the SOAP path, attachment upload path and
 * schema URI built from it, and thread priorities for the main, rendering and instance-creation
 * threads.
 */
using System.Threading;

static class CONSTANTS
{
	internal const int	CONST_PSCOM_UPLOADPERCENTAGE = 5;
	internal const string	CONST_PSCOM_VERSION = "1.3";
	/// <summary>
	/// Dots in the version become underscores, so version 1.3 gives /soap_1_3, and the upload path
	/// becomes /soap_1_3/functions/FAttachment.php; the schema URI uses the same conversion for its
	/// version-1_3 segment.
	/// </summary>
	internal static string	CONST_PSCOM_SOAPPATH { get { return "/soap_" + CONST_PSCOM_VERSION.Replace(".", "_"); } }
	internal static string	CONST_PSCOM_FileUpload { get { return CONST_PSCOM_SOAPPATH + "/functions/FAttachment.php"; } }
	internal static string	CONST_PSCOM_SCHEMAURI { get { return "http://www.schemas.example/support/xml/schemas/psc/version-" + CONST_PSCOM_VERSION.Replace(".", "_") + "/PrintShopCommunication.xsd"; } }

	internal const ThreadPriority
						CONST_THREADING_PRIORITY_MAIN = ThreadPriority.Normal,
						CONST_THREADING_PRIORITY_RENDER_QUICK = ThreadPriority.Normal,
						CONST_THREADING_PRIORITY_RENDER = ThreadPriority.BelowNormal,
						CONST_THREADING_PRIORITY_INSTANCE_CREATION = ThreadPriority.AboveNormal;
}
