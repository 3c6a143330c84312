using System;
using System.ServiceProcess;

using PrintShopServer.Monitoring;

namespace PrintShopServer
{
    /// <summary>
    /// The main application class for the PrintShop Server.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Event log used by the service.
        /// </summary>
        public static EventLogManager Log
        {
            get { return Program.m_log; }
        }

        private static ServiceBase[] ServicesToRun = null;

        private static EventLogManager m_log = new EventLogManager();

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Load all of the system services if they are not yet loaded.
            try
            {
                PSS pss = new PSS();
                // The service control manager will not offer pause or continue for this service.
                pss.CanPauseAndContinue = false;

                ServicesToRun = new ServiceBase[] { pss };
                // Blocks until the service has stopped.
                ServiceBase.Run(ServicesToRun);
            }
            catch (Exception exc)
            {
                // A failure while loading the service is written to the event log before it is
                // rethrown.
                Log.WriteException("The PrintShop Server service encountered an error.", exc);
                throw exc;
            }
        }
    }
}
