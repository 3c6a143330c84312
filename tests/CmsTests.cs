/*
 * Each profile call of Cms is checked for the colour space of the handle it returns, using bytes
 * that Little CMS saves from its built-in sRGB profile as the memory input and eight arbitrary
 * bytes as input that is no profile.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

/// <summary>
/// Cms opens profiles through Little CMS; each handle is read back with Module1's cmsGetColorSpace.
/// </summary>
public unsafe class CmsTests
{
	[DllImport("liblcms2.so.2")] static extern IntPtr cmsCreate_sRGBProfile();
	[DllImport("liblcms2.so.2")] static extern int cmsSaveProfileToMem(IntPtr profile, byte[] memory, ref uint size);

	static icColorSpaceSignature space(ValueType handle)
	{
		void* profile = ((IntPtr)handle).ToPointer();
		icColorSpaceSignature result = Module1.cmsGetColorSpace(profile);
		Module1.cmsCloseProfile(profile);
		return result;
	}

	static byte[] sRGB()
	{
		IntPtr profile = cmsCreate_sRGBProfile();
		uint size = 0;
		// With a null buffer Little CMS only writes the needed size, so the second call fills an
		// array of exactly that length.
		cmsSaveProfileToMem(profile, null, ref size);
		byte[] bytes = new byte[size];
		cmsSaveProfileToMem(profile, bytes, ref size);
		return bytes;
	}

	[Fact]
	public void EachCallOpensAProfileOfItsColourSpace()
	{
		using (Cms cms = new Cms())
		{
			Assert.Equal(icColorSpaceSignature.icSigLabData, space(cms.GetLabProfile()));
			Assert.Equal(icColorSpaceSignature.icSigGrayData, space(cms.GetMonoGammaProfile(2.2)));
			Assert.Equal(icColorSpaceSignature.icSigRgbData, space(cms.GetMemoryProfile(sRGB())));
		}
	}

	[Fact]
	public void BytesThatAreNoProfileGiveAZeroHandle()
	{
		using (Cms cms = new Cms())
			Assert.Equal(IntPtr.Zero, (IntPtr)cms.GetMemoryProfile(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }));
	}
}
