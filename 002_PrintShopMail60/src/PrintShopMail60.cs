/*
 * Declares the managed view of a COM printing automation object and the plumbing that carries its
 * progress events back into .NET. Callers use AutomatedPrintingClass, whose extern members are
 * forwarded by the runtime to the COM object, matched by DispId. For events,
 * IAutomatedPrintingEvents_EventProvider wraps that object as a connection point container. Each
 * handler added creates one IAutomatedPrintingEvents_SinkHelper, which is advised on the
 * connection point; the COM side then calls the sink's Progress, and the sink forwards the call to
 * the handler. The provider creates its sink list and connection point on the first add and
 * releases them when the last sink is removed, all under a lock on the provider.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Threading;
namespace PrintShopMail60
{
	/// <summary>
	/// Receives progress callbacks from the COM object for one handler and keeps the cookie needed
	/// to detach it later. ClassInterfaceType.None means COM reaches it only through
	/// IAutomatedPrintingEvents.
	/// </summary>
	[TypeLibType(TypeLibTypeFlags.FHidden), ClassInterface(ClassInterfaceType.None)]
	public sealed class IAutomatedPrintingEvents_SinkHelper : IAutomatedPrintingEvents
	{
		/// <summary>
		/// The handler's out value is passed back to the COM caller as result. With no handler
		/// attached, result is false.
		/// </summary>
		public void Progress([In] int percentage, out bool result)
		{
			if (this.m_ProgressDelegate != null)
			{
				this.m_ProgressDelegate(percentage, out result);
				return;
			}
			result = false;
		}

		/// <summary>
		/// Internal, so code outside this assembly can't create sinks. The cookie stays 0 until
		/// add_Progress stores the value from Advise.
		/// </summary>
		internal IAutomatedPrintingEvents_SinkHelper()
		{
			this.m_dwCookie = 0;
			this.m_ProgressDelegate = null;
		}

		/// <summary>
		/// Starts null. Combining null with a handler yields that handler itself, so the field
		/// equals the handler that was added, and remove_Progress relies on this when it matches
		/// with Equals.
		/// </summary>
		public IAutomatedPrintingEvents_ProgressEventHandler m_ProgressDelegate;
		/// <summary>
		/// The cookie returned by Advise. remove_Progress passes it to Unadvise to detach exactly
		/// this sink.
		/// </summary>
		public int m_dwCookie;
	}

	internal sealed partial class IAutomatedPrintingEvents_EventProvider : IAutomatedPrintingEvents_Event, IDisposable
	{
		/// <summary>
		/// Each call advises a fresh sink, so adding the same handler twice makes two connections
		/// and the handler runs twice per report. The connection point is looked up only when none
		/// is held, which is also the state after the last remove.
		/// </summary>
		public void add_Progress(IAutomatedPrintingEvents_ProgressEventHandler value)
		{
			// Locking on the provider itself serializes add and remove, so the connection point
			// and sink list are never set up or torn down by two threads at once.
			Monitor.Enter(this);
			try
			{
				if (this.m_ConnectionPoint == null)
				{
					this.Init();
				}
				IAutomatedPrintingEvents_SinkHelper sink = new IAutomatedPrintingEvents_SinkHelper();
				int dwCookie = 0;
				// If Advise throws, the sink never reaches the list, and the finally block still
				// releases the lock.
				this.m_ConnectionPoint.Advise(sink, out dwCookie);
				sink.m_dwCookie = dwCookie;
				sink.m_ProgressDelegate = (IAutomatedPrintingEvents_ProgressEventHandler)Delegate.Combine(sink.m_ProgressDelegate, value);
				// The list is how remove_Progress later finds this sink and its cookie.
				this.m_aEventSinkHelpers.Add(sink);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Finds the connection point for the events interface, by that interface's ID, and starts an
		/// empty sink list.
		/// </summary>
		private void Init()
		{
			System.Runtime.InteropServices.ComTypes.IConnectionPoint connectionPoint = null;
			Guid guid = typeof(IAutomatedPrintingEvents).GUID;
			this.m_ConnectionPointContainer.FindConnectionPoint(ref guid, out connectionPoint);
			this.m_ConnectionPoint = connectionPoint;
			// This replaces the list outright, so Init may run only while no connection point is
			// held, which add_Progress checks first.
			this.m_aEventSinkHelpers = new ArrayList();
		}

		/// <summary>
		/// Removes at most one sink per call: the first whose delegate equals value. Removing a
		/// handler that was never added, or calling before any add, changes nothing.
		/// </summary>
		public void remove_Progress(IAutomatedPrintingEvents_ProgressEventHandler value)
		{
			Monitor.Enter(this);
			try
			{
				if (this.m_aEventSinkHelpers != null)
				{
					// count is read before any removal, so count <= 1 below means the sink just
					// removed was the only one.
					int count = this.m_aEventSinkHelpers.Count;
					int i = 0;
					if (0 < count)
					{
						do
						{
							IAutomatedPrintingEvents_SinkHelper sink = (IAutomatedPrintingEvents_SinkHelper)this.m_aEventSinkHelpers[i];
							if (sink.m_ProgressDelegate != null && sink.m_ProgressDelegate.Equals(value))
							{
								this.m_aEventSinkHelpers.RemoveAt(i);
								// Uses the cookie saved in add_Progress, so the COM source stops
								// calling this sink.
								this.m_ConnectionPoint.Unadvise(sink.m_dwCookie);
								if (count <= 1)
								{
									// With no sinks left, the connection point is released and
									// both fields are nulled, so the next add_Progress runs Init
									// again. Example: with two handlers added, count is 2 on the
									// first remove and the connection is kept; on the second
									// remove count is 1 and it is released.
									Marshal.ReleaseComObject(this.m_ConnectionPoint);
									this.m_ConnectionPoint = null;
									this.m_aEventSinkHelpers = null;
								}
								// The loop must stop here because the list has shrunk while count
								// still holds the old size.
								break;
							}
							i++;
						}
						while (i < count);
					}
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// The cast queries the COM object for IConnectionPointContainer and throws
		/// InvalidCastException if the object doesn't support it.
		/// </summary>
		public IAutomatedPrintingEvents_EventProvider(object RCWObject)
		{
			this.m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)RCWObject;
		}

		public void Dispose()
		{
			this.Finalize();
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Set once by the constructor and read only by Init.
		/// </summary>
		private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;

		/// <summary>
		/// Null until the first add and again after the last sink is removed. It is touched only
		/// while the lock on this provider is held.
		/// </summary>
		private ArrayList m_aEventSinkHelpers;

		/// <summary>
		/// Null exactly when m_aEventSinkHelpers is null, since Init sets both and remove_Progress
		/// clears both.
		/// </summary>
		private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;
	}

	/// <summary>
	/// A creatable COM class whose members have no managed body: InternalCall together with extern
	/// makes the runtime send each call to the COM object. ComSourceInterfaces names
	/// IAutomatedPrintingEvents as its event source interface.
	/// </summary>
	[ComImport, Guid("D46F8B9A-3B90-48B5-8529-0DE77DDF9F25"), ComSourceInterfaces("PrintShopMail60.IAutomatedPrintingEvents\0\0"), ClassInterface(ClassInterfaceType.None), TypeLibType(TypeLibTypeFlags.FCanCreate)]
	public class AutomatedPrintingClass : IAutomatedPrinting, AutomatedPrinting, IAutomatedPrintingEvents_Event
	{
		/// <summary>
		/// Each DispId here matches the one on the same member of IAutomatedPrinting, since both
		/// describe the same COM member.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743808)]
		public virtual extern bool OpenDocument([In][MarshalAs(UnmanagedType.BStr)] string path);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743809)]
		public virtual extern bool CloseDocument();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743810)]
		public virtual extern bool OpenDatabase([In][MarshalAs(UnmanagedType.BStr)] string path);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743811)]
		public virtual extern void CloseDatabase();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743812)]
		public virtual extern void SelectPrinter([In][MarshalAs(UnmanagedType.BStr)] string printer);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743813)]
		public virtual extern void ResetPrinter();

		/// <summary>
		/// The marshaler turns the returned BSTR into a managed string.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743814)]
		[return: MarshalAs(UnmanagedType.BStr)]
		public virtual extern string Verify();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743815)]
		[return: MarshalAs(UnmanagedType.BStr)]
		public virtual extern string GetVerificationWarnings([In] int from);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743816)]
		public virtual extern bool Print();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743817)]
		[return: MarshalAs(UnmanagedType.BStr)]
		public virtual extern string PrintToPostscript([In] int fromRecord, [In] int toRecord);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743818)]
		[return: MarshalAs(UnmanagedType.BStr)]
		public virtual extern string CreatePDF([In] int fromRecord, [In] int toRecord, [In] bool bPreview, [In] bool bSingleLayout, [In][MarshalAs(UnmanagedType.BStr)] string pdfDestinationPath);

		/// <summary>
		/// Returns a COM SAFEARRAY surfaced as System.Array. This signature does not fix the
		/// element type.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743819)]
		public virtual extern Array CreateJPEGPreview();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743820)]
		public virtual extern Array CreateJPEGPreviewOfLayout([In] int layoutIdx);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743821)]
		[return: MarshalAs(UnmanagedType.BStr)]
		public virtual extern string GetUpgradeURL();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743822)]
		public virtual extern bool Upgrade([In][MarshalAs(UnmanagedType.BStr)] string upgradeCode);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743823)]
		[return: MarshalAs(UnmanagedType.BStr)]
		public virtual extern string GetDongleData([In][MarshalAs(UnmanagedType.BStr)] string challenge);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743824)]
		public virtual extern void SetLanguage([In][MarshalAs(UnmanagedType.BStr)] string isoLanguage);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743825)]
		[return: MarshalAs(UnmanagedType.BStr)]
		public virtual extern string Alive();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743826)]
		public virtual extern void SetJobOptions([In][MarshalAs(UnmanagedType.BStr)] string jobOptions);

		[DispId(1610743827)]
		public virtual extern bool HasDocument { [MethodImpl(MethodImplOptions.InternalCall)] get; }

		[DispId(1610743828)]
		public virtual extern string DocumentPath { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		/// <summary>
		/// The marshaler converts the COM DATE value to DateTime.
		/// </summary>
		[DispId(1610743829)]
		public virtual extern DateTime DocumentFileLastWriteTime { [MethodImpl(MethodImplOptions.InternalCall)] get; }

		[DispId(1610743830)]
		public virtual extern string DocumentSchemaVersion { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(1610743831)]
		public virtual extern uint DongleID { [MethodImpl(MethodImplOptions.InternalCall)] get; }

		[DispId(1610743832)]
		public virtual extern string Versions { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		/// <summary>
		/// The DispIds jump from 1610743832 to 1610743836 here. Those numbers come from the COM type
		/// library and must not be renumbered to close the gap.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743836)]
		public virtual extern void DeathAndTaxes([In] int milliseconds);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743837)]
		[return: MarshalAs(UnmanagedType.BStr)]
		public virtual extern string PrintToFile([In] int fromRecord, [In] int toRecord);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743838)]
		public virtual extern bool OpenDatabaseWithTable([In][MarshalAs(UnmanagedType.BStr)] string path, [In][MarshalAs(UnmanagedType.BStr)] string tablename);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743839)]
		public virtual extern bool SetPrintTechnology([In] int printtechnology);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743840)]
		public virtual extern bool PrintRecordRange([In] int recordFirst, [In] int recordLast);

		[DispId(1610743841)]
		public virtual extern int LastPageCount { [MethodImpl(MethodImplOptions.InternalCall)] get; }

		[DispId(1610743842)]
		public virtual extern int LastLayoutCount { [MethodImpl(MethodImplOptions.InternalCall)] get; }

		/// <summary>
		/// The only property with a setter. Both accessors reach the COM object under one DispId.
		/// </summary>
		[DispId(1610743843)]
		public virtual extern int Copies { [MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall)] set; }

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743844)]
		[return: MarshalAs(UnmanagedType.BStr)]
		public virtual extern string GetDongleLicence([In] int nActionID, [In][MarshalAs(UnmanagedType.BStr)] string challenge);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743845)]
		public virtual extern void SetJPEGQuality([In] int dpi, [In] int quality);

		public virtual extern event IAutomatedPrintingEvents_ProgressEventHandler Progress;
	}

	/// <summary>
	/// A dual interface: calls can bind through the vtable or through IDispatch by DispId. Both the
	/// member order and the DispIds below must therefore stay as the type library defines them.
	/// </summary>
	[ComImport, TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable), Guid("5F08C83C-67AA-4B3A-85E2-518914A9F7B8")]
	public interface IAutomatedPrinting
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743808)]
		bool OpenDocument([In][MarshalAs(UnmanagedType.BStr)] string path);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743809)]
		bool CloseDocument();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743810)]
		bool OpenDatabase([In][MarshalAs(UnmanagedType.BStr)] string path);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743811)]
		void CloseDatabase();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743812)]
		void SelectPrinter([In][MarshalAs(UnmanagedType.BStr)] string printer);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743813)]
		void ResetPrinter();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743814)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string Verify();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743815)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetVerificationWarnings([In] int from);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743816)]
		bool Print();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743817)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string PrintToPostscript([In] int fromRecord, [In] int toRecord);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743818)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string CreatePDF([In] int fromRecord, [In] int toRecord, [In] bool bPreview, [In] bool bSingleLayout, [In][MarshalAs(UnmanagedType.BStr)] string pdfDestinationPath);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743819)]
		Array CreateJPEGPreview();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743820)]
		Array CreateJPEGPreviewOfLayout([In] int layoutIdx);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743821)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetUpgradeURL();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743822)]
		bool Upgrade([In][MarshalAs(UnmanagedType.BStr)] string upgradeCode);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743823)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetDongleData([In][MarshalAs(UnmanagedType.BStr)] string challenge);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743824)]
		void SetLanguage([In][MarshalAs(UnmanagedType.BStr)] string isoLanguage);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743825)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string Alive();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743826)]
		void SetJobOptions([In][MarshalAs(UnmanagedType.BStr)] string jobOptions);

		[DispId(1610743827)]
		bool HasDocument { [MethodImpl(MethodImplOptions.InternalCall)] get; }

		[DispId(1610743828)]
		string DocumentPath { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(1610743829)]
		DateTime DocumentFileLastWriteTime { [MethodImpl(MethodImplOptions.InternalCall)] get; }

		[DispId(1610743830)]
		string DocumentSchemaVersion { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(1610743831)]
		uint DongleID { [MethodImpl(MethodImplOptions.InternalCall)] get; }

		[DispId(1610743832)]
		string Versions { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		/// <summary>
		/// The same DispId gap as on AutomatedPrintingClass appears here.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743836)]
		void DeathAndTaxes([In] int milliseconds);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743837)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string PrintToFile([In] int fromRecord, [In] int toRecord);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743838)]
		bool OpenDatabaseWithTable([In][MarshalAs(UnmanagedType.BStr)] string path, [In][MarshalAs(UnmanagedType.BStr)] string tablename);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743839)]
		bool SetPrintTechnology([In] int printtechnology);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743840)]
		bool PrintRecordRange([In] int recordFirst, [In] int recordLast);

		[DispId(1610743841)]
		int LastPageCount { [MethodImpl(MethodImplOptions.InternalCall)] get; }

		[DispId(1610743842)]
		int LastLayoutCount { [MethodImpl(MethodImplOptions.InternalCall)] get; }

		[DispId(1610743843)]
		int Copies { [MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall)] set; }

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743844)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetDongleLicence([In] int nActionID, [In][MarshalAs(UnmanagedType.BStr)] string challenge);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743845)]
		void SetJPEGQuality([In] int dpi, [In] int quality);
	}

	/// <summary>
	/// Init finds the event provider's connection point by this ID.
	/// </summary>
	[ComImport, TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable), Guid("F3EF13C5-08FF-41F1-B0E9-5E1BDEA70696")]
	public interface IAutomatedPrintingEvents
	{
		/// <summary>
		/// DispId 1 is the number a COM source uses to invoke Progress on a sink through IDispatch.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1)]
		void Progress([In] int percentage, out bool result);
	}

	/// <summary>
	/// ComVisible(false) keeps the delegate out of what COM sees. It is the handler type stored in
	/// each sink and combined in add_Progress.
	/// </summary>
	[ComVisible(false)]
	public delegate void IAutomatedPrintingEvents_ProgressEventHandler([In] int percentage, out bool result);
}
