using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// A caller of Cms: opens the Lab profile, a gray profile of gamma 2.2 and a profile from the bytes
/// of an ICC file, prints the colour space of each handle as Little CMS reads it, and disposes the Cms.
/// The ICC file is the one named on the command line, else an sRGB profile that Little CMS 2 writes.
/// </summary>
static class Program
{
	[DllImport("lcms.dll")] static extern uint cmsGetColorSpace(IntPtr profile);
	[DllImport("lcms.dll")] static extern int cmsCloseProfile(IntPtr profile);
	[DllImport("liblcms2.so.2")] static extern IntPtr cmsCreate_sRGBProfile();
	[DllImport("liblcms2.so.2")] static extern int cmsSaveProfileToMem(IntPtr profile, byte[] memory, ref uint size);

	static void Main(string[] args)
	{
		byte[] icc = args.Length > 0 ? File.ReadAllBytes(args[0]) : sRGB();
		using (Cms cms = new Cms())
		{
			show("Lab profile", (IntPtr)cms.GetLabProfile());
			show("gray profile, gamma 2.2", (IntPtr)cms.GetMonoGammaProfile(2.2));
			show("profile from " + (args.Length > 0 ? args[0] : "sRGB bytes written by Little CMS") + " (" + icc.Length + " bytes)", (IntPtr)cms.GetMemoryProfile(icc));
		}
	}

	static void show(string what, IntPtr profile)
	{
		uint space = cmsGetColorSpace(profile);
		string signature = new string(new[] { (char)(space >> 24), (char)((space >> 16) & 0xFF), (char)((space >> 8) & 0xFF), (char)(space & 0xFF) });
		Console.WriteLine("{0}: handle 0x{1:x}, colour space '{2}' (0x{3:X8})", what, profile.ToInt64(), signature, space);
		cmsCloseProfile(profile);
	}

	static byte[] sRGB()
	{
		IntPtr profile = cmsCreate_sRGBProfile();
		uint size = 0;
		cmsSaveProfileToMem(profile, null, ref size);
		byte[] bytes = new byte[size];
		cmsSaveProfileToMem(profile, bytes, ref size);
		cmsCloseProfile(profile);
		return bytes;
	}
}
