using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using PrintShopMail60;
using System.Resources;
using System.Runtime.InteropServices;
using PrintShopServer.Exceptions;
using PrintShopServer.Xml;
using PrintShopServer.PrintShopWeb;
using PrintShopServer.Monitoring;

namespace PrintShopServer.PrintShopMail
{
    /// <summary>
    /// Represents a running or ready-to-run instance of PrintShopMail60.AutomatedPrinting.
    /// The object cannot be destoryed for the duration of its lifetime.
    /// </summary>
    public partial class PsmInstance:IDisposable
    {
        /// <summary>
        /// These values are used to divide the progress bar into chunks,
        /// so its maximum is more reasonable considering how long the
        /// chunks take to complete.
        /// </summary>
        #region PROGRESS_CONSTANTS
        private const int CONST_PROGRESS_START = 1;
        /// <summary>
        /// Preparation takes a fixed share of the progress bar: 1 at start, plus 1 once the
        /// template is open, plus 3 once the database step is done. Rendering itself therefore
        /// reports from 5 to 100.
        /// </summary>
        private const int CONST_PROGRESS_OPENED_TEMPLATE = 1;
        private const int CONST_PROGRESS_OPENED_DATABASE = 3;
        /// <summary>
        /// The render types whose progress callbacks are passed on.
        /// </summary>
        private const RenderType CONST_PROGRESS_RENDERTYPES = RenderType.PDF | RenderType.Preflight | RenderType.Print;
        #endregion

        #region PRIVATE_MEMBER_FIELDS

        /// <summary>
        /// PrintShop Mail 6.0 COM API
        /// </summary>
        protected PrintShopMail60.AutomatedPrinting m_automatedPrinting;

        /// <summary>
        /// Unique ID for this object in the pool.
        /// </summary>
        protected Guid m_instanceID;

        /// <summary>
        /// The PSS settings, changes do not propagate.
        /// </summary>
        protected Configuration m_configuration;
        #endregion

        #region PUBLIC_EVENTS

        /// <summary>
        /// Handler for events that concern the state of an instance.
        /// </summary>
        public delegate void PsmInstanceEventHandler(PsmInstance instance);

        /// <summary>
        /// Called after the instance has called Stop() or been time-outed by the ReleaseTimeout.
        /// </summary>
        public event PsmInstanceEventHandler Released;

        /// <summary>
        /// Called after the instance thread has been terminated while busy.
        /// </summary>
        public event PsmInstanceEventHandler HangingThread;

        /// <summary>
        /// Called after the instance has called ReadyForTermination().
        /// </summary>
        public event PsmInstanceEventHandler ReadyForTermination;

        /// <summary>
        /// Callback function for progress of rendering, xml is empty for now while callback not implemented in PSM
        /// </summary>
        public delegate void ProgressEventHandler(int percentage, string xml, out bool Cancel);

        /// <summary>
        /// Called with an update of the progress of the current work.
        /// Needs PSM 6.6 (build 1227) to work.
        /// </summary>
        public event ProgressEventHandler Progress;



        #endregion

        private bool m_disposed;

        /// <summary>
        /// Indicates whether the PsmInstance is assigned for a specific Job type,
        /// and if it should be attempted used for that Job type only.
        /// </summary>
        protected bool m_assigned;

        /// <summary>
        /// A timer that is associated with the busy timeout.
        /// </summary>
        private System.Timers.Timer m_busyTimeoutTimer;

        /// <summary>
        /// A timer that is associated wit the m_documentTtl TTL.
        /// </summary>
        private System.Timers.Timer m_documentTtlTimer;

        /// <summary>
        /// Indicates whether the PsmInstance is busy performing work.
        /// Waiting for its termination if Terminating is set agait.
        /// </summary>
        protected bool m_busy;

        /// <summary>
        /// Indicates whether the PsmInstance is waiting for maiden assignment or termination
        /// if m_maidenAssignmentTimer is alerady set.
        /// </summary>
        private bool m_awaitingMaidenAssignment;

        /// <summary>
        /// Indicates the TTL for beiing assinged, used when the service fails
        /// to release a created instance due to a broken communication channel.
        /// </summary>
        protected System.Timers.Timer m_awaitingMaidenAssignmentTimer;

        /// <summary>
        /// Indicates whether the PsmInstance is scheduled for termination
        /// if m_releaseTimeoutTimer elapses.
        /// </summary>
        protected bool m_terminating;

        /// <summary>
        /// Indicates that the thread should terminate soon.
        /// If this happens the Process should be terminated.
        /// </summary>
        protected System.Timers.Timer m_terminationTimer;

        /// <summary>
        /// Set by Cancel() or by a Progress subscriber through its out parameter. render() clears
        /// it at the start of each job, so a Cancel() issued between jobs is discarded.
        /// </summary>
        private bool m_cancelling;
        private PsmRenderAction psmRenderAction;


        /// <summary>
        /// Called when the PsmRenderAction has completed. Uses the PsmRenderAction members to hold input and output data.
        /// </summary>
        public delegate void RenderedEventHandler(PsmInstance sender, PsmRenderAction renderAction);

        /// <summary>
        /// Setting OwnerID moves the current value into m_ownerbefore, so one previous owner is
        /// remembered.
        /// </summary>
        private Guid m_owner;
        private Guid m_ownerbefore;

        /// <summary>
        /// CurrentProgress percentage of the progress of the current work.
        /// </summary>
        private int m_progress;

        /// <summary>
        /// Is a baseline number of progress to add to the m_progress to aid a progress meter.
        /// </summary>
        private int m_progress_baseline;

        /// <summary>
        /// Written by the probe thread started in IsAliveAndKicking and read by the polling getter.
        /// </summary>
        private bool isAliveAndKicking;
        private bool testAliveAndKickingDone;

