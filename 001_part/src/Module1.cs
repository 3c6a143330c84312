/*
 * Declares the native entry points this module calls (C runtime, Win32 GDI and color management,
 * MFC string routines and the lcms color library) and runs the managed side of module load and
 * unload. Initialize counts the current domain, stores a stage message in a GC handle and runs
 * InitializeCore. On failure it unwinds through Cleanup and raises a module load exception
 * carrying that message. DomainUnload, registered by InitializeUninitializer, runs the per-domain
 * exit callbacks once and tears down default-domain state when the domain count reaches zero. A
 * reference-counted lock object must exist before the per-module and per-domain exit lists are
 * allocated.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using CrtImplementationDetails;

internal partial class Module1
{
    /// <summary>
    /// Set to 1 by the first DomainUnload through Interlocked.Exchange, so later unload
    /// notifications skip the teardown; ResetUninitialized puts it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int Uninitialized;

    [FixedAddressValueType]
    internal static Progress.State InitializedVtables;

    [FixedAddressValueType]
    internal static bool IsDefaultDomain;

    /// <summary>
    /// Progress of native initialization; ResetInitializedNative returns it to Unexecuted.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State InitializedNative;

    /// <summary>
    /// DomainUnload does nothing while this is 0, so teardown only happens after initialization has
    /// marked the module as initialized.
    /// </summary>
    [FixedAddressValueType]
    internal static int Initialized;

    [FixedAddressValueType]
    internal static Progress.State InitializedPerProcess;

    [FixedAddressValueType]
    internal static Progress.State InitializedPerAppDomain;

    /// <summary>
    /// Capacity of the app-domain exit list in entries; _initatexit_app_domain sets it to 32 for a
    /// 128-byte block, which gives four bytes per slot.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Start of the app-domain exit list, stored in the form returned by _encode_pointer rather
    /// than as a raw address.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// End of the used part of the app-domain exit list; while it equals the start pointer, the
    /// list is empty.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Raw value of a GCHandle that GetLockHandle turns back into a handle; null means no handle is
    /// held.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* LockHandle;

    /// <summary>
    /// Number of outstanding AddLockRef calls; when RemoveLockRef brings it to 0, the lock object
    /// is removed.
    /// </summary>
    [FixedAddressValueType]
    internal static int LockRefCount;

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _getFiberPtrId();

    /// <summary>
    /// C runtime routine that takes a runtime error number; declared here for use with the startup
    /// helpers.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "_amsg_exit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _amsg_exit(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void __security_init_cookie();

    [DllImport("kernel32.dll", EntryPoint = "Sleep", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint p0);

    /// <summary>
    /// Raises the module load error with the stage message read by GetRoot and, in this overload,
    /// the exception that caused the failure.
    /// </summary>
    [DllImport("msvcm90.dll", EntryPoint = "ThrowModuleLoadException", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowModuleLoadException(string p0, System.Exception p1);

    [DllImport("msvcm90.dll", EntryPoint = "ThrowModuleLoadException", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowModuleLoadException(string p0);

    [DllImport("msvcm90.dll", EntryPoint = "ThrowModuleLoadFailure", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowModuleLoadFailure();

    /// <summary>
    /// Used by Cleanup when teardown itself throws, so the original load failure and the teardown
    /// failure are both reported.
    /// </summary>
    [DllImport("msvcm90.dll", EntryPoint = "ThrowNestedModuleLoadException", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowNestedModuleLoadException(System.Exception p0, System.Exception p1);

    /// <summary>
    /// Receives the DomainUnload delegate from InitializeUninitializer, so unloading a domain runs
    /// the teardown in this file.
    /// </summary>
    [DllImport("msvcm90.dll", EntryPoint = "RegisterModuleUninitializer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void RegisterModuleUninitializer(System.EventHandler p0);

    /// <summary>
    /// Runs the C runtime's exit processing; UninitializeDefaultDomainCallback calls it only when
    /// native state was set up from a constructor.
    /// </summary>
    [DllImport("msvcr90.dll", EntryPoint = "_cexit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _cexit();

    /// <summary>
    /// _initatexit_m and _initatexit_app_domain pass each freshly allocated exit-list block through
    /// this before storing it.
    /// </summary>
    [DllImport("msvcr90.dll", EntryPoint = "_encode_pointer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _encode_pointer(void* p0);

    [DllImport("msvcr90.dll", EntryPoint = "_decode_pointer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _decode_pointer(void* p0);

    [DllImport("msvcr90.dll", EntryPoint = "_encoded_null", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _encoded_null();

    [DllImport("msvcr90.dll", EntryPoint = "__FrameUnwindFilter", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// The MFC string entry points use ThisCall, so the first pointer argument is the string object
    /// the call acts on.
    /// </summary>
    [DllImport("mfc90u.dll", EntryPoint = "GetString", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* GetString(ATL.CSimpleStringW* p0);

    [DllImport("mfc90u.dll", EntryPoint = "GetLength", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetLength(ATL.CSimpleStringW* p0);

    [DllImport("mfc90u.dll", EntryPoint = "DestroyString", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void DestroyString(ATL.CStringW* p0);

    [DllImport("mfc90u.dll", EntryPoint = "ConstructString", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe ATL.CStringW* ConstructString(ATL.CStringW* p0, char* p1);

    [DllImport("mfc90u.dll", EntryPoint = "CompareTo", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int CompareTo(ATL.CStringW* p0, char* p1);

    /// <summary>
    /// Builds a simple string bound to a string manager, such as the one GetStringManager returns.
    /// </summary>
    [DllImport("mfc90u.dll", EntryPoint = "ConstructSimpleString", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe ATL.CSimpleStringW* ConstructSimpleString(ATL.CSimpleStringW* p0, ATL.IAtlStringMgr* p1);

    [DllImport("mfc90u.dll", EntryPoint = "DestroySimpleString", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void DestroySimpleString(ATL.CSimpleStringW* p0);

    /// <summary>
    /// Declared without a DllImport, unlike most lcms calls here, so the runtime resolves it as an
    /// unmanaged method of the module itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int cmsReadICCTextEx(void* p0, icTagSignature p1, sbyte* p2, uint p3);

    [DllImport("lcms.dll", EntryPoint = "cmsOpenProfileFromMem", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* cmsOpenProfileFromMem(void* p0, uint p1);

    [DllImport("lcms.dll", EntryPoint = "cmsFreeGamma", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void cmsFreeGamma(GAMMATABLE* p0);

    /// <summary>
    /// GDI query for a device context's color profile; the uint pointer is the in/out size of the
    /// character buffer.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "GetICMProfileW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetICMProfileW(HDC__* p0, uint* p1, char* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* cmsTakeModel(void* p0);

    [DllImport("mscms.dll", EntryPoint = "GetColorDirectoryW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetColorDirectoryW(char* p0, char* p1, uint* p2);

    [DllImport("lcms.dll", EntryPoint = "cmsCreateLab4Profile", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* cmsCreateLab4Profile(cmsCIExyY* p0);

    [DllImport("lcms.dll", EntryPoint = "cmsBuildGamma", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe GAMMATABLE* cmsBuildGamma(int p0, double p1);

    [DllImport("gdi32.dll", EntryPoint = "DeleteDC", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int DeleteDC(HDC__* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* cmsTakeProductDesc(void* p0);

    [DllImport("mscms.dll", EntryPoint = "DeleteColorTransform", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int DeleteColorTransform(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* cmsOpenProfileFromFile(sbyte* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* cmsCreateTransform(void* p0, uint p1, void* p2, uint p3, int p4, uint p5);

    /// <summary>
    /// Despite its name, this binds to msvcrt free, so it is the matching release for blocks from
    /// AllocateMemory, which binds to malloc.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void delete(void* p0);

    [DllImport("kernel32.dll", EntryPoint = "SetLastError", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void SetLastError(uint p0);

    [DllImport("kernel32.dll", EntryPoint = "GetLastError", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetLastError();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int cmsIsIntentSupported(void* p0, int p1, int p2);

    /// <summary>
    /// Creates a GDI device context; the result should be released with DeleteDC, declared above.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "CreateDCW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe HDC__* CreateDCW(char* p0, char* p1, char* p2, _devicemodeW* p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void cmsDoTransform(void* p0, void* p1, void* p2, uint p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void cmsDeleteTransform(void* p0);

    [DllImport("msvcrt.dll", EntryPoint = "memset", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* memset(void* p0, int p1, uint p2);

    [DllImport("lcms.dll", EntryPoint = "cmsD50_xyY", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe cmsCIExyY* cmsD50_xyY();

    [DllImport("mscms.dll", EntryPoint = "CloseColorProfile", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int CloseColorProfile(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* cmsTakeManufacturer(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* cmsTakeCopyright(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint cmsGetPostScriptCSA(void* p0, int p1, void* p2, uint p3);

    [DllImport("lcms.dll", EntryPoint = "cmsCreateGrayProfile", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* cmsCreateGrayProfile(cmsCIExyY* p0, GAMMATABLE* p1);

    [DllImport("lcms.dll", EntryPoint = "cmsGetColorSpace", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe icColorSpaceSignature cmsGetColorSpace(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern double cmsSetAdaptationState(double p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* cmsTakeProductInfo(void* p0);

    [DllImport("mscms.dll", EntryPoint = "OpenColorProfileW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* OpenColorProfileW(tagPROFILE* p0, uint p1, uint p2, uint p3);

    /// <summary>
    /// Builds a color transform from an array of profile handles; the uint count gives how many
    /// handles the array holds.
    /// </summary>
    [DllImport("mscms.dll", EntryPoint = "CreateMultiProfileTransform", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* CreateMultiProfileTransform(void** p0, uint p1, uint* p2, uint p3, uint p4, uint p5);

    [DllImport("mfc90u.dll", EntryPoint = "AfxGetStringManager", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe ATL.IAtlStringMgr* AfxGetStringManager();

    [DllImport("mscms.dll", EntryPoint = "InstallColorProfileW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int InstallColorProfileW(char* p0, char* p1);

    [DllImport("msvcrt.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* AllocateMemory(uint p0);

    [DllImport("lcms.dll", EntryPoint = "cmsCloseProfile", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int cmsCloseProfile(void* p0);

    [DllImport("msvcrt.dll", EntryPoint = "_strnicmp", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _strnicmp(sbyte* p0, sbyte* p1, uint p2);

    /// <summary>
    /// Decides whether managed code may run given the current DllMain state. A value of
    /// uint.MaxValue in the reason fields means no such call is in progress.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSafeForManagedCode()
    {
        // Outside DllMain there are no loader-lock limits, so managed code may run.
        bool inDllMain = Module1.__native_dllmain_reason != uint.MaxValue;
        if (!inDllMain)
        {
            return true;
        }
        // A set vcclrit reason means the call arrived through that path rather than a plain
        // DllMain, which is accepted.
        bool inVcclrit = Module1.__native_vcclrit_reason != uint.MaxValue;
        if (inVcclrit)
        {
            return true;
        }
        // Inside DllMain, process attach (1) and process detach (0) are refused; thread attach and
        // detach (2 and 3) are allowed.
        return Module1.__native_dllmain_reason != 1u && Module1.__native_dllmain_reason != 0u;
    }

    /// <summary>
    /// Matches the int(void*) callback shape, ignores the cookie and returns 0, so it can stand
    /// wherever such a callback is required.
    /// </summary>
    internal static unsafe int DoNothing(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// True when per-process work exists but the default domain has not done it, or when native
    /// work exists, the default domain has not done it and native startup is still __uninitialized.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // For example, HasNative true, DefaultDomainInitializedNative false and startup state
        // __uninitialized gives true; the same with startup already past __uninitialized gives
        // false unless the per-process branch holds.
        return (HasPerProcess() && !DefaultDomainInitializedPerProcess)
            || (HasNative() && !DefaultDomainInitializedNative && Module1.__native_startup_state == __enative_startup_state.__uninitialized);
    }

    /// <summary>
    /// The Reset methods return each flag to its starting value; they only write the field and do
    /// not undo any work that was done.
    /// </summary>
    internal static void ResetInitialized()
    {
        Initialized = 0;
    }

    internal static void ResetUninitialized()
    {
        Uninitialized = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        IsDefaultDomain = false;
    }

    internal static void ResetInitializedPerProcess()
    {
        InitializedPerProcess = Progress.State.Unexecuted;
    }

    internal static void ResetInitializedNative()
    {
        InitializedNative = Progress.State.Unexecuted;
    }

    internal static void ResetInitializedPerAppDomain()
    {
        InitializedPerAppDomain = Progress.State.Unexecuted;
    }

    internal static void ResetInitializedVtables()
    {
        InitializedVtables = Progress.State.Unexecuted;
    }

    /// <summary>
    /// Stores the stage message before the work, so a failure in DoInitializeDefaultAppDomain is
    /// reported with the default-appdomain text.
    /// </summary>
    internal static unsafe void InitializeDefaultAppDomain(LanguageSupport* s)
    {
        SetRoot((GcRootString*)s, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        DoInitializeDefaultAppDomain();
    }

    [DebuggerStepThrough]
    internal static unsafe void InitializeUninitializer(LanguageSupport* s)
    {
        // Replaces the stage message first, so a failure while registering DomainUnload names the
        // unload-event registration.
        SetRoot((GcRootString*)s, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(new EventHandler(DomainUnload));
    }

    /// <summary>
    /// Runs the callbacks registered for the current app domain's exit.
    /// </summary>
    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Default-domain teardown: it runs the process exit callbacks, then clears the per-process
    /// flag so NeedsInitialization sees that work as undone again.
    /// </summary>
    internal static unsafe int UninitializeDefaultDomainCallback(void* cookie)
    {
        _exit_callback();
        DefaultDomainInitializedPerProcess = false;
        // The C runtime is shut down only when a constructor started native state, and the startup
        // state goes back to __uninitialized so a later load can start it again.
        if (Module1.DefaultDomainInitializedNativeFromConstructor)
        {
            _cexit();
            Module1.__native_startup_state = __enative_startup_state.__uninitialized;
            Module1.DefaultDomainInitializedNativeFromConstructor = false;
        }
        // Cleared in every case, even when _cexit was not called. The cookie is ignored and 0 is
        // returned.
        DefaultDomainInitializedNative = false;
        return 0;
    }

    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        // Exchange returns the old value, so only the first caller that sees 0 proceeds; repeated
        // unload events for the same module do nothing.
        if (Initialized != 0 && Interlocked.Exchange(ref Uninitialized, 1) == 0)
        {
            // DomainCount is shared by all domains. With two loaded domains, the first unload
            // takes it from 2 to 1 and runs only its own exit callbacks; the second takes it to 0
            // and also tears down the default domain.
            bool isLastDomain = Interlocked.Decrement(ref DomainCount) == 0;
            // Per-domain callbacks run before the default-domain teardown, so domain-level cleanup
            // still sees process-level state intact.
            _app_exit_callback();
            if (isLastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
    }

    /// <summary>
    /// Undoes the domain count and exit work after a failed load. It mirrors DomainUnload but has
    /// no Uninitialized guard, because Initialize calls it only once, from its catch blocks.
    /// </summary>
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void Cleanup(LanguageSupport* s, Exception innerException)
    {
        try
        {
            bool isLastDomain = Interlocked.Decrement(ref DomainCount) == 0;
            UninitializeAppDomain();
            if (isLastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
        catch (Exception nestedException)
        {
            // A teardown failure is wrapped together with the load failure that led here, so
            // neither exception is lost.
            ThrowNestedModuleLoadException(innerException, nestedException);
        }
        catch
        {
            // Non-Exception throws have no object to pass, so null stands in for the nested
            // exception.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// Loads the module for the current domain; every failure path ends in ThrowModuleLoadException
    /// with the last stage message.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal static unsafe void Initialize(LanguageSupport* s)
    {
        bool counted = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // Default message for failures before a more specific stage helper overwrites it
            // through SetRoot.
            SetRoot((GcRootString*)s, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The increment sits in the finally of an empty try inside a constrained region, so
            // the count change and the counted flag are set together even if the thread is
            // interrupted.
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref DomainCount);
                counted = true;
            }
            // Runs after the count is taken, so any failure here is undone by Cleanup, which
            // decrements the same counter.
            InitializeCore(s);
        }
        catch (Exception innerException)
        {
            // Cleanup runs only if the increment happened; otherwise decrementing would take
            // DomainCount below the number of loaded domains.
            if (counted)
            {
                Cleanup(s, innerException);
            }
            // GetRoot returns whichever message was stored last, so the exception names the stage
            // that was running when the failure happened.
            ThrowModuleLoadException(GetRoot((GcRootString*)s), innerException);
        }
        catch
        {
            if (counted)
            {
                Cleanup(s, null);
            }
            ThrowModuleLoadException(GetRoot((GcRootString*)s), null);
        }
    }

    /// <summary>
    /// LanguageSupport is treated as starting with a GcRootString, so building one means allocating
    /// its root handle; DestroyLanguageSupport must run later to free it.
    /// </summary>
    internal static unsafe LanguageSupport* ConstructLanguageSupport(LanguageSupport* s)
    {
        ConstructRoot((GcRootString*)s);
        return s;
    }

    internal static unsafe void DestroyLanguageSupport(LanguageSupport* s)
    {
        DestroyRoot((GcRootString*)s);
    }

    /// <summary>
    /// Allocates an empty GCHandle and stores its value as an int in the first four bytes of the
    /// root.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe GcRootString* ConstructRoot(GcRootString* s)
    {
        nint intPtr = (nint)GCHandle.Alloc(null);
        *(int*)s = (int)intPtr;
        return s;
    }

    /// <summary>
    /// Frees the handle and zeroes the slot; calling SetRoot or GetRoot on the root afterwards
    /// would use a freed handle.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void DestroyRoot(GcRootString* s)
    {
        nint handle = new IntPtr(*(int*)s);
        GCHandle gCHandle = (GCHandle)handle;
        gCHandle.Free();
        *(int*)s = 0;
    }

    /// <summary>
    /// Replaces the handle's target in place, so the stored handle value never changes while the
    /// message does.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe GcRootString* SetRoot(GcRootString* s, string value)
    {
        nint handle = new IntPtr(*(int*)s);
        GCHandle gCHandle = (GCHandle)handle;
        gCHandle.Target = value;
        return s;
    }

    /// <summary>
    /// Reads the current message back; the target must be a string or null, which holds as long as
    /// only SetRoot writes it.
    /// </summary>
    internal static unsafe string GetRoot(GcRootString* s)
    {
        nint handle = new IntPtr(*(int*)s);
        GCHandle gCHandle = (GCHandle)handle;
        return (string)gCHandle.Target;
    }

    /// <summary>
    /// Returns the lock's GCHandle boxed as a ValueType, or null when LockHandle is null, so
    /// callers can test for absence.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe ValueType GetLockHandle()
    {
        if (Module1.LockHandle != null)
        {
            nint value = new IntPtr(Module1.LockHandle);
            return GCHandle.FromIntPtr(value);
        }
        return null;
    }

    /// <summary>
    /// The lock counts as set up exactly when GetLockObject returns a non-null object.
    /// </summary>
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockInitialized()
    {
        return GetLockObject() != null;
    }

    /// <summary>
    /// On the first reference it creates a new lock object, clears LockHandle before SetLockObject
    /// stores it and restarts the count at 0. The increment then leaves the count at 1.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void AddLockRef()
    {
        if (!IsLockInitialized())
        {
            object value = new object();
            Module1.LockHandle = null;
            SetLockObject(value);
            Module1.LockRefCount = 0;
        }
        Module1.LockRefCount++;
    }

    /// <summary>
    /// Callers proceed only if the lock exists after the reference is added; each such call needs a
    /// matching RemoveLockRef.
    /// </summary>
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AddLockRefAndCheck()
    {
        AddLockRef();
        return IsLockInitialized();
    }

    /// <summary>
    /// Each call undoes one AddLockRef; when the last reference is dropped, the count reaches 0 and
    /// the lock object is removed.
    /// </summary>
    [DebuggerStepThrough]
    internal static void RemoveLockRef()
    {
        Module1.LockRefCount--;
        if (Module1.LockRefCount == 0)
        {
            RemoveLockObject();
        }
    }

    /// <summary>
    /// Sets up the per-module exit list and returns 1 on success or 0 when the lock is not
    /// available.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        int result = 0;
        if (AddLockRefAndCheck())
        {
            // 128 bytes hold 32 four-byte entries, matching the size written below; the block
            // stays allocated for the list's lifetime.
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            Module1.__onexitbegin_m = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
            // Begin and end are set equal, so the new list starts empty.
            Module1.__onexitend_m = Module1.__onexitbegin_m;
            Module1.__exit_list_size = 32u;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Same set-up as _initatexit_m for the app-domain list, but it returns 1 even when the lock
    /// check fails, in which case the list fields are left as they were.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        if (AddLockRefAndCheck())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            Module1.__onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
            Module1.__onexitend_app_domain = Module1.__onexitbegin_app_domain;
            Module1.__exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    /// <summary>
    /// Handle of the module that holds the ThisModule type, used to resolve metadata tokens
    /// belonging to this module.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// The incoming pointer value is not an address but a metadata method token. It is resolved
    /// within this module and the method's native entry point is returned as a function pointer.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        ModuleHandle moduleHandle = GetThisModuleHandle();
        // Casting to int keeps the token's 32 bits; a MethodDef token has 0x06 in its top byte, as
        // ECMA-335 defines.
        RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
        nint intPtr = methodHandle.GetFunctionPointer();
        return (delegate*<void*>)(void*)intPtr;
    }

    /// <summary>
    /// Error callback with an (int, char*) shape; it always throws, using the native text as the
    /// message and ignoring the error code.
    /// </summary>
    internal static unsafe int ErrorHandlerFunction(int ErrorCode, sbyte* ErrorText)
    {
        throw new Exception(new string(ErrorText));
    }

    /// <summary>
    /// Returns MFC's global string manager, suitable as the manager argument to
    /// ConstructSimpleString.
    /// </summary>
    internal static unsafe ATL.IAtlStringMgr* GetStringManager()
    {
        return AfxGetStringManager();
    }
}
