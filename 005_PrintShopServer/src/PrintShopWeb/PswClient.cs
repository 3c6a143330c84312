using System;
using System.Xml;
using System.Diagnostics;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Security.Principal;

namespace PrintShopServer.PrintShopWeb
{
	/// <summary>
	/// This is the most important class of PrintShop Server.
	/// 
	/// The PswClient asks PrintShop Web if there's any action to take (such as rendering).
	/// Then, the PswClient assigns work to a PrintShopMail instance and manages its progress.
	/// </summary>
	class PswClient : IDisposable
	{
		Configuration m_configuration = new Configuration();

		/// <summary>
		/// The pool of PrintShop Mail instances this client takes its instance from.
		/// </summary>
		PrintShopMail.PsmInstances m_psmInstances;

		/// <summary>
		/// The GUID of this client, used for logging.
		/// </summary>
		Guid m_clientID = Guid.NewGuid();

		bool m_busy;

		/// <summary>
		/// Manages threads inside this client.
		/// </summary>
		Threading.LockManager m_lockManager = new Threading.LockManager();

		/// <summary>
		/// The rendering output data.
		/// </summary>
		private object m_resultData;

		/// <summary>
		/// Triggered when the client instance starts working.
		/// </summary>
		internal event PswClientEventHandler WorkStarted;

		/// <summary>
		/// Triggered when the client instance finishes working.
		/// </summary>
		internal event PswClientEventHandler WorkFinished;

		/// <summary>
		/// Similar to a System.Web.UI.Page PageRequestHandler
		/// </summary>
		internal delegate void PswClientEventHandler(PswClient client);

		/// <summary>
		/// Indicates whether the current status from this PSS-instance has been uploaded to PrintShop Web.
		/// </summary>
		static private bool m_statusUpdated = false;

		/// <summary>
		/// Indicates whether the current status from this PSS-instance has been uploaded to PrintShop Web.
		/// </summary>
		public static bool StatusUpdated
		{
			get { return m_statusUpdated; }
			set { m_statusUpdated = value; }
		}

		/// <summary>
		/// The ID of the Action this client is processing.
		/// </summary>
		private int m_actionID = -1;

		/// <summary>
		/// The ActionID of the Action this client is processing.
		/// </summary>
		public int ActionID
		{
			get { return m_actionID; }
		}

		/// <summary>
		/// The type of the Action this client is processing.
		/// </summary>
		private ActionType m_actionType = ActionType.NULL;

		/// <summary>
		/// The type of the Action this client is processing.
		/// </summary>
		public ActionType ActionType
		{
			get { return m_actionType; }
		}

		/// <summary>
		/// The current status of this client.
		/// </summary>
		private ActionStatus m_status = ActionStatus.NULL;

		/// <summary>
		/// The current status of this client.
		/// </summary>
		internal ActionStatus Status
		{
			get
			{
				return m_status;
			}
		}

		/// <summary>
		/// The progress percentage of the current action.
		/// </summary>
		private int m_progress = 1;

		/// <summary>
		/// The PrintShopMail instance this client should use.
		/// </summary>
		private PrintShopMail.PsmInstance m_psmInstance = null;

		/// <summary>
		/// The types of actions that this client allows PrintShop Web to request.
		/// </summary>
		private ActionType m_allowedActionTypes;

		/// <summary>
		/// A reconnect timer for when the PSS service cannot reach PSW because of network errors. Reconnecting only happens every so many seconds, as set in this timer.
		/// </summary>
		private System.Timers.Timer m_reconnectTimer;

		/// <summary>
		/// A timer for checking the queue for simulation requests.
		/// </summary>
		private System.Timers.Timer m_simulationTimer;

		/// <summary>
		/// ActionSimulationData provided by PrintShopWeb.
		/// </summary>
		private Diagnostics.ActionSimulationData m_actionSimulationData = null;

		/// <summary>
		/// Time in seconds for how long the simulated work action *should* take.
		/// </summary>
		private int m_simulationDuration = 0;

		/// <summary>
		/// Indicates whether PrintShop Web has cancelled the current action.
		/// </summary>
		private bool m_cancelling;

		/// <summary>
		/// A timer for sending progress updates to PrintShop Web.
		/// </summary>
		private System.Timers.Timer m_progressTimer;

		internal PswClient(PrintShopMail.PsmInstances psmInstances)
		{
			// register PsmInstance queue
			m_psmInstances = psmInstances;

			// initialize reconnect timer (10 sec)
			m_reconnectTimer = new System.Timers.Timer(10000);
			// Single-shot, so one network failure schedules exactly one retry; pauseAndRetry
			// starts it again after the next failure.
			m_reconnectTimer.AutoReset = false;
			m_reconnectTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_reconnectTimer_Elapsed);

			// start timer for simulation actions
			if ((Monitoring.PssSystemData.SimulationMode & Monitoring.SimulationMode.Requests) == Monitoring.SimulationMode.Requests)
			{
				m_simulationTimer = new System.Timers.Timer(100);
				m_simulationTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_simulationTimer_Elapsed);
				m_simulationTimer.Start();
			}