        #region EVENTS
        /// <summary>
        /// Destructs this instance.
        /// </summary>
        ~PsmInstance()
        {
        }

        /// <summary>
        /// Releases instance.
        /// </summary>
        public void Release()
        {
            // A busy instance throws rather than being released. One already terminating is left
            // to its termination path and raises no Released event.
            if (Busy)
                throw new Exception("Can't release a PrintShopMail instance while it's busy.");
            if (m_terminating)
                return;

            if (Released != null)
                Released(this);
        }

        /// <summary>
        /// Kills the PsmInstance regardless of it's Busy setting ect.
        /// </summary>
        public void Kill()
        {
            // Dismiss the flags that may block the kill
            m_busy = false;
            // Flags are cleared first so that no busy, assignment or termination check keeps the
            // instance alive after the event below.
            m_assigned = false;
            m_awaitingMaidenAssignment = false;
            m_terminating = true;
            // With the COM reference dropped, DocumentPath returns an empty string and
            // CloseDocument returns an error. A pending document TTL timer then finds nothing to
            // close.
            m_automatedPrinting = null;

            // Terminate possibly running timers
            killBusyTimer();
            killAwaitingMaidenAssignmentTimer();
            killTerminationTimer();

            // Invoke the PsmClosed Event, informing the pool manager to clean up
            if (ReadyForTermination != null)
                ReadyForTermination(this);
        }

        /// <summary>
        /// Assigns a PsmInstance to the pool for an external source.
        /// </summary>
        public bool Assigned
        {
            get { return m_assigned; }
            set
            {
                // Assignment cannot change while work is running. Assigning clears the
                // maiden-assignment and termination flags without stopping their timers; those
                // timer handlers check the flags and then do nothing. Unassigning leaves both
                // flags as they are.
                if (Busy)
                    throw new PrintShopServer.Exceptions.BusyException();
                if (value)
                {
                    m_awaitingMaidenAssignment = false;
                    m_terminating = false;
                }
                m_assigned = value;

            }
        }
        #endregion

        #region TIMEOUTS AND ASYNC HANDLING
        /// <summary>
        /// Indicates whether the instance is unavailable for new work.
        /// </summary>
        public bool Busy
        {
            get { return m_busy; }
        }

