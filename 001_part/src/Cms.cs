/*
 * Builds native color-profile handles from an in-memory ICC profile, a D50 Lab v4 profile, or a
 * gray profile with a gamma curve, and returns each handle boxed as an IntPtr in a ValueType.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

public class Cms : IDisposable
{
	private void ReleaseManaged()
	{
	}

	public unsafe ValueType GetMemoryProfile(byte[] profile)
	{
		uint sz = (uint)profile.GetLength(0);
		// The profile bytes are copied into native memory for the open call, and that buffer is
		// deleted once the handle exists.
		void* buffer = Module1.AllocateMemory(sz);
		Marshal.Copy(profile, 0, (IntPtr)buffer, (int)sz);
		nint hProfile = new IntPtr(Module1.cmsOpenProfileFromMem(buffer, sz));
		Module1.delete(buffer);
		return hProfile;
	}

	public unsafe ValueType GetLabProfile()
	{
		nint hProfile = new IntPtr(Module1.cmsCreateLab4Profile(Module1.cmsD50_xyY()));
		return hProfile;
	}

	public unsafe ValueType GetMonoGammaProfile(double dGamma)
	{
		// Builds a 256-entry gamma table, which is freed once the gray profile is created.
		GAMMATABLE* pGammaTable = Module1.cmsBuildGamma(256, dGamma);
		void* hProfile = Module1.cmsCreateGrayProfile(Module1.cmsD50_xyY(), pGammaTable);
		Module1.cmsFreeGamma(pGammaTable);
		return new IntPtr(hProfile);
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			ReleaseManaged();
		}
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}
}
