/// <summary>
/// Named pixel-format codes for gray, Lab, CMYK, RGB and RGBA data.
/// </summary>
public enum MelraRoCMSFormat
{
	GRAY_16 = 0x3000A,
	Lab_16 = 0xA001A,
	CMYK_16 = 0x60022,
	RGB_16 = 0x4001A,
	RGBA_8 = 0x40099
}