        /// <summary>
        /// Set to true to acknowledge an asyncronous operation in progress.
        /// When set to False, an asyncronous callback function might follow.
        /// </summary>
        private bool busy
        {
            set
            {
                // Return if busy type is unchanged.
                if (m_busy == value)
                {
                    return;
                }
                m_busy = value;

                // Stop or start the m_documentTTL timeout
                if (value)
                {
                    // Document document open TTL is killed if busy.
                    if (m_documentTtlTimer != null)
                    {
                        // Once work starts, the open document must not be closed under it, so its
                        // TTL timer is discarded.
                        m_documentTtlTimer.Stop();
                        m_documentTtlTimer.Elapsed -= new ElapsedEventHandler(m_documentTtlTimer_Elapsed);
                        m_documentTtlTimer.Dispose();
                        m_documentTtlTimer = null;
                    }

                    // Busy TTL is activated if not done already:
                    createBusyTimer();
                }
                else
                {
                    // Busy TTL is killed:
                    killBusyTimer();

                    // Document TTL is killed if it's value is set to 0.
                    if (m_configuration.GetDocumentTTL() == 0)
                    {
                        // A document TTL of 0 closes the document as soon as work ends. The
                        // handler is called directly, hence the null sender and arguments.
                        m_documentTtlTimer_Elapsed(null, null);
                    }

                    // Document TTL is activated if value is larger than 0.
                    else if (m_configuration.GetDocumentTTL() > 0)
                    {
                        // Document TTL is activated if not done already:
                        m_documentTtlTimer = new System.Timers.Timer();
                        // The TTL is configured in seconds, e.g. 30 gives 30000 ms, and AutoReset
                        // false makes it fire once. A negative TTL starts no timer and leaves the
                        // document open.
                        m_documentTtlTimer.Interval = m_configuration.GetDocumentTTL() * 1000;
                        m_documentTtlTimer.AutoReset = false;
                        m_documentTtlTimer.Elapsed += new ElapsedEventHandler(m_documentTtlTimer_Elapsed);
                        m_documentTtlTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread or synchronously from the busy setter. The timer is discarded
        /// before closing so it cannot fire again. The null and HasDocument checks cover a killed
        /// instance or one with nothing open; the CloseDocument result is ignored.
        /// </summary>
        private void m_documentTtlTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Close currently open document when TTL has.
            if (m_documentTtlTimer != null)
            {
                m_documentTtlTimer.Stop();
                m_documentTtlTimer.Elapsed -= new ElapsedEventHandler(m_documentTtlTimer_Elapsed);
                m_documentTtlTimer.Dispose();
                m_documentTtlTimer = null;
            }
            if (
                m_automatedPrinting != null &&
                m_automatedPrinting.HasDocument)
                CloseDocument();
        }

        /// <summary>
        /// Runs when the busy timeout passes without being restarted by a progress callback.
        /// Clearing busy first also stops this timer and applies the document TTL rule. The
        /// instance is then marked terminating, so Release() no longer raises Released.
        /// </summary>
        private void busyTimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Busy Timeout Exceeded: Kill the thread and terminate the auto printing object.
            busy = false;
            m_terminating = true;

            Library.Log.PsmInstanceWrite(m_instanceID
                , string.Format("Hanging PrintShop Mail thread terminated after {0} inactive seconds."
                    , m_configuration.GetThreadTimeoutSeconds())
                , EventLogEntryType.Error
                , EventId.PSS_Exception);

            if (HangingThread != null)
                HangingThread(this);
        }
        #endregion

        #region RELEASE AND TERMINATE TIMEOUTS

        /// <summary>
        /// Indicates that the instance has recently been Released, and if it is
        /// not kept alive by using this object the GC will terminate this object.
        /// </summary>
        public bool AwaitingMaidenAssignment
        {
            get { return m_awaitingMaidenAssignment; }
        }

        /// <summary>
        /// Call this function to flag this instance (presumed out on maiden assignment)
        /// as waiting for it. If it is not used before the TTLExceededFunction is called
        /// and then it terminate this instance.
        /// </summary>
        internal void WaitForMaidenAssignment()
        {
            // Marked terminating right away, so Release() raises nothing while it waits. The TTL
            // is in seconds, e.g. 60 gives 60000 ms, and the timer fires once.
            m_terminating = true;
            // Force the instance to terminate if not reused
            m_awaitingMaidenAssignmentTimer = new System.Timers.Timer(m_configuration.GetAwaitingMaidenAssignmentTTL()*1000) ;
            m_awaitingMaidenAssignmentTimer.Elapsed += new ElapsedEventHandler(m_awaitingMaidenAssignmentTimer_Elapsed);
            m_awaitingMaidenAssignmentTimer.AutoReset = false;
            m_awaitingMaidenAssignmentTimer.Start();
        }

        /// <summary>
        /// Is called when the m_maidenAssignmentTtlTimer has elapsed
        /// </summary>
        protected void m_awaitingMaidenAssignmentTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is discarded first so it fires at most once. Released is raised only if
            // the instance is still flagged as awaiting; assigning or reviving it clears that
            // flag.
            killAwaitingMaidenAssignmentTimer();
            
            if (!m_awaitingMaidenAssignment)
                return;

            if (Released != null)
                Released(this);
        }

        /// <summary>
        /// Kills the numaidenAssignmentTimer.
        /// </summary>
        protected void killAwaitingMaidenAssignmentTimer()
        {
            if (m_awaitingMaidenAssignmentTimer!=null)
            {
                m_awaitingMaidenAssignmentTimer.Stop();
                m_awaitingMaidenAssignmentTimer.Elapsed -= new ElapsedEventHandler(m_awaitingMaidenAssignmentTimer_Elapsed);
                m_awaitingMaidenAssignmentTimer = null;
            }
        }

        /// <summary>
        /// Indicates that the thread is about to be terminated monen.
        /// If this happens the Process should be terminated too.
        /// </summary>
        public bool Terminating
        {
            get { return m_terminating; }
        }

        /// <summary>
        /// Revives this instance from the termination and counts it as NOT being awaiting release.
        /// </summary>
        public void Revive()
        {
            // Clearing m_terminating also makes a termination timer that still fires drop itself
            // without raising ReadyForTermination.
            m_awaitingMaidenAssignment = false;
            m_terminating = false;
            if (m_terminationTimer != null)
                killTerminationTimer();
        }

        /// <summary>
        /// Schedules this instance for termination.
        /// </summary>
        public void ScheduleForTermination()
        {
            // Clearing busy first stops the busy timeout and applies the document TTL. Any earlier
            // termination timer is killed before a new one is made, so only one countdown is
            // pending and rescheduling restarts it. A thread TTL of 120 gives 120000 ms.
            busy = false;
            m_assigned = false;
            m_awaitingMaidenAssignment = false;
            killTerminationTimer();
            m_terminating = true;
            m_terminationTimer = new System.Timers.Timer(m_configuration.GetThreadTTL() * 1000);
            m_terminationTimer.Elapsed += new ElapsedEventHandler(m_terminationTimer_Elapsed);
            m_terminationTimer.AutoReset = false;
            m_terminationTimer.Start();
        }

        /// <summary>
        /// Is called after scheduling for termination event.
        /// </summary>
        protected void m_terminationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Revive() or assignment can clear m_terminating before the timer fires; the timer is
            // then dropped and the instance lives on.
            if (! m_terminating)
            {
                killTerminationTimer();
                return;
            }

            if (ReadyForTermination != null)
                ReadyForTermination(this);
        }

        /// <summary>
        /// Kills the termination Timer.
        /// </summary>
        protected void killTerminationTimer()
        {
            if (m_terminationTimer!=null)
            {
                m_terminationTimer.Stop();
                m_terminationTimer.Elapsed -= new ElapsedEventHandler(m_terminationTimer_Elapsed);
                m_terminationTimer = null;
            }
        }
        #endregion

        #region THREAD TIMEOUTS
        protected void createBusyTimer()
        {
            // Killing first makes each call restart the full timeout instead of adding a second
            // timer. The progress callback relies on this to extend the timeout; 300 seconds gives
            // 300000 ms.
            killBusyTimer();
            m_busyTimeoutTimer = new System.Timers.Timer(m_configuration.GetThreadTimeoutSeconds() * 1000);
            m_busyTimeoutTimer.Elapsed += new ElapsedEventHandler(busyTimeoutTimer_Elapsed);
            m_busyTimeoutTimer.AutoReset = false;
            m_busyTimeoutTimer.Start();
        }

        protected void killBusyTimer()
        {
            if (m_busyTimeoutTimer != null)
            {
                m_busyTimeoutTimer.Stop();
                m_busyTimeoutTimer.Elapsed -= new ElapsedEventHandler(busyTimeoutTimer_Elapsed);
                m_busyTimeoutTimer.Dispose();
                m_busyTimeoutTimer = null;
            }
        }
        #endregion

        #region CONTROL AND PROPERTIES

        /// <summary>
        /// Call this method to Cancel a PrintShop Mail operation currently being performed.
        /// </summary>
        public void Cancel()
        {
            // Only sets a flag. It takes effect at the next progress callback, where PSM is told
            // to cancel, and at the checks after a PDF, preflight or print step. No such check
            // follows a JPEG preview.
            m_cancelling = true;
        }

