/*
 * Action kinds as single bits; Any is zero, HangThread is bit 30.
 */
namespace PrintShopServer.PrintShopWeb
{
	public enum ActionType : int
	{
		NULL = -1,//does not include DongleData!
		Any = 0,
		JPEGPreview = 1,
		PDFPreview = 2,
		Preflight = 4,
		Print = 8,
		UpgradeURL = 16,
		Upgrade = 32,
		DongleData = 64,

		HangThread = (1 << 30),
	}
}
