using System;
using System.ServiceProcess;
using System.IO;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

using PrintShopServer.PrintShopWeb;

namespace PrintShopServer
{
    /// <summary>
    /// System service class for PrintShop Server
    /// </summary>
    public class PSS : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        private Configuration m_configuration = new Configuration();
        private PswClients m_pswClients;

        public PSS()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The clients that are currently connecting.
        /// </summary>
        public PswClients PswClients
        {
            get { return this.m_pswClients; }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true to dispose of unmanaged resources</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = Resources.RES_Global_NoTranslate.ServiceName;
        }

        #endregion

        /// <summary>
        /// Start the primary service
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            Program.Log.ServiceStartup();

            // Attempt to start the service
            try
            {

                // remove any temporary files
                cleanup();

                // Temporary files are cleared before any client is created, so the clients start
                // against an empty temporary directory.
                this.m_pswClients = new PswClients();
                // Published to monitoring before Start is called, so it is set even when startup
                // fails.
                Monitoring.PssSystemData.PswClients = this.m_pswClients;

                // if the PrintShop Server did not start, throw an exception
                if (!this.m_pswClients.Start()) throw new Exception();

                // Publish the monitoring facade that RemotingClient reaches from other processes.
                registerMonitor();
            }
            catch (Exception exc)
            {
                // Every startup failure ends here, including a false return from Start. The exit
                // code is set before the rethrow so the failed start is reported with it.
                ExitCode = 1066;
                throw exc;
            }
        }

        /// <summary>
        /// Stop the primary service.
        /// </summary>
        protected override void OnStop()
        {
            // Failures are logged, not rethrown. A failure in one step skips the steps after it,
            // including the cleanup and the shutdown log entry.
            try
            {
                this.m_pswClients.Stop();
                GC.Collect();

                // Runs only after the clients have been stopped.
                cleanup();

                Program.Log.ServiceShutdown();
            }
            catch (Exception exc)
            {
                Program.Log.WriteException("The PrintShop Server service encountered an error while shutting down", exc);
            }
        }

        private static IpcServerChannel s_monitorChannel;

        /// <summary>
        /// Registers the IPC server channel and the Monitor type at ipc://localhost:9355/Monitor.rem,
        /// once a process.
        /// </summary>
        private static void registerMonitor()
        {
            if (s_monitorChannel != null) return;
            s_monitorChannel = new IpcServerChannel("localhost:9355");
            ChannelServices.RegisterChannel(s_monitorChannel, false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(Monitoring.Remoting.Monitor), "Monitor.rem", WellKnownObjectMode.Singleton);
            Program.Log.Write("Monitoring is published at ipc://localhost:9355/Monitor.rem.", EventLogEntryType.Information, Monitoring.EventId.PSS_Ipc_Monitor);
        }

        /// <summary>
        /// Utility to cleanup temporary files on startup and shutdown.
        /// </summary>
        private void cleanup()
        {
            // Deletes the whole temporary directory, not only its contents. A missing directory is
            // left as is, so running this on both start and stop is harmless.
            DirectoryInfo di = new DirectoryInfo(m_configuration.GetTemporaryFiles());

            if (di.Exists)
            {
                di.Delete(true);
            }
        }
    }
}