        /// <summary>
        /// Gets the path to the currently loaded document.
        /// </summary>
        public string DocumentPath
        {
            get 
            {
                // Without a COM object the path is empty rather than an error.
                if (m_automatedPrinting == null)
                {
                    return string.Empty;
                }
                return m_automatedPrinting.DocumentPath;
            }
        }

        /// <summary>
        /// Gets the DateTime of the PSM Doc file last written operation
        /// Accessed only once by the HostedCalle when the resetMode is set to schema
        /// </summary>
        public DateTime DocumentFileLastWriteTime
        {
            get {
                return m_automatedPrinting.DocumentFileLastWriteTime;
            }
        }

        /// <summary>
        /// Gets the PrintShop Mail document schema version
        /// Accessed only once by the HostedCalle when the doc is assigned
        /// </summary>
        public string DocumentSchemaVersion
        {
            get
            {
                // Without a COM object an empty version is returned.
                if (m_automatedPrinting == null)
                    return "";

                    return m_automatedPrinting.DocumentSchemaVersion;
            }
        }

        /// <summary>
        /// Gets the PrintShop Mail Dongle serial number
        /// Accessed only once by the GetDongelNumber when the doc is assigned
        /// </summary>
        public uint DongleID
        {
            get
            {
                // Without a COM object 0 is returned as the dongle number.
                if (m_automatedPrinting == null)
                    return 0;

                return m_automatedPrinting.DongleID;
            }
        }

        /// <summary>
        /// Closes the currently loaded document.
        /// Terminates the databas too if it's open.
        /// </summary>
        public Exception CloseDocument()
        {
            // Errors are returned, not thrown. Null means nothing was open or the document closed.
            if (m_automatedPrinting == null)
                return new Exception("The PrintShop Mail instance was <null> and could not be used");

            // Clean up last session
            if (m_automatedPrinting != null
                && m_automatedPrinting.HasDocument
                && !m_automatedPrinting.CloseDocument()
                )
                return new Exception(string.Format("Could not close the currently loaded document in PrintShop Mail:\r\n\"{0}\"", m_automatedPrinting.DocumentPath));
            return null;
        }


        protected Exception openDocument(string path, string printer)
        {
            Exception e = null;

            if (m_automatedPrinting == null)
                return new Exception("The PrintShop Mail instance was <null> and could not be used");

            // The open document is kept when it is the same file. Paths compare case-insensitively
            // with backslashes turned into slashes, so C:\Jobs\A.psm matches c:/jobs/a.psm. Any
            // other path closes the current document first.
            if (m_automatedPrinting.HasDocument
                && path.ToLower().Replace("\\", "/") != m_automatedPrinting.DocumentPath.ToLower().Replace("\\", "/")
                )
            {
                e = CloseDocument();
                if (e != null)
                    return e;
            }
            // Opens only when nothing is open, which after the block above means no document or a
            // closed different one.
            if (!m_automatedPrinting.HasDocument
                && !m_automatedPrinting.OpenDocument(path)
                )
                return new Exception(string.Format("PrintShop Mail could not open the file:\r\n\"{0}\"", path));

            // The printer is set on every call, even when the document was kept open. Null or
            // empty calls ResetPrinter instead of SelectPrinter.
            if (printer == null || printer.Length == 0)
                m_automatedPrinting.ResetPrinter();
            else
                m_automatedPrinting.SelectPrinter(printer);

            return null;
        }

        /// <summary>
        /// Selects the database to use and open it.
        /// </summary>
        protected Exception openDatabase(string path)
        {
            if (m_automatedPrinting == null)
                return new Exception("The PrintShop Mail instance was <null> and could not be used");

            // A false return from OpenDatabase becomes an exception naming the path.
            if (!m_automatedPrinting.OpenDatabase(path))
                return new Exception(string.Format("PrintShop Mail could not open the database file:\r\n\"{0}\"", path));
            return null;
        }

        public PsmRenderAction PsmRenderAction { get { return psmRenderAction; } set { psmRenderAction = value; } }

        public event RenderedEventHandler Rendered;

        /// <summary>
        /// Call Render() in a thread context other than PrintShopService or PrintShopHost (may freeze com?)
        /// </summary>
        public void Render()
        {
            // Errors never escape. Any exception, including one from render(), is stored in
            // ResultException, and Rendered is raised on success and failure alike. render() works
            // on a new PsmRenderAction built from the current one, while results go to the object
            // held by the property.
            if (psmRenderAction == null)
                throw new ArgumentNullException("PsmInstance.PsmRenderAction may not be <null> when PsmInstance.Render() is called.");

            try
            {
                PsmRenderAction.ResultException = render(new PsmRenderAction(PsmRenderAction), out PsmRenderAction.ResultData);
            }
            catch (Exception e)
            {
                PsmRenderAction.ResultException = e;
            }
            if (Rendered != null)
                Rendered(this, PsmRenderAction);
        }