			m_action = new PrintShopWeb_Action.actionService();
			// The configured timeout is in seconds; the web service expects milliseconds.
			m_action.Timeout = m_configuration.GetWsdlTimeout() * 1000;
			m_action.Url = m_configuration.GetPrintShopWebURL() + m_configuration.PrintShopWebURL_ActionSoap;
		}

		~PswClient()
		{
		}

		public void Dispose()
		{
			try
			{
				m_terminate = true;
				terminateProgress();

				// A busy instance is marked for termination before it is released, since this
				// client cannot wait for its work to end.
				if (m_psmInstance != null)
				{
					if (m_psmInstance.Busy)
						m_psmInstance.ScheduleForTermination();
					terminate_PsmInstance();
				}

				m_configuration = null;
				m_psmInstances = null;

				if (m_simulationTimer != null)
				{
					m_simulationTimer.Stop();
					m_simulationTimer.Elapsed -= new System.Timers.ElapsedEventHandler(m_simulationTimer_Elapsed);
					m_simulationTimer = null;
				}

				// A pending reconnect no longer asks for work for this client.
				m_reconnectTimer.Stop();
				m_reconnectTimer.Dispose();

				GC.Collect();

				// inform subscribers in case they're listening to this client
				if (WorkFinished != null)
					WorkFinished(this);
			}
			// prevent crash on disposal
			catch
			{
			}
		}

		/// <summary>
		/// The types of actions that this PswClient allows PrintShop Web to request.
		/// </summary>
		public ActionType AllowedActionTypes
		{
			get { return m_allowedActionTypes; }
		}

		/// <summary>
		/// Start the PrintShopWeb client, optionally with a request only for certain types of actions.
		/// Currently, the rendering and action types are allowed.
		/// </summary>
		/// <param name="allowedTypes">The types of actions to allow.</param>
		public void Start(ActionType allowedTypes)
		{
			m_allowedActionTypes = allowedTypes;

			askForWork();
		}

		public void Stop()
		{
			if (m_psmInstance != null)
				m_psmInstance.Cancel();
		}

		/// <summary>
		/// Determine whether or not this client is allowed to perform an action of a given action type.
		/// </summary>
		/// <param name="type">The action type to test.</param>
		/// <returns>Returns true if this client is allowed to perform the given action type.</returns>
		private bool IsAllowedTo(ActionType type)
		{
			// Zero means no restriction, so every action type is allowed; otherwise any shared
			// flag bit is enough.
			if (m_allowedActionTypes == 0)
				return true;
			else
				return (m_allowedActionTypes & type) > 0;
		}

		/// <summary>
		/// Initialize the PrintShop Mail object. This function assigns a PrintShopMail instance to this client, locking it in the process.
		/// </summary>
		private void initialize_PsmInstance()
		{
			this.initialize_PsmInstance(string.Empty);
		}

		/// <summary>
		/// Initialize the PrintShop Mail object. This function assigns a PrintShopMail instance to this client, locking it in the process.
		/// </summary>
		private void initialize_PsmInstance(string matchDocument)
		{
			// A client holds at most one pooled instance; terminate_PsmInstance must clear it
			// before another is taken.
			if (m_psmInstance != null)
				throw new Exception("The PrintShop Web client is requesting a PrintShop Mail instance when it already has one.");

			m_psmInstance = m_psmInstances.GetInstance(m_clientID, matchDocument);
			if (m_psmInstance == null)
				throw new Exception("PsmInstances.GetInstance() returned null.");

			// A busy instance from the pool is refused instead of shared between clients.
			if (m_psmInstance.Busy)
				throw new Exception("PrintShop Mail instance already busy.");

			// register a hanging thread event
			m_psmInstance.HangingThread += new PrintShopMail.PsmInstance.PsmInstanceEventHandler(m_psmInstance_HangingThread);

			// register a progress event
			m_psmInstance.Progress += new PrintShopMail.PsmInstance.ProgressEventHandler(m_psmInstance_Progress);
		}

		/// <summary>
		/// Terminates the assigned PrintShopMail instance, releasing its lock.
		/// </summary>
		private void terminate_PsmInstance()
		{
			if (m_psmInstance != null)
			{
				// unregister hanging thread event
				try
				{
					// Handlers are removed before release so a pooled instance never calls back
					// into a client that no longer owns it.
					m_psmInstance.HangingThread -= new PrintShopMail.PsmInstance.PsmInstanceEventHandler(m_psmInstance_HangingThread);
					m_psmInstance.Progress -= new PrintShopMail.PsmInstance.ProgressEventHandler(m_psmInstance_Progress);
				}
				catch { }  // Failure to unregister probably means that already has been, or that we don't need to do it anyways.

				// release assigned PsmInstance
				try
				{
					m_psmInstance.Release();
				}
				catch { }

				// Cleared even when release failed, so the client never reuses the instance.
				m_psmInstance = null;
			}
		}

		void m_reconnectTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			askForWork();
		}

		#region Simulation
		private void askForSimulation()
		{
			if (Monitoring.PssSystemData.SimulationRequests_Count == 0)
				return;

			m_status = ActionStatus.Processing;

			Diagnostics.ActionSimulationData data = null;
			// The loop looks at each queued request at most once, by the count at each check;
			// print requests this client may not take go back to the end of the queue.
			for (int i = 0; i < Monitoring.PssSystemData.SimulationRequests_Count && data == null; i++)
			{
				data = Monitoring.PssSystemData.SimulationRequests_Dequeue();
				if (!IsAllowedTo(ActionType.Print) && data.nActionTypeID == (int)ActionType.Print)
				{
					Monitoring.PssSystemData.SimulationRequests_Enqueue(data);
					data = null;
				}
			}

			if (data == null)
				return;

			// Once a simulated request is taken the simulation timer is detached, so this client
			// handles only one simulated request.
			if (m_simulationTimer != null)
			{
				m_simulationTimer.Elapsed -= new System.Timers.ElapsedEventHandler(m_simulationTimer_Elapsed);
				m_simulationTimer = null;
			}

			try
			{
				m_actionSimulationData = data;

				PrintShopWeb_Action.ActionInfo impersonation = null;
				// A non-negative pause means a timed dummy job; a negative one replays the data as
				// a real portal action.
				if (m_actionSimulationData.nSimulatedPauseDuration >= 0)
				{ // handle simulated work
					work_Simulate(m_actionSimulationData.nSimulatedPauseDuration);
				}
				else
				{
					impersonation = new PrintShopWeb_Action.ActionInfo();
					impersonation.cActionData = m_actionSimulationData.cActionData;
					impersonation.nActionID = m_actionSimulationData.nActionID;
					impersonation.nActionTypeID = m_actionSimulationData.nActionTypeID;

					PrintShopWeb_Action.getActionCompletedEventArgs args = new PrintShopServer.PrintShopWeb_Action.getActionCompletedEventArgs(new object[] { impersonation }, m_actionSimulationData.exception, false, null);

					// The replayed action reaches getActionCompleted as the portal's answer would,
					// through a getAction delegate that returns it.
					getActionAsync replay = delegate (int nEngineID, uint nDongleID, int nActionTypeID, out PrintShopWeb_Action.ActionInfo result)
					{
						result = impersonation;
						return args.Error;
					};
					PrintShopWeb_Action.ActionInfo replayed;
					replay.BeginInvoke(4, 0, 0, out replayed, new AsyncCallback(getActionCompleted), replay);
				}
			}
			catch (Exception ex)
			{
				Library.Log.PswClientException(this.m_clientID, "An error occurred while asking for a simulation.", ex);
			}
		}

		private void m_simulationTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// The timer is stopped while a request is handled so callbacks do not overlap, and
			// restarted only if the request did not detach it.
			m_simulationTimer.Stop();
			askForSimulation();
			if (m_simulationTimer != null)
				m_simulationTimer.Start();
		}

		private void work_Simulate(int durationInSeconds)
		{
			m_simulationDuration = durationInSeconds;

			DoWorkSimulated doWork = new DoWorkSimulated(work_SimulateBusy);
			doWork.BeginInvoke(new AsyncCallback(work_SimulateCompleted), doWork);
		}

		private void work_SimulateBusy()
		{
			m_status = ActionStatus.Processing;

			// inform subscribers in case they're listening to this client
			if (WorkStarted != null)
				WorkStarted(this);

			// The worker blocks for the whole simulated duration, which is given in seconds.
			System.Threading.Thread.Sleep(m_simulationDuration * 1000);
		}

		private void work_SimulateCompleted(IAsyncResult ar)
		{
			m_status = ActionStatus.Finished;

			// inform subscribers in case they're listening to this client
			if (WorkFinished != null)
				WorkFinished(this);
		}

		private void finishSimulation(string result)
		{
			if ((Monitoring.PssSystemData.SimulationMode & (Monitoring.SimulationMode.Results | Monitoring.SimulationMode.Upload)) > 0)
			{
				Diagnostics.ActionSimulationData data = m_actionSimulationData;
				if (data == null)
				{
					data = new Diagnostics.ActionSimulationData();
					data.nActionID = m_actionID;
					data.nActionTypeID = (int)m_actionType;
				}
				// Only JPEG previews keep raw output bytes in m_resultData for simulated results.
				if (m_actionType == ActionType.JPEGPreview)
					data.ResultData = (byte[])m_resultData;
				data.Result = result;
				data.ResultStatus = m_status;

				Monitoring.PssSystemData.SimulationResults_Enqueue(data);
				m_actionSimulationData = null;
			}
		}

		#endregion Simulation

		bool m_terminate = false;

		#region Termination
		/// <summary>
		/// Indicates whether this client has been terminated or not.
		/// </summary>
		public bool Terminating
		{
			get { return m_terminate; }
		}

		public void ScheduleForTermination()
		{
			m_terminate = true;
		}

		/// <summary>
		/// Informs any subscribers that the client has terminated.
		/// </summary>
		private void terminate()
		{
			if (WorkFinished != null)
				WorkFinished(this);
		}
		#endregion Termination

		private bool checkXml(XmlDocument xmldoc)
		{
			try
			{
				Xml.PrintShopCommunication communication = new Xml.PrintShopCommunication(xmldoc.OuterXml);
				return true;
			}
			catch
			{
				return false;
			}
		}

		private XmlElement getXml_PswToPss(PrintShopWeb_Action.ActionInfo actionInfo)
		{
			XmlDocument xmldoc = new XmlDocument();
			xmldoc.LoadXml(actionInfo.cActionData);

			// verify validity of xml
			if (!checkXml(xmldoc))
				return null;

			return xmldoc.DocumentElement["PSW_to_PSS"];
		}

		private XmlElement getXml_PswToPss_Render(PrintShopWeb_Action.ActionInfo actionInfo)
		{
			XmlElement xmlPswToPss = getXml_PswToPss(actionInfo);
			if (xmlPswToPss == null) return null;

			return xmlPswToPss["Render"];
		}

		private XmlElement getXml_PswToPss_Upgrade(PrintShopWeb_Action.ActionInfo actionInfo)
		{
			XmlElement xmlPswToPss = getXml_PswToPss(actionInfo);
			if (xmlPswToPss == null) return null;

			return xmlPswToPss["Upgrade"];
		}

		PrintShopWeb_Action.actionService m_action;

		private void askForWork()
		{
			// In request simulation mode the portal is never called; queued simulated requests
			// take its place.
			if ((Monitoring.PssSystemData.SimulationMode & Monitoring.SimulationMode.Requests) == Monitoring.SimulationMode.Requests)
			{
				askForSimulation();
				return;
			}

			try
			{
				// an Uptime key has possibly been entered; update printers to PSW
				updateStatus();

				int nActionTypeID = (int)m_allowedActionTypes;
				uint nDongleID = m_psmInstances.DongleID;

				getActionAsync getAction = new getActionAsync(this.getAction);
				PrintShopWeb_Action.ActionInfo actionInfo;
				// The blocking SOAP call runs on a thread-pool thread through the delegate;
				// getActionCompleted handles both results and exceptions.
				getAction.BeginInvoke(4, nDongleID, nActionTypeID, out actionInfo, new AsyncCallback(getActionCompleted), getAction);
			}
			catch (Exception ex)
			{
				pauseAndRetry(ex);
			}
		}

		private delegate Exception getActionAsync(int nEngineID, uint nDongleID, int nActionTypeID, out PrintShopWeb_Action.ActionInfo result);
		
		private Exception getAction(int nEngineID, uint nDongleID, int nActionTypeID, out PrintShopWeb_Action.ActionInfo result)
		{
			result = null;

			// pre-empt requesting an Action, since PSS service is shutting down
			if (m_terminate) return null;

			try
			{
				result = m_action.getAction(nEngineID, nDongleID, nActionTypeID);

				if (result == null)
					throw new Exception("The Action request for PrintShop Web returned <null>.");

				return null;
			}
			catch (Exception ex)
			{
				return ex;
			}
		}

		/// <summary>
		/// Called after "BeginAskForWork" completes.
		/// </summary>
		private void getActionCompleted(IAsyncResult ar)
		{
			getActionAsync getAction = (getActionAsync)ar.AsyncState;

			PrintShopWeb_Action.ActionInfo actionInfo;
			Exception exc = getAction.EndInvoke(out actionInfo, ar);

			// A client terminated between polls asked for nothing and ends cleanly.
			if ((actionInfo == null) && (exc == null) && m_terminate)
			{
				terminate();
				return;
			}

			// give something back if there's a request that returns null
			if ((actionInfo == null) && (exc == null))
				exc = new Exception("There was an unknown error while requesting PrintShop Web for work.");

			try
			{
				// A timeout on the long poll is the normal idle case: the status is refreshed and
				// the client asks again at once without pausing.
				bool isNoResponseError = (exc is System.Net.WebException && ((System.Net.WebException)exc).Status == System.Net.WebExceptionStatus.Timeout);
				if (isNoResponseError || (exc is System.TimeoutException) || (exc is System.Web.Services.Protocols.SoapHeaderException))
				{
					if (m_terminate)
					{
						terminate();
						return;
					}
					updateStatus();
					askForWork();
				}
				else if (exc is System.Net.WebException && ((System.Net.WebException)exc).Status == System.Net.WebExceptionStatus.ConnectFailure)
				{
					pauseAndRetry(exc);
				}
				else if (exc != null)
				{ // an unexpected exception was raised
					Library.Log.PswClientException(this.m_clientID, string.Format(
						"An error occurred while asking PrintShop Web for work. The connection will retry in 1 second.",
						exc.Message), exc);
					// prevent an error loop in which requests are made continuously
					System.Threading.Thread.Sleep(1000);
					// the PSW client will terminate, so end the infinite client loop
					m_terminate = true;

					// inform subscribers in case they're listening to this client
					m_status = ActionStatus.Error;
					if (WorkFinished != null)
						WorkFinished(this);
				}
				else
				{
					updateStatus();

					// start work
					if (actionInfo.nActionID == -1)
					{ // Start a loop. This means PrintShop Web had no work for this printer.
						if (m_terminate)
						{
							terminate();
							return;
						}
						askForWork();
					}
					else
					{ // Start work. This means PrintShop Web had work for this printer.
						// Taking a job clears a termination request, so a client that receives
						// work finishes it.
						m_terminate = false;
						work(actionInfo);
					}
				}
			}
			catch (Exception ex)
			{
				Library.Log.PswClientException(this.m_clientID, "There was an error while requesting PrintShop Web for work.", ex);
				// inform subscribers in case they're listening to this client
				if (WorkFinished != null)
					WorkFinished(this);
			}
		}

		private void updateStatus()
		{
			try
			{
				// The printer list is sent only once per process, because the flag is static and
				// shared by all clients; it stays false while sending fails, so every poll
				// retries.
				if (!m_statusUpdated)
				{
					PrintShopWeb_System.systemService status = new PrintShopServer.PrintShopWeb_System.systemService();
					status.Timeout = m_configuration.GetWsdlTimeout()*1000;
					status.Url = m_configuration.GetPrintShopWebURL() + m_configuration.PrintShopWebURL_SystemSoap;

					Xml.Status xmlStatus = new Xml.Status(
						this.m_psmInstances.DongleID,
						this.m_psmInstances.DocumentSchemaVersion,
						this.m_psmInstances.Versions);

					status.updatePrinterList(xmlStatus.Xml);

					m_statusUpdated = true;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Pause PrintShop Web connection for a while.
		/// 
		/// This is used for when PrintShop Web is unreachable due to unavailable network connectivity or by unexpected webserver shutdown.
		/// </summary>
		private void pauseAndRetry(Exception exception)
		{
			Library.Log.PswClientException(this.m_clientID, string.Format(
					"PrintShop Web is unreachable. The connection will retry in 10 seconds.",
					exception.Message), exception, true);
			m_reconnectTimer.Start();
		}

		/// <summary>
		/// Called when there's an action to perform for PrintShop Web.
		/// </summary>
		/// <param name="actionInfo">The action ID for PrintShop Web.</param>
		private void work(PrintShopWeb_Action.ActionInfo actionInfo)
		{
			// One client handles one action at a time; the flag is never cleared here, so a second
			// call always throws.
			if (m_busy)
				throw new Exception("PrintShop Web client already occupied.");
			m_busy = true;

			// update status
			m_status = ActionStatus.Processing;
			
			// extract data from API
			try
			{
				m_actionID = actionInfo.nActionID;
				m_actionType = (ActionType)actionInfo.nActionTypeID;
			}
			catch
			{
				throw new Exception(string.Format("Received an invalid ActionID or ActionTypeID from PrintShop Web:\r\n- ActionID: {0}\r\n- ActionTypeID: {1}", actionInfo.nActionID, actionInfo.nActionTypeID));
			}

			// inform subscribers in case they're listening to this client
			if (WorkStarted != null)
				WorkStarted(this);

			string sActionType = "invalid type";
			try
			{
				sActionType = m_actionType.ToString();

				switch(m_actionType)
				{
					// if this is a request to render
					case ActionType.JPEGPreview:
					case ActionType.PDFPreview:
					case ActionType.Preflight:
					case ActionType.Print:
						work_Render(actionInfo);
						break;

					// if this is a request for an upgrade URL
					case ActionType.UpgradeURL:
						work_UpgradeURL(actionInfo);
						break;

					// if this is an upgrade
					case ActionType.Upgrade:
						work_Upgrade(actionInfo);
						break;

					// if this is a DongleData request (used by PrintShopWeb.dll only)
					case ActionType.DongleData:
						work_GetDongleData(actionInfo);
						break;

					// if this is a HangThread request (used for debugging)
					case ActionType.HangThread:
						work_HangThread(actionInfo);
						break;

					// if this is an unknown action type
					default:
						throw new PrintShopServer.Exceptions.InvalidActionTypeException(string.Format("The value of actiontype was set to {0}, which is invalid.", m_actionType.ToString()));
				}
			}
			catch (Exception ex)
			{
				m_status = ActionStatus.Error;
				Library.Log.PswClientException(this.m_clientID, string.Format(
					"An error occurred:\r\nActionType: {0}\r\nActionID: {1}\r\nActionData:\r\n{2}",
					sActionType, m_actionID, actionInfo.cActionData), ex);
				// report error to PrintShop Web
				try
				{
					// send error to PrintShop Web
					m_action.finishActionAsync(new Xml.Events(ex).Xml, m_actionID, (int)PrintShopServer.PrintShopWeb.FinishReason.Error);
				}
				catch { }
				// Rethrowing with throw ex resets the stack trace; the error was already logged
				// and reported above.
				throw ex;
			}			
		}

		private string getPrinterFromRender(XmlElement xmlRender)
		{
			string sPrinter = null;

			XmlElement xmlPrinter = xmlRender["printer"];
			if (xmlPrinter != null)
			{
				// A printer element without printer_name throws here.
				sPrinter = xmlPrinter["printer_name"].InnerText;

				XmlElement xmlServer = xmlPrinter["server_name"];
				// A non-empty server name turns the printer into a UNC path such as
				// \\server\printer.
				if (xmlServer != null && xmlServer.InnerText.Length > 0)
					sPrinter = @"\\" + xmlServer.InnerText + @"\" + sPrinter;
			}

			return sPrinter;
		}

		private void work_Render(PrintShopWeb_Action.ActionInfo actionInfo)
		{
			PrintShopMail.RenderType nRenderType = PrintShopMail.RenderType.NULL;
			switch(m_actionType)
			{
				case ActionType.JPEGPreview:
					nRenderType = PrintShopMail.RenderType.JPEG;
					break;

				case ActionType.PDFPreview:
					nRenderType = PrintShopMail.RenderType.PDF;
					break;
				
				case ActionType.Preflight:
					nRenderType = PrintShopMail.RenderType.Preflight;
					break;

				case ActionType.Print:
					nRenderType = PrintShopMail.RenderType.Print;
					break;
			}

			if (nRenderType == PrintShopMail.RenderType.NULL)
				throw new Exception(string.Format("Action type {0} was not a valid rendering action type.", m_actionType.ToString()));

			// xml parsing of cActionData
			XmlElement xmlRender = getXml_PswToPss_Render(actionInfo);

			// render data from PSW was invalid
			if (xmlRender == null)
			{ // relinquish work back to PrintShop Web
				// Invalid render data is reported back as an error through finishWork, which also
				// informs subscribers.
				finishWork(string.Empty, new Exception(string.Format("Invalid {0} rendering data sent by PrintShop Web.", nRenderType.ToString())));
				return;
			}

			// use common initialization procedure for all the rendering types (lock PrintShopMail instance)
			try
			{
				initProgress();
				// The template URI is passed so the pool can prefer an instance that already has
				// this document.
				initialize_PsmInstance(xmlRender["template_uri"].InnerText);

				XmlElement xmlPswToPss = getXml_PswToPss(actionInfo);
				m_psmInstance.SetLanguage(xmlPswToPss.GetAttribute("language"));
			}
			catch (Exception ex)
			{ // could not initialize data
				Library.Log.PswClientException(this.m_clientID, "PrintShop Web client", ex);
				// relinquish PrintShopWeb work request and terminate
				finishWork(string.Empty, ex);
				// The progress timer started by initProgress is stopped again, since no render
				// will follow to stop it.
				terminateProgress();
				return;
			}

			// start a rendering thread by setting PsmInstance settings
			try
			{
				int nLayoutNumber = -1;
				if (nRenderType == PrintShopMail.RenderType.JPEG)
				{
					// A JPEG with no jpeg element or no numeric layout number uses layout 1.
					if (xmlRender["jpeg"] == null || !int.TryParse(xmlRender["jpeg"].GetAttribute("layout_number"), out nLayoutNumber))
						nLayoutNumber = 1;
				}

				// register event before PsmInstance.BeginInvoke()
				m_psmInstance.Rendered += new PrintShopMail.PsmInstance.RenderedEventHandler(m_psmInstance_Rendered);

				// prepare PSM output rendering format and layout number
				m_psmInstance.PsmRenderAction = new PrintShopMail.PsmRenderAction(nRenderType, xmlRender);
				Thread renderingThread = new Thread(new ThreadStart(m_psmInstance.Render));
				// Previews the user is waiting on keep normal priority; other renders run below
				// normal so they do not starve them.
				if (m_actionType == ActionType.JPEGPreview)
					renderingThread.Priority = ThreadPriority.Normal;
				else
					renderingThread.Priority = ThreadPriority.BelowNormal;

				renderingThread.Start();
			}
			catch (Exception ex)
			{
				Library.Log.PswClientException(this.m_clientID, "PswClient could not start the Rendering thread on PsmInstance.", ex);
				finishWork(string.Empty, ex);
			}
		}

		private void m_psmInstance_Rendered(PrintShopMail.PsmInstance sender, PrintShopMail.PsmRenderAction renderAction)
		{
			// Handlers are unsubscribed first because the same instance may be given to another
			// client later and must not call back into this one.
			sender.Rendered -= new PrintShopMail.PsmInstance.RenderedEventHandler(m_psmInstance_Rendered);
			// A PDF keeps its progress timer for the upload; finishWork stops it.
			if (renderAction.RenderType != PrintShopMail.RenderType.PDF)
				terminateProgress();

			Exception exc = null;
			string sResult = string.Empty;

			try
			{
				// check for blocked operation
				if (m_psmInstance.PsmRenderAction.ResultException != null)
					throw m_psmInstance.PsmRenderAction.ResultException;

				// this is the output from the rendering operation; it will be handled differently, depending on the type of rendering done
				byte[] abResultData;

				global::PrintShopWeb.Runtime.Remoting.PswUploader uploader = new global::PrintShopWeb.Runtime.Remoting.PswUploader();
				// get rendered output
				switch(m_psmInstance.PsmRenderAction.RenderType)
				{
					case PrintShopMail.RenderType.JPEG:
						m_resultData = abResultData = (byte[])m_psmInstance.PsmRenderAction.ResultData;
						// upload jpeg preview
						sResult = uploader.UploadFile(
							m_configuration.GetPrintShopWebURL() + CONSTANTS.CONST_PSCOM_FileUpload,
							"preview.jpg",
							abResultData,
							out exc);
						// An empty result from the uploader means the upload failed; exc from the
						// uploader is replaced by this exception.
						if (sResult == string.Empty)
							throw new Exception("Could not upload the JPEG preview to PrintShop Web.");
						sResult = new Xml.RenderResult(sResult).Xml;
						break;

					case PrintShopMail.RenderType.PDF:
						if (m_psmInstance.PsmRenderAction.ResultData is Xml.Result)
						{ // the data is just XML, no need for file transferring
							sResult = ((Xml.Result)m_psmInstance.PsmRenderAction.ResultData).Xml;
						}
						else
						{ // transfer the PDF file
							abResultData = (byte[])m_psmInstance.PsmRenderAction.ResultData;

							// upload pdf preview
							uploader.Progress += new global::PrintShopWeb.Runtime.Remoting.PswUploader.ProgressEventHandler(uploader_Progress);
							uploader.Uploaded += new global::PrintShopWeb.Runtime.Remoting.PswUploader.UploadedEventHandler(uploader_Uploaded);
							Thread uploadThread = new Thread(uploader.UploadFileThreaded);
							uploadThread.Priority = ThreadPriority.BelowNormal;
							uploader.UploadFileThreaded_Prepare(
								m_configuration.GetPrintShopWebURL() + CONSTANTS.CONST_PSCOM_FileUpload,
								"preview.pdf",
								abResultData);
							uploadThread.Start();
							// The PDF upload runs on its own thread and finishWork is called from
							// uploader_Uploaded instead of below, so returning here avoids
							// finishing the job twice.
							return;
						}
						break;

					case PrintShopMail.RenderType.Preflight:
						sResult = ((Xml.Result)m_psmInstance.PsmRenderAction.ResultData).Xml;
						break;

					case PrintShopMail.RenderType.Print:
						sResult = ((Xml.Result)m_psmInstance.PsmRenderAction.ResultData).Xml;
						break;
				}
			}
			catch (Exception ex)
			{ // if rendering failed
				Library.Log.PswClientException(this.m_clientID,
					string.Format("An error occurred while rendering a {0}. Check for other error events in the eventlog for more details.",
					renderAction.RenderType.ToString()), ex);
				exc = ex;
			}

			// finish the workload
			finishWork(sResult, exc);
		}

		private void uploader_Progress(global::PrintShopWeb.Runtime.Remoting.PswUploader sender, int percentageDone)
		{
			try
			{
				// transform percentage to 95% - 99%
				m_progress = (percentageDone * 5 / 100) + 95;
				// A finished upload would map to 100, which is held back to 99 so that only
				// uploader_Uploaded reports completion.
				if (m_progress == 100)
					m_progress = 99;
			}
			catch (Exception ex)
			{
				Library.Log.PswClientException(this.m_clientID, "An error occurred while processing an upload progress update. The process will continue.", ex, true);
			}
		}

		private void uploader_Uploaded(global::PrintShopWeb.Runtime.Remoting.PswUploader sender, string tempFilename, Exception exception)
		{
			sender.Progress -= new global::PrintShopWeb.Runtime.Remoting.PswUploader.ProgressEventHandler(uploader_Progress);
			sender.Uploaded -= new global::PrintShopWeb.Runtime.Remoting.PswUploader.UploadedEventHandler(uploader_Uploaded);

			if (exception == null)
			{
				// simulation mode; xfer to the impersonated PSW
				if ((Monitoring.PssSystemData.SimulationMode & (Monitoring.SimulationMode.Results | Monitoring.SimulationMode.Upload)) > 0)
				{
					Diagnostics.ActionSimulationData data = m_actionSimulationData;
					if (data == null)
					{
						data = new Diagnostics.ActionSimulationData();
						data.nActionID = m_actionID;
						data.nActionTypeID = (int)m_actionType;
					}
					data.ResultStatus = ActionStatus.Processing;
					data.Result = string.Format("Percentage done: {0}", 100);

					Monitoring.PssSystemData.SimulationResults_Enqueue(data);
				}

				// send 100% progress (bye bye!)
				try
				{
					if (m_action != null)
					{
						if (m_actionType != ActionType.JPEGPreview)
						{
							m_progress = 100;
							// Invokes the progress handler directly to push the final 100% update;
							// it only sends if the progress timer still exists.
							m_progressTimer_Elapsed(m_progressTimer, null);
						}
					}
				}
				catch (Exception ex)
				{
					Library.Log.PswClientException(this.m_clientID, "An error occurred while sending a progress update. The process will continue.", ex, true);
				}

				// if everything went good, but there was no filename, create an exception to report back to controlling PSW instance so that the job doesn't get locked with an empty filename
				if (tempFilename == string.Empty)
					exception = new Exception("Could not upload the PDF preview to PrintShop Web. The process did not generate errors, but PrintShop Web returned an empty filename.");
			}

			if (exception != null)
				Library.Log.PswClientException(this.m_clientID, "Could not upload the PDF preview to PrintShop Web.", exception);
			// Runs for both success and failure; on failure the render result wraps whatever file
			// name the uploader gave.
			finishWork(new Xml.RenderResult(tempFilename).Xml, exception);
		}

		private void work_GetDongleData(PrintShopWeb_Action.ActionInfo actionInfo)
		{
			Exception exc = null;
			string result = string.Empty;

			try
			{
				// create PsmInstance
				initialize_PsmInstance();

				exc = m_psmInstance.GetDongleData(actionInfo.nActionID, out result);
			}
			catch (Exception ex)
			{
				Library.Log.PswClientException(this.m_clientID, "An error occurred while retrieving dongle data.", ex);
				exc = ex;
			}

			finishWork(result, exc);
		}

		private void work_UpgradeURL(PrintShopWeb_Action.ActionInfo actionInfo)
		{
			Exception exc = null;
			string result = string.Empty;

			try
			{
				// create PsmInstance
				initialize_PsmInstance();

				exc = m_psmInstance.GetUpgradeURL(out result);
			}
			catch (Exception ex)
			{
				Library.Log.PswClientException(this.m_clientID, "An error occurred while retrieving the Upgrade URL.", ex);
				exc = ex;
			}

			finishWork(result, exc);
		}

		private void work_Upgrade(PrintShopWeb_Action.ActionInfo actionInfo)
		{
			Exception exc = null;

			// xml parse of cActionData
			XmlElement xmlUpgrade = getXml_PswToPss_Upgrade(actionInfo);

			// verify validity of upgrade data
			if (xmlUpgrade == null || xmlUpgrade.InnerText == string.Empty)
			{ // relinquish work back to PrintShop Web
				finishWork(string.Empty, new Exception("Invalid upgrade data sent by PrintShop Web."));
				return;
			}

			// begin upgrading
			try
			{
				// create PsmInstance
				initialize_PsmInstance();

				XmlElement xmlPswToPss = getXml_PswToPss(actionInfo);
				m_psmInstance.SetLanguage(xmlPswToPss.GetAttribute("language"));

				// The upgrade element carries base64 text that is decoded to ASCII before it goes
				// to the instance.
				string asciiCode = System.Text.Encoding.ASCII.GetString(System.Convert.FromBase64String(xmlUpgrade.InnerText));

				exc = m_psmInstance.Upgrade(asciiCode);
			}
			catch (Exception ex)
			{
				Library.Log.PswClientException(this.m_clientID, "An error occurred while upgrading.", ex);
				exc = ex;
			}

			finishWork(new Xml.Events().Xml, exc);
		}

		private void work_HangThread(PrintShopWeb_Action.ActionInfo actionInfo)
		{
			int nSeconds;
			// A non-numeric value hangs for the default of 60 seconds.
			if (!int.TryParse(actionInfo.cActionData, out nSeconds))
				nSeconds = 60;

			// use common initialization procedure for all the rendering types (lock PrintShopMail instance)
			try
			{
				initialize_PsmInstance();
			}
			catch (Exception ex)
			{ // could not initialize data
				Library.Log.PswClientException(this.m_clientID, "PrintShop Web client", ex);
				// relinquish PrintShopWeb work request and terminate
				finishWork(string.Empty, ex);
				return;
			}

			// start a HangThread thread by setting PsmInstance settings
			try
			{
				PrintShopMail.HangThreadAsync hangThread = new PrintShopServer.PrintShopMail.HangThreadAsync(m_psmInstance.HangThread);
				hangThread.BeginInvoke(nSeconds, new AsyncCallback(work_hangThreadCompleted), hangThread);
			}
			catch (Exception ex)
			{
				// release PsmInstance resources
				m_psmInstance.Release();
				m_psmInstance = null;

				Library.Log.PswClientException(this.m_clientID, "An error occurred while starting a HangThread action.", ex);
				finishWork(string.Empty, ex);
			}
		}

		private void work_hangThreadCompleted(IAsyncResult ar)
		{
			Exception exc = null;
			string result = string.Empty;

			try
			{
				PrintShopMail.HangThreadAsync hangThread = (PrintShopMail.HangThreadAsync)ar.AsyncState;
				exc = hangThread.EndInvoke(ar);
			}
			catch (Exception ex)
			{
				Library.Log.PswClientException(this.m_clientID, "An error occurred while performing a HangThread.", ex);
				exc = ex;
			}

			finishWork(result, exc);
		}

		private void initProgress()
		{
			// JPEG previews never get a progress timer, so their progress is not reported to the
			// portal.
			if (m_actionType == ActionType.JPEGPreview)
				return;
			
			m_cancelling = false;
			m_progress = 1;
			// Drops any timer left from a previous job before a new one is created, so only one
			// timer fires updates.
			terminateProgress();

			m_progressTimer = new System.Timers.Timer(2500);
			m_progressTimer.AutoReset = false;
			m_progressTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_progressTimer_Elapsed);
			// Sends the first progress update at once instead of waiting 2.5 seconds for the first
			// tick.
			m_progressTimer_Elapsed(m_progressTimer, null);
		}

		private void terminateProgress()
		{
			if (m_progressTimer != null)
			{
				m_progressTimer.Stop();
				m_progressTimer.Elapsed -= new System.Timers.ElapsedEventHandler(m_progressTimer_Elapsed);
				m_progressTimer.Dispose();
				m_progressTimer = null;
			}
		}

		private void m_progressTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// The handler can still run after terminateProgress nulled the timer, for example a
			// tick that was already under way when the job finished; it then does nothing.
			if (m_progressTimer == null)
				return;

			m_progressTimer.Stop();

			if (m_cancelling)
			{
				terminateProgress();
				return;
			}

			try
			{
				// simulation
				if ((Monitoring.PssSystemData.SimulationMode & (Monitoring.SimulationMode.Results | Monitoring.SimulationMode.Upload)) > 0)
				{
					Diagnostics.ActionSimulationData data = m_actionSimulationData;
					if (data == null)
					{
						data = new Diagnostics.ActionSimulationData();
						data.nActionID = m_actionID;
						data.nActionTypeID = (int)m_actionType;
					}
					data.ResultStatus = ActionStatus.Processing;
					data.Result = string.Format("Percentage done: {0}\r\n{1}", m_progress, string.Empty);

					Monitoring.PssSystemData.SimulationResults_Enqueue(data);
				}

				// A fresh service object with a 2 second timeout is created per update so a slow
				// portal cannot stall the progress cycle or share state with m_action; the handler
				// is removed again when the call completes.
				PrintShopWeb_Action.actionService impatientActionService = new PrintShopServer.PrintShopWeb_Action.actionService();
				impatientActionService.Timeout = 2000;
				impatientActionService.Url = m_configuration.GetPrintShopWebURL() + m_configuration.PrintShopWebURL_ActionSoap;
				impatientActionService.updateActionCompleted += new PrintShopWeb_Action.updateActionCompletedEventHandler(impatientActionService_updateActionCompleted);
				// The empty string means no data is uploaded with this update.
				impatientActionService.updateActionAsync(string.Empty, m_actionID, m_progress, (int)ActionStatus.Processing);
			}
			catch (Exception ex)
			{
				Library.Log.PswClientException(this.m_clientID, "An error occurred while sending a progress update. The process will continue.", ex, true);
			}
			
			try
			{
				// The timer is single-shot, so it is restarted by hand only after the update was
				// sent; this keeps one update in flight at a time and stops once cancelled or torn
				// down.
				if (!m_cancelling && m_progressTimer != null)
					m_progressTimer.Start();
			}
			catch { }
		}

		private void impatientActionService_updateActionCompleted(object sender, PrintShopWeb_Action.updateActionCompletedEventArgs e)
		{
			try
			{
				PrintShopServer.PrintShopWeb_Action.actionService impatient = (PrintShopServer.PrintShopWeb_Action.actionService)sender;
				impatient.updateActionCompleted -= new PrintShopWeb_Action.updateActionCompletedEventHandler(impatientActionService_updateActionCompleted);

				// The flag is only ever set here, never cleared, so one Cancel reply stops
				// progress reporting until initProgress resets it for the next job.
				m_cancelling |= (e.Result == (int)PrintShopWeb.FinishReason.Cancel);
			}
			catch (Exception ex)
			{
				Library.Log.PswClientException(this.m_clientID, "An error occurred while sending a progress update. The process will continue.", ex, true);
			}
		}

		/// <summary>
		/// This is an event watcher on the PrintShop Mail instance to update PrintShop Web of the status of a rendering.
		/// </summary>
		/// <param name="percentage">Percentage done. Number between 0 and 100.</param>
		/// <param name="xml">XML data to be uploaded to PrintShop Web. Empty string means no data to be uploaded.</param>
		/// <param name="Cancel">Whether or not user has cancelled the job. This should never be set automatically unless there is an error.</param>
		private void m_psmInstance_Progress(int percentage, string xml, out bool Cancel)
		{
			Cancel = m_cancelling;
			if (m_cancelling)
			{
				terminateProgress();
				return;
			}

			try
			{
				// transform percentage so that it's 95% at most for PDF rendering
				if (m_actionType == ActionType.PDFPreview)
					m_progress = (int)Math.Round((double)percentage * (95.0 / 100.0));
				else
					m_progress = percentage;
			}
			catch (Exception ex)
			{
				Library.Log.PswClientException(this.m_clientID, "An error occurred while processing a progress update from PrintShop Mail. The process will continue.", ex, true);
			}
		}

		/// <summary>
		/// Called when a job is hanging to tell PrintShop Web that this PrintShop Server instance is experiencing technical problems.
		/// </summary>
		/// <param name="instance">Hanging PsmInstance object.</param>
		private void m_psmInstance_HangingThread(PrintShopMail.PsmInstance instance)
		{
			Exception exc = new Exception("Hanging PrintShop Mail thread.");

			// lock is already released, but cannot be reused yet since it is still locked
			// unlock that instance
			m_psmInstances.RemoveInstance(instance);

			// tell PrintShop Web that the job failed
			finishWork(string.Empty, exc, true);
		}

		/// <summary>
		/// Tell PrintShop Web that this job has finished (with or without errors).
		/// </summary>
		/// <param name="data">The data to be sent with a "finish successful" to PrintShop Web.</param>
		/// <param name="exc">An exception travelling back to PrintShop Web that something unexpected went wrong while handling the job.</param>
		private void finishWork(string data, Exception exc)
		{
			finishWork(data, exc, false);
		}

		/// <summary>
		/// Tell PrintShop Web that this job has finished (with or without errors).
		/// </summary>
		/// <param name="data">The data to be sent with a "finish successful" to PrintShop Web.</param>
		/// <param name="exc">An exception travelling back to PrintShop Web that something unexpected went wrong while handling the job.</param>
		/// <param name="skipPsmInstanceRelease">Whether or not the PsmInstance is already released or hanging. Only used by hangThread watchers.</param>
		private void finishWork(string data, Exception exc, bool skipPsmInstanceRelease)
		{
			// Progress reporting stops first so no progress update can reach the portal after the
			// finish call.
			terminateProgress();


			// Without simulated results there is nobody to report to once m_action is null, so
			// nothing is released or reported.
			if (((Monitoring.PssSystemData.SimulationMode & Monitoring.SimulationMode.Results) == 0) &&
				(m_action == null))
				return;


			// release PsmInstance resources
			if (!skipPsmInstanceRelease)
			{
				try
				{
					// The instance is released before the portal is told, so it is back in the
					// pool by the time the next job can arrive.
					terminate_PsmInstance();
				}
				catch (Exception ex)
				{
					Library.Log.PswClientException(this.m_clientID, "Attempt to release the PrintSthop Mail instance failed after the work finished.", ex);
					if (m_psmInstance != null)
						m_psmInstance.ScheduleForTermination();
				}
			}

			if (exc == null)
			{
				m_status = ActionStatus.Finished;

				if ((Monitoring.PssSystemData.SimulationMode & Monitoring.SimulationMode.Results) == 0)
				{
					// attempt to tell PrintShop Web that this action has finished
					try
					{
						// Success is reported synchronously and failure asynchronously below; a
						// failing success report is only logged and the job is not retried.
						m_action.finishAction(data, m_actionID, (int)PrintShopServer.PrintShopWeb.FinishReason.Ok);
						Library.Log.PswClientWrite(this.m_clientID, string.Format("{0} job completed successfully.\r\nActionID: {1}\r\n", m_actionType.ToString(), m_actionID), EventLogEntryType.Information, Monitoring.EventId.OK);
					}
					catch (Exception ex)
					{ // permanent errors, such as communicating which a removed action ID, will cause this action to end up on the error stack (ActionType.Error)
						Library.Log.PswClientException(this.m_clientID, string.Format(
							"Could not inform PrintShop Web that the requested action \"{0}\" has completed successfully.", m_actionType.ToString()), ex);
						// this is just one of those things we can never really take back
					}
				}
			}
			else
			{ // inform PrintShop Web that an error occurred
				m_status = ActionStatus.Error;

				if ((Monitoring.PssSystemData.SimulationMode & Monitoring.SimulationMode.Results) == 0)
				{
					try
					{
						Xml.Events xmlEvents = new PrintShopServer.Xml.Events(
							Monitoring.EventId.PSS_FailedToRender,
							"PrintShop Server failed to render the job.",
							exc);

						m_action.finishActionAsync(xmlEvents.Xml, m_actionID, (int)PrintShopServer.PrintShopWeb.FinishReason.Error);
					}
					catch { }
				}
			}

			// Runs after the portal call so simulated results record the final m_status.
			finishSimulation(data);

			// inform subscribers in case they're listening to this client
			if (WorkFinished != null)
				WorkFinished(this);
		}
	}
}
