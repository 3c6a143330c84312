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
		void* hProfile;
		uint sz = (uint)profile.GetLength(0);
		hProfile = (void*)Module1.dv(sz);
		ValueType result2;
		nint hProfile2;
		nint ptr = (IntPtr)hProfile;
		// The bytes are copied into a native buffer first because the engine reads from an
		// unmanaged pointer.
		Marshal.Copy(profile, 0, ptr, (int)sz);
		hProfile2 = new IntPtr(Module1.cmsOpenProfileFromMem(hProfile, sz));
		// The buffer is freed right after opening, so the engine must have finished reading it by
		// then.
		Module1.delete(hProfile);
		result2 = (ValueType)hProfile2;
		return result2;
	}

	public unsafe ValueType GetLabProfile()
	{
		ValueType result;
		nint hProfile = new IntPtr(Module1.cmsCreateLab4Profile(Module1.cmsD50_xyY()));
		result = (ValueType)hProfile;
		return result;
	}

	public unsafe ValueType GetMonoGammaProfile(double dGamma)
	{
		ValueType result;
		GAMMATABLE* pGammaTable = Module1.cmsBuildGamma(256, dGamma);
		nint hProfile2;
		void* hProfile = Module1.cmsCreateGrayProfile(Module1.cmsD50_xyY(), pGammaTable);
		// The gamma table can be freed once the profile is built.
		Module1.cmsFreeGamma(pGammaTable);
		hProfile2 = new IntPtr(hProfile);
		result = (ValueType)hProfile2;
		return result;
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