        private Exception render(PsmRenderAction threadPsmRenderAction, out object result)
        {
            // Cleared per job so a cancel from an earlier job does not end this one.
            m_cancelling = false;

            Exception e = null;
            bool closeDatabase = false;

            String templatePath = null;
            String databasePath = null;
            result = null;
            
            // Reports the start baseline of 1 before the busy check. A caller rejected as busy may
            // therefore still receive a first progress update.
            update_Progress_Started();
            try
            {
                if (Busy)
                    throw new PrintShopServer.Exceptions.BusyException("Can't perform Create the Preview when the instance is already busy.");
                // The busy flag keeps two jobs apart. Setting it also starts the busy timeout and
                // discards the document TTL timer.
                busy = true;

                String jobOptionsPath = string.Empty;

                string jobOptionsURL;
                // Custom job options apply only to PDF output. An empty joboptions_uri leaves the
                // path empty, and SetJobOptions receives it as is.
                if (threadPsmRenderAction.RenderType == RenderType.PDF)
                {
                    // For PDF, there may be a custom JobOptions file, that the user has selected or decided to upload.
                    jobOptionsURL = threadPsmRenderAction.GetAttribute("joboptions_uri");

                    if (string.Empty != jobOptionsURL)
                    {
                        // local or remote userJobOptions file provided.
                        jobOptionsPath = PswTools.DownloadAndSaveFileFromUrl(jobOptionsURL);

                        if (jobOptionsPath == null)
                            throw new FileNotFoundException(string.Format("Could not download or find joboptions file at \"{0}\".", jobOptionsURL));
                        else
                            // PrintShop Mail 6.0 doesn't accept / as directory seprator for JobOptions
                            jobOptionsPath = jobOptionsPath.Replace("/", "\\");
                    }
                }

                // Download template and database
                templatePath = PswTools.DownloadAndSaveFileFromUrl(threadPsmRenderAction.TemplateURL);
                // Restructure the path:
                if (templatePath == null)
                    throw new FileNotFoundException(string.Format("Could not download or find template at \"{0}\".", threadPsmRenderAction.TemplateURL));
                else
                    // PrintShop Mail 6.0 doesn't accept / as directory seprator
                    templatePath = templatePath.Replace("/", "\\");

                // A null download result is an error, so the empty-path check further down only
                // skips the database when an empty path comes back.
                databasePath = PswTools.DownloadAndSaveFileFromUrl(threadPsmRenderAction.DatabaseURL);
                if (databasePath == null)
                    throw new FileNotFoundException(string.Format("Could not download or find database at \"{0}\".", threadPsmRenderAction.DatabaseURL));
                else
                    // PrintShop Mail 6.0 doesn't accept / as directory seprator
                    databasePath = databasePath.Replace("/", "\\");

                // Try to find template file.
                FileInfo templateFileInfo = new FileInfo(templatePath);
                // Checked after download so a missing local file is reported with its final path
                // rather than the URL.
                if (!templateFileInfo.Exists)
                    throw new FileNotFoundException(string.Format("Could not find the Template file at \"{0}\".", templatePath));

                // Make sure the template is open or reopen in that case.
                // -------------------------------------------------------------------------------
                Exception exception = openDocument(templatePath, threadPsmRenderAction.PrinterOverride);
                if (exception != null)
                    throw exception;

                update_Progress_OpenedTemplate();
                // -------------------------------------------------------------------------------


                // Open Database
                // -------------------------------------------------------------------------------
                if ( databasePath != null  &&   databasePath != string.Empty)
                {

                    // Find the database file.
                    FileInfo databaseFileInfo = new FileInfo(databasePath);
                    if (!databaseFileInfo.Exists)
                        throw new FileNotFoundException(string.Format("Could not find the Database file at \"{0}\".", databasePath));

                    // In simulation mode the database is worked on as a unique copy.
                    if (PssSystemData.SimulationMode != default(SimulationMode))
                    {
                        // The copy gets a new GUID name in braces, the B format, with the original
                        // extension in the same folder. The loop retries until the name is unused,
                        // so the source database is not the one opened. The copy is not removed
                        // here.
                        string uniqueDatabasePath;
                        do
                        {
                            uniqueDatabasePath = databaseFileInfo.DirectoryName + "\\" + Guid.NewGuid().ToString("B") + databaseFileInfo.Extension;
                        } while (new FileInfo(uniqueDatabasePath).Exists);

                        FileInfo databaseCopyFileInfo = databaseFileInfo.CopyTo(uniqueDatabasePath);
                        // Refresh reloads the file state before the existence check.
                        databaseCopyFileInfo.Refresh();

                        if (!databaseCopyFileInfo.Exists)
                            throw new FileNotFoundException(string.Format("Could not find the Database simulation-mode copy at \"{0}\".", uniqueDatabasePath));

                        databasePath = uniqueDatabasePath;
                    }

                    exception = openDatabase(databasePath);
                    if (exception != null)
                        throw exception;

                    // We are opening a new database, so let's make sure we close it in case of any error condition
                    closeDatabase = true;
                }

                // Raises the baseline to 5 even when no database was opened, so rendering progress
                // always starts from 5.
                update_Progress_OpenedDatabase();
                // -------------------------------------------------------------------------------
                // Done opening all files needed for the render

                bool isCancelled = false;

                // Perform the actual render
                switch (threadPsmRenderAction.RenderType)
                {
                    case RenderType.JPEG:
                        // The preview covers only IndexFrom. A null result fails at the check
                        // after the switch.
                        result  = (byte[])m_automatedPrinting.CreateJPEGPreviewOfLayout(threadPsmRenderAction.IndexFrom);
                        break;

                    case RenderType.PDF:
                        
                        String pdfRenderedFilepath = null;
                        String previewPDF_temp = threadPsmRenderAction.GetAttribute("preview");
                        // preview defaults to true and crop_to_layout to false when the attribute
                        // is empty. XmlConvert.ToBoolean accepts only true, false, 1 or 0, and
                        // otherwise throws a FormatException that ends the job with that error.
                        bool previewPDF = previewPDF_temp == string.Empty ? true : XmlConvert.ToBoolean(previewPDF_temp);
                        
                        String cropLayout_temp = threadPsmRenderAction.GetAttribute("crop_to_layout");
                        bool cropLayoutPDF = cropLayout_temp == string.Empty ? false : XmlConvert.ToBoolean(cropLayout_temp);

                        // Set just for this call; the finally below passes an empty path again so
                        // the options are not left set for later jobs.
                        m_automatedPrinting.SetJobOptions(jobOptionsPath);
                        try
                        {
                            pdfRenderedFilepath = m_automatedPrinting.CreatePDF(threadPsmRenderAction.IndexFrom, threadPsmRenderAction.IndexTo, previewPDF, cropLayoutPDF, threadPsmRenderAction.DestinationPath);
                        }
                        catch 
                        {
                            // This is a contingency measure for PSM 6.4 that crashes with exception when there is no preview PDF available.
                            // Now we need to give the True Proofing (jpeg) a chance to generate the error scenario and report back to us.
                            pdfRenderedFilepath = String.Empty;
                        }
                        finally
                        {
                            m_automatedPrinting.SetJobOptions(String.Empty);
                        }

                        // A cancel seen during CreatePDF ends the job here, after the job options
                        // have been reset.
                        if (m_cancelling)
                            throw new Exception("The Process was cancelled, probably because the PrintShop Server Service was stopped while executing work.");

                        if (pdfRenderedFilepath != null && pdfRenderedFilepath.Trim() != "")
                        {
                            // With no destination the PDF travels back in memory as a byte array,
                            // and the file PSM wrote is deleted. With a destination only the page
                            // and layout counts are returned.
                            if (String.Empty == threadPsmRenderAction.DestinationPath)
                            {
                                // Put in memory for transport:
                                FileInfo previewFileInfo = new FileInfo(pdfRenderedFilepath);
                                FileStream fs = previewFileInfo.OpenRead();
                                result = new byte[fs.Length];
                                fs.Read((byte[])result, 0, ((byte[])result).Length);
                                fs.Close();
                                previewFileInfo.Delete();
                            }
                            else
                            {
                                result = new RenderResult(m_automatedPrinting.LastPageCount, m_automatedPrinting.LastLayoutCount);
                            }
                        }
                        else
                        {
                            // An empty path, including after the swallowed CreatePDF exception
                            // above, gives a no_output Result rather than an error.
                            result = new Result(Result.printshop_status.no_output);
                        }

                        update_Progress(100, out isCancelled);
                        break;

                    case RenderType.Preflight:
                        string preflightXML = m_automatedPrinting.Verify();

                        if (m_cancelling)
                            throw new Exception("The Process was cancelled, probably because the PrintShop Server Service was stopped while executing work.");

                        update_Progress(100, out isCancelled);

                        XmlDocument preflightDocument = new XmlDocument();
                        // No resolver, so DTDs and external entities in the returned XML are not
                        // fetched.
                        preflightDocument.XmlResolver = null;
                        preflightDocument.LoadXml(preflightXML);
                        // Expected shape is root, then PSS_to_PSW, then Preflight_Warnings.
                        // IsEmpty is true only for a self-closing element, so a warnings element
                        // written with an end tag passes.
                        XmlElement preflightWarnings = preflightDocument.DocumentElement["PSS_to_PSW"]["Preflight_Warnings"];
                        if (preflightWarnings == null || preflightWarnings.IsEmpty)
                            throw new Exception("PSM Returned unexpected XML upon return from preflight request.");

                        XmlElement preflightElement = preflightDocument.CreateElement("Preflight");
                        // AppendChild moves the warnings element out of its parent into the new
                        // Preflight element. That element itself is not attached to the document.
                        preflightElement.AppendChild(preflightWarnings);
                        result = new PreflightRenderResult(preflightElement, m_automatedPrinting.LastPageCount, m_automatedPrinting.LastLayoutCount);
                        break;

                    case RenderType.Print:
                        m_automatedPrinting.Copies = threadPsmRenderAction.NumCopies;
                        
                        // PrintToFile does not exist for PrintshopMail 6.0 build 20
                        // There were crashes with build 20, so this method was changed to print an pdf and store the result at
                        // the location the job requests.
                        bool printSuccess = false;
                        // A null or empty destination sends the job to the selected printer.
                        // Success comes from the PrintRecordRange return value and is checked
                        // after the cancel test.
                        if (threadPsmRenderAction.DestinationPath == null || threadPsmRenderAction.DestinationPath == String.Empty)
                        {
                            // No destination to store output, send it to selected printer:
                            printSuccess = m_automatedPrinting.PrintRecordRange(threadPsmRenderAction.IndexFrom, threadPsmRenderAction.IndexTo);
                            result = new RenderResult(m_automatedPrinting.LastPageCount, m_automatedPrinting.LastLayoutCount);  
                        }
                        // We are not printing, but storing to file and need psm 6.4 to work, but should work for 6.0 as well.
                        else
                        {
                            string printedFilepath = m_automatedPrinting.PrintToFile(threadPsmRenderAction.IndexFrom, threadPsmRenderAction.IndexTo);

                            // Store output, send a pdf to selected printer:
                            if (printedFilepath == null || printedFilepath == String.Empty)
                                throw new Exception("PrintToFile failed, PSM returned no filename.");

                            // move the rendered file to the destination, keep the extension provided by Print to file
                            // netough for convenient referal, but it is useless to keep extension as there is no way to tell what format is in the file.
                            // The db mime typing will help us out though.
                            string destinationFilepath = "";
                            try
                            {
                                string destinationDirectory = System.IO.Path.GetDirectoryName(threadPsmRenderAction.DestinationPath);
                                string destinationFilename = System.IO.Path.GetFileNameWithoutExtension(threadPsmRenderAction.DestinationPath);
                                // The file keeps the destination folder and name but takes the
                                // printed file's extension. For example, D:\out\job.pdf and a
                                // printed x.prn give D:\out\job.prn.
                                destinationFilepath = destinationDirectory + "\\" + destinationFilename + System.IO.Path.GetExtension(printedFilepath);
                                try
                                {
                                    // An existing destination file is removed first because
                                    // File.Move fails when the target exists. Delete errors are
                                    // ignored, so a real problem surfaces in the move.
                                    System.IO.File.Delete(destinationFilepath);
                                }catch{}
                                System.IO.File.Move(printedFilepath, destinationFilepath);
                                printSuccess = true;
                                result = new RenderResult(destinationFilepath, m_automatedPrinting.LastPageCount, m_automatedPrinting.LastLayoutCount);
                            }
                            catch
                            {
                                // On any failure both the printed file and a partial destination
                                // are removed, ignoring errors, before one exception names both
                                // paths.
                                try{System.IO.File.Delete(printedFilepath);}catch{}
                                try{System.IO.File.Delete(destinationFilepath);}catch{}

                                throw new Exception(String.Format("Print to file result '{0}' could not be moved to the destination '{1}'.", printedFilepath, destinationFilepath));
                            }
                        }

                        if (m_cancelling)
                        {
                            // Output produced before a cancel is discarded. After a print to file,
                            // the moved file stays at the destination.
                            result = null;
                            throw new Exception("The Process was cancelled, probably because the PrintShop Server Service was stopped while executing work.");
                        }

                        if (!printSuccess)
                        {
                            result = null;
                            throw new Exception(String.Format("Printing failed. \r\nTemplate: {0}\r\nDatabase: {1}", templatePath, databasePath));
                        }

                        update_Progress(100, out isCancelled);
                        break;
                }

                // Catches render types without a case in the switch, as well as a null JPEG
                // preview.
                if (result == null)
                {
                    throw new Exception(String.Format("Could not create the {0}.", threadPsmRenderAction.RenderType.ToString()));
                }
            }
            catch (Exception exception)
            {
                // Errors are logged with both URLs and final paths, then returned instead of
                // thrown.
                Library.Log.PsmInstanceException(m_instanceID
                        , String.Format("Rendertype {0} caused an error.\r\nTemplate URI: \"{1}\"\r\nTemplate path final: \"{2}\"\r\nDatabase URI: \"{3}\"\r\nDatabase path final: \"{4}\"SimMode:\"{5}\""
                            , threadPsmRenderAction.RenderType.ToString()
                            , threadPsmRenderAction.TemplateURL
                            , templatePath
                            , threadPsmRenderAction.DatabaseURL
                            , databasePath
                            , PssSystemData.SimulationMode)
                        , exception);

                e = exception;
            }
            finally
            {
                // Clean up and close the database used for this job.
                try
                {
                    // Only a database opened by this call is closed. A failure to close replaces
                    // any earlier error as the returned exception.
                    if (closeDatabase)
                        m_automatedPrinting.CloseDatabase();
                }
                catch (Exception exception)
                {
                    Library.Log.PsmInstanceWrite(m_instanceID
                        , string.Format("Could not close the database \"{0}\".", databasePath)
                        , EventLogEntryType.Warning
                        , EventId.PSS_Exception);
                    e = exception;
                }
                // It is not the responsibility of the PrintShop Server service nor the PSS to clean up the psm and sol files 
                // when we are done with them. It is rather done on demand by the service users when they release the 
                // corresponding objects in PSS.
            }


            // A BusyException comes from the check above: the running job keeps its busy flag.
            if (!(e is PrintShopServer.Exceptions.BusyException))
                busy = false;
            return e;
        }

