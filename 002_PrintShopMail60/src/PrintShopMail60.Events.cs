using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrintShopMail60
{
	/// <summary>
	/// The coclass interface: what a caller declares and creates (through CoClass, it makes an
	/// AutomatedPrintingClass), with the engine's methods and its Progress event.
	/// </summary>
	[ComImport, Guid("5F08C83C-67AA-4B3A-85E2-518914A9F7B8"), CoClass(typeof(AutomatedPrintingClass))]
	public interface AutomatedPrinting : IAutomatedPrinting, IAutomatedPrintingEvents_Event
	{
	}

	/// <summary>
	/// The managed face of the engine's event interface; the event provider joins each handler to
	/// the COM connection point.
	/// </summary>
	[ComEventInterface(typeof(IAutomatedPrintingEvents), typeof(IAutomatedPrintingEvents_EventProvider)), ComVisible(false), TypeLibType(TypeLibTypeFlags.FHidden)]
	public interface IAutomatedPrintingEvents_Event
	{
		event IAutomatedPrintingEvents_ProgressEventHandler Progress;
	}

	internal sealed partial class IAutomatedPrintingEvents_EventProvider
	{
		event IAutomatedPrintingEvents_ProgressEventHandler IAutomatedPrintingEvents_Event.Progress
		{
			add { this.add_Progress(value); }
			remove { this.remove_Progress(value); }
		}

		/// <summary>
		/// Tears the sinks down: every sink still advised is unadvised and the connection point is
		/// released. Dispose calls it.
		/// </summary>
		private void Finalize()
		{
			Monitor.Enter(this);
			try
			{
				if (this.m_ConnectionPoint != null)
				{
					foreach (IAutomatedPrintingEvents_SinkHelper sink in this.m_aEventSinkHelpers)
					{
						this.m_ConnectionPoint.Unadvise(sink.m_dwCookie);
					}
					Marshal.ReleaseComObject(this.m_ConnectionPoint);
					this.m_ConnectionPoint = null;
					this.m_aEventSinkHelpers = null;
				}
			}
			catch
			{
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
	}
}
