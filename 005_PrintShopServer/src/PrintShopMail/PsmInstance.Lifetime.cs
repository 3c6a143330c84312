using System;
using System.Runtime.InteropServices;

namespace PrintShopServer.PrintShopMail
{
    public partial class PsmInstance
    {
        /// <summary>
        /// Creates the PrintShop Mail object this instance drives and joins its progress callback.
        /// </summary>
        public PsmInstance()
        {
            m_instanceID = Guid.NewGuid();
            m_configuration = new Configuration();
            m_automatedPrinting = new PrintShopMail60.AutomatedPrintingClass();
            m_automatedPrinting.Progress += new PrintShopMail60.IAutomatedPrintingEvents_ProgressEventHandler(m_automatedPrinting_Progress);
            Library.Log.PsmInstanceCreate(m_instanceID);
        }

        /// <summary>
        /// Stops the timers and releases the PrintShop Mail object.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed)
                return;
            m_disposed = true;

            killBusyTimer();
            killAwaitingMaidenAssignmentTimer();
            killTerminationTimer();
            // Stops the document TTL timer and closes the open document.
            m_documentTtlTimer_Elapsed(null, null);

            if (m_automatedPrinting != null)
            {
                try
                {
                    m_automatedPrinting.Progress -= new PrintShopMail60.IAutomatedPrintingEvents_ProgressEventHandler(m_automatedPrinting_Progress);
                    if (Marshal.IsComObject(m_automatedPrinting))
                        Marshal.ReleaseComObject(m_automatedPrinting);
                }
                catch { }
                m_automatedPrinting = null;
            }

            Library.Log.PsmInstanceDestroy(m_instanceID);
            GC.SuppressFinalize(this);
        }
    }
}