        /// <summary>
        /// Sets and gets an identifier for the job this PsmInstance is doing.
        /// </summary>
        public Guid OwnerID
        {
            get { return m_owner; }
            set
            {
                m_ownerbefore = m_owner;
                m_owner = value;
            }
        }

        /// <summary>
        /// Default callback function for progress updates from the PrintShop Mail COM API.
        /// Forwards the callback to a couple of functions for each type of call it has.
        /// </summary>
        private void m_automatedPrinting_Progress(int percentage, out bool Cancel)
        {
            // Cancel is answered before the render-type filter, so a pending cancel reaches PSM
            // for every render type.
            Cancel = m_cancelling;
            if (m_cancelling)
                return;
            // Each progress callback restarts the busy timeout at its full length, but only while
            // one is running, so a slow render that keeps reporting is not taken for a hang. The
            // raw percentage is passed on, and update_Progress adds the baseline. Errors are
            // logged and not thrown back to the caller.
            try
            {

                // Do not generate any progress updates for uninteresting callbacks
                if ((PsmRenderAction.RenderType & CONST_PROGRESS_RENDERTYPES) == 0)
                    return;

                // Create a new busy timer with full TTL.
                if (m_busyTimeoutTimer != null)
                    createBusyTimer();

                // Caclualte a full progress percentage including the preparation state.
                m_progress = percentage;

                // And send the update.
                update_Progress(percentage, out m_cancelling);

                Cancel = m_cancelling;
            }
            catch (Exception e)
            {
                Library.Log.PsmInstanceException(m_instanceID
                    , "PrintShop Server encountered a problem while `handling a progress update from PrintShop Mail."
                    , e);
            }

        }

