using System;
using System.Runtime.InteropServices;
using CrtImplementationDetails;

/// <summary>
/// The start-up state and helpers of the module that Module1.cs reads.
/// </summary>
internal partial class Module1
{
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    internal static __enative_startup_state __native_startup_state;
    internal static bool DefaultDomainInitializedPerProcess;
    internal static bool DefaultDomainInitializedNative;
    internal static bool DefaultDomainInitializedNativeFromConstructor;
    internal static int DomainCount;
    internal static uint __exit_list_size;
    internal static unsafe delegate*<void>* __onexitbegin_m;
    internal static unsafe delegate*<void>* __onexitend_m;

    // This module has no native or per-process initializers of its own.
    internal static bool HasPerProcess() { return false; }
    internal static bool HasNative() { return false; }
    internal static void DoInitializeDefaultAppDomain() { DefaultDomainInitializedPerProcess = true; }
    internal static unsafe void InitializeCore(LanguageSupport* s) { Initialized = 1; }
    internal static void _app_exit_callback() { }
    internal static void _exit_callback() { }

    internal static unsafe void UninitializeDefaultDomain()
    {
        UninitializeDefaultDomainCallback(null);
    }

    internal static unsafe object GetLockObject()
    {
        ValueType handle = GetLockHandle();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    internal static unsafe void SetLockObject(object value)
    {
        LockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    internal static unsafe void RemoveLockObject()
    {
        ValueType handle = GetLockHandle();
        if (handle != null)
            ((GCHandle)handle).Free();
        LockHandle = null;
    }
}

// Native types that Module1.cs names, declared as far as it uses them.
internal enum __enative_startup_state { __uninitialized, __initializing, __initialized }
internal struct _EXCEPTION_POINTERS { }
internal struct HDC__ { }
internal struct _devicemodeW { }
internal struct tagPROFILE { }
internal struct GAMMATABLE { }
internal struct cmsCIExyY { public double x, y, Y; }
internal enum icTagSignature : uint { }

/// <summary>
/// The colour space signatures of the ICC specification, as Little CMS returns them.
/// </summary>
internal enum icColorSpaceSignature : uint
{
    icSigXYZData = 0x58595A20,
    icSigLabData = 0x4C616220,
    icSigRgbData = 0x52474220,
    icSigGrayData = 0x47524159,
    icSigCmykData = 0x434D594B,
}

namespace CrtImplementationDetails
{
    internal class Progress
    {
        internal enum State { Unexecuted, Started, Completed }
    }

    /// <summary>
    /// A GCHandle kept as a 32-bit value.
    /// </summary>
    internal struct GcRootString { internal int m_handle; }
    internal struct LanguageSupport { internal GcRootString m_root; }
    internal class ThisModule { }
}

namespace ATL
{
    internal struct CSimpleStringW { }
    internal struct CStringW { }
    internal struct IAtlStringMgr { }
}
