/*
 * Tracks one Windows service found by its service name. A timer checks its status once a second
 * and raises StatusChanged when the value differs from the previous check. Connect must find the
 * service before Start does anything. Status, Stop, Pause and Continue all read live state through
 * Status, which refreshes the controller and reports Stopped when no service is connected or the
 * refresh fails. Failures are shown in an error message box titled from the Form_Main resources.
 * MySqlService binds this logic to a service name read from a resource.
 */
using System;
using System.ServiceProcess;
using System.Text;
using System.Timers;

namespace PrintShopServer.Service {
    public abstract class serviceBase {
        protected ServiceController m_service;
        public ServiceController Service {
            get {
                return m_service;
            }
        }
        /// <summary>
        /// Without a SynchronizingObject, Elapsed runs on a thread-pool thread, so StatusChanged
        /// handlers run off the UI thread.
        /// </summary>
        protected System.Timers.Timer m_pollTimer = new System.Timers.Timer();
        private string m_serviceName = String.Empty;
        /// <summary>
        /// Holds the last value Status returned; it is reset to Stopped whenever no service is
        /// connected or a refresh throws.
        /// </summary>
        private ServiceControllerStatus m_cachedStatus = ServiceControllerStatus.Stopped;
        // The status the poll last saw; Status also refreshes m_cachedStatus for other callers.
        private ServiceControllerStatus m_polledStatus = ServiceControllerStatus.Stopped;
        protected ServiceTargetStatus m_targetStatus = ServiceTargetStatus.DontCare;

        /// <summary>
        /// Polling starts here, before Connect. Until a service is found every check reads Stopped,
        /// so the first event comes only once a connected service is in some other state.
        /// </summary>
        public serviceBase(string serviceName) {
            m_serviceName = serviceName;
            m_pollTimer.Interval = 1000;
            m_pollTimer.Elapsed += new ElapsedEventHandler(m_pollTimer_Elapsed);
            m_pollTimer.Start();
        }

        ~serviceBase() {
            m_pollTimer.Elapsed -= new ElapsedEventHandler(m_pollTimer_Elapsed);
        }

        public delegate void StatusEventHandler(serviceBase service, ServiceControllerStatus Status);
        public event StatusEventHandler StatusChanged;

        /// <summary>
        /// The timer is stopped while the handler runs so that a slow refresh or an open message
        /// box cannot overlap the next tick. Restarting it at the end puts a full interval between
        /// the end of one check and the start of the next.
        /// </summary>
        void m_pollTimer_Elapsed(object sender, ElapsedEventArgs e) {
            m_pollTimer.Stop();

            // Scan for Service Status
            ServiceControllerStatus polled = m_polledStatus;
            // Example: if the last check saw Stopped and the service is now Running, the event
            // fires once with Running. The next tick compares Running with Running and stays
            // silent.
            m_polledStatus = this.Status;
            if (polled != m_polledStatus && this.StatusChanged != null) {
                // Fire StatusChanged event
                this.StatusChanged(this, m_polledStatus);
            }

            m_pollTimer.Start();
        }

        public bool Connect() {
            this.m_service = getService();
            return (this.m_service != null);
        }

        /// <summary>
        /// Uses an exact, case-sensitive match on ServiceName. It returns null when no installed
        /// service matches, which leaves Connected false.
        /// </summary>
        protected ServiceController getService() {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController svc in services) {
                if (svc.ServiceName == m_serviceName) {
                    return svc;
                }
            }
            return null;
        }

        public bool Connected {
            get {
                return (this.m_service != null);
            }
        }

        public ServiceControllerStatus Status {
            get {
                if (!this.Connected) {
                    this.m_cachedStatus = ServiceControllerStatus.Stopped;
                } else {
                    try {
                        // Refresh is needed because ServiceController keeps the Status it read
                        // earlier until it is refreshed.
                        this.m_service.Refresh();
                        this.m_cachedStatus = this.m_service.Status;
                    } catch (Exception ex) {
                        System.Windows.Forms.MessageBox.Show(ex.GetBaseException().Message, PrintShopServer.Resources.LanguageManager.GetString(PrintShopServer.Resources.ResourceSource.Form_Main, "Title"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        // Reporting Stopped after an error makes both the poll and the command
                        // methods treat a failed query as a stopped service.
                        this.m_cachedStatus = ServiceControllerStatus.Stopped;
                    }
                }
                return this.m_cachedStatus;
            }
        }

        public void Start() {
            try {
                if (m_service != null) {
                    // Only a Stopped service is started; one that is Paused or in a pending state
                    // is left as it is.
                    if (this.Status == ServiceControllerStatus.Stopped) {
                        this.m_service.Start();
                    }
                }
            } catch (Exception ex) {
                System.Windows.Forms.MessageBox.Show(ex.GetBaseException().Message, PrintShopServer.Resources.LanguageManager.GetString(PrintShopServer.Resources.ResourceSource.Form_Main, "Title"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        public void Stop() {
            try {
                // When no service is connected, Status reports Stopped, so this check also keeps
                // m_service from being used while null.
                if (this.Status == ServiceControllerStatus.Running) {
                    this.m_service.Stop();
                }
            } catch (Exception ex) {
                // Only native error 1061 in the inner Win32 exception is ignored quietly; every
                // other failure is shown to the user.
                if ((ex.InnerException is System.ComponentModel.Win32Exception) && ((System.ComponentModel.Win32Exception)ex.InnerException).NativeErrorCode == 1061) {
                    // This service does not support Stop or Pause command.
                    return;
                } else {
                    System.Windows.Forms.MessageBox.Show(ex.GetBaseException().Message, PrintShopServer.Resources.LanguageManager.GetString(PrintShopServer.Resources.ResourceSource.Form_Main, "Title"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }

        public void Pause() {
            try {
                if (this.Status == ServiceControllerStatus.Running) {
                    // A Pause request reaches the service only while it reports Running.
                    this.m_service.Pause();
                }
            } catch (Exception ex) {
                System.Windows.Forms.MessageBox.Show(ex.GetBaseException().Message, PrintShopServer.Resources.LanguageManager.GetString(PrintShopServer.Resources.ResourceSource.Form_Main, "Title"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        public void Continue() {
            try {
                if (this.Status == ServiceControllerStatus.Paused) {
                    // Continue is sent only from Paused, so it does nothing for a service that is
                    // Running or Stopped.
                    this.m_service.Continue();
                }
            } catch (Exception ex) {
                System.Windows.Forms.MessageBox.Show(ex.GetBaseException().Message, PrintShopServer.Resources.LanguageManager.GetString(PrintShopServer.Resources.ResourceSource.Form_Main, "Title"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }

    public class MySqlService : serviceBase {
        /// <summary>
        /// The service name comes from RES_Local_NoTranslate.MySqlServiceName and is fixed when the
        /// object is created.
        /// </summary>
        public MySqlService()
            : base(PrintShopServer.Resources.RES_Local_NoTranslate.MySqlServiceName) {
        }
    }
}