        /// <summary>
        /// Resets the baseline to 1 for a new job; the two following steps add to it.
        /// </summary>
        private void update_Progress_Started()
        {
            // The baseline is the fraction of the progerss bar
            // theat is considered finished by default and might be
            // changed before updating.
            m_progress_baseline = CONST_PROGRESS_START;
            bool cancel;
            update_Progress(0,out cancel);
        }

        private void update_Progress_OpenedTemplate()
        {
            // The baseline is the fraction of the progerss bar
            // theat is considered finished by default and might be
            // changed before updating.
            m_progress_baseline += CONST_PROGRESS_OPENED_TEMPLATE;
            bool cancel;
            update_Progress(0, out cancel);
        }

        private void update_Progress_OpenedDatabase()
        {
            // The baseline is the fraction of the progerss bar
            // theat is considered finished by default and might be
            // changed before updating.
            m_progress_baseline += CONST_PROGRESS_OPENED_DATABASE;
            bool cancel;
            update_Progress(0, out cancel);
        }

        /// <summary>
        /// Fires a progress update event if the event subscribers are set.
        /// </summary>
        private void update_Progress(int percentage, out bool Cancel)
        {
            Cancel = m_cancelling;
            if (m_cancelling)
                return;

            // JPEG jobs report nothing because RenderType is tested as flags against PDF,
            // Preflight and Print. The Progress subscriber writes m_cancelling directly through
            // its out parameter, so it can cancel the job.
            try
            {

                // Do not generate any progress updates for uninteresting callbacks
                if ((PsmRenderAction.RenderType & CONST_PROGRESS_RENDERTYPES) == 0)
                    return;

                // Get the effective progress settings
                // Approx the fraction m_added to that baseline
                int leftOver = 100 - m_progress_baseline;
                // With the full baseline of 5, leftOver is 95. An input of 50 becomes 50*95/100 =
                // 47 by integer division, plus 5 = 52, and 100 gives exactly 100.
                int scaledPercentage = percentage * leftOver / 100;
                int effectivePercentage = (scaledPercentage + m_progress_baseline);

                //We don't need any special progress text for now:
                string note = string.Empty;

                // Invoke a callback function if subscribers.
                if (Progress != null)
                    Progress(effectivePercentage, note, out m_cancelling);
                
                // Update Cancel Flag
                Cancel = m_cancelling;
            }
            catch (Exception e)
            {
                Library.Log.PsmInstanceException(m_instanceID
                    , "PrintShop Server encountered a problem while generating a progress update."
                    , e);
            }
        }
        #endregion

        #region PSM WORK
        /// <summary>
        /// Not marked busy while it runs, so the busy timeout does not cover it. On failure, busy =
        /// false is a no-op for an idle instance because the setter ignores an unchanged value.
        /// Each request passes a fresh GUID in braces.
        /// </summary>
        public Exception GetDongleData(int actionID, out string data)
        {
            data = string.Empty;
            try
            {
                if (Busy)
                    throw new PrintShopServer.Exceptions.BusyException("Can't perform GetDongleData() when the instance is already busy.");

                data = m_automatedPrinting.GetDongleLicence(actionID,Guid.NewGuid().ToString("B"));
                return null;
            }
            catch (Exception e)
            {
                Library.Log.PsmInstanceException(m_instanceID
                    , "Attempt to get dongle data caused an error.", e);
                if (!(e is PrintShopServer.Exceptions.BusyException))
                    busy = false;
                return e;
            }
        }

        /// <summary>
        /// Same pattern as GetDongleData: refused while busy, with errors logged and returned.
        /// </summary>
        public Exception GetUpgradeURL(out string url)
        {            
            url = string.Empty;
            try
            {
                if (Busy)
                    throw new PrintShopServer.Exceptions.BusyException("Can't perform GetUpgradeURL() when the instance is already busy.");
                url = m_automatedPrinting.GetUpgradeURL();
                return null;
            }
            catch (Exception e)
            {
                Library.Log.PsmInstanceException(m_instanceID
                    , "Attempt to get the upgrade URL from PrintShop Mail caused an error.", e);
                if (!(e is PrintShopServer.Exceptions.BusyException))
                    busy = false;
                return e;
            }
        }

        public Exception Upgrade(string upgradeCode)
        {
            try
            {
                if (Busy)
                    throw new PrintShopServer.Exceptions.BusyException("Can't perform GetUpgradeURL() when the instance is already busy.");
                // A false return becomes an exception that carries the upgrade code into the log.
                if (!m_automatedPrinting.Upgrade(upgradeCode))
                    throw new Exception( string.Format("Could not upgrade the dongle with upgrade code:\r\n{0}", upgradeCode));
                return null;
            }
            catch (Exception e)
            {
                Library.Log.PsmInstanceException(m_instanceID
                    , string.Format("Attempt to upgrade the dongle caused an error.\r\nUpgrade code:\r\n{0}", upgradeCode), e);
                if (!(e is PrintShopServer.Exceptions.BusyException))
                    busy = false;
                return e;
            }
        }

        /// <summary>
        /// Marks the instance busy around DeathAndTaxes so the busy timeout applies; if the call
        /// blocks longer than the thread timeout, HangingThread is raised. Seconds become
        /// milliseconds, e.g. 90 gives 90000.
        /// </summary>
        public Exception HangThread(int seconds)
        {
            try
            {
                if (Busy)
                    throw new PrintShopServer.Exceptions.BusyException("Can't perform HangThread function DeathAndTaxes() when the instance is already busy.");
                busy = true;
                m_automatedPrinting.DeathAndTaxes(seconds * 1000);
                busy = false;
                return null;
            }
            catch (Exception e)
            {
                Library.Log.PsmInstanceException(m_instanceID
                    , "Can't perform HangThread function DeathAndTaxes() on PrintShop Mail.", e);
                if (!(e is PrintShopServer.Exceptions.BusyException))
                    busy = false;
                return e;
            }
        }

        public void SetLanguage(string language)
        {
            // Only an empty string is skipped; null reaches SetLanguage.
            if (language != string.Empty)
                m_automatedPrinting.SetLanguage(language);
        }

        public bool IsAliveAndKicking
        {
            get
            {
                // Alive() runs on a separate thread so a hung COM object cannot block the caller.
                // The poll waits 10 ms up to 500 times, about 5 seconds, and returns false on
                // timeout or on any exception from Alive().
                testAliveAndKickingDone = false;
                isAliveAndKicking = false;
                Thread deathTest = new Thread(testAliveAndKickingThreaded);
                deathTest.Start();
                // Sleep(0) yields so the probe thread can start before polling begins.
                Thread.Sleep(0);
                int timeout = 0;
                while (!testAliveAndKickingDone && timeout++ < 500)
                    Thread.Sleep(10);
                return isAliveAndKicking;
            }
        }

        private void testAliveAndKickingThreaded()
        {
            testAliveAndKickingDone = false;
            isAliveAndKicking = false;
            // Any exception from Alive() counts as not alive.
            try
            {
                m_automatedPrinting.Alive();
                isAliveAndKicking = true;
            }
            catch { }
            testAliveAndKickingDone = true;
        }
        #endregion
    }
}
