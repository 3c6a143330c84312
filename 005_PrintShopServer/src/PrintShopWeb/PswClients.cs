/*
 * Keeps a self-replenishing pool of PswClient workers that share one PsmInstances engine pool.
 * Start launches the engines and a first client. Each client's WorkStarted calls addClient, which
 * adds a client while none is idle and the configured maximum is not reached. Each WorkFinished
 * removes the finished client and calls addClient again. The list and m_printing change under
 * m_lockManager in those methods. Stop drains and disposes every client, then stops the engines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using PrintShopServer.PrintShopMail;
using PrintShopServer.Monitoring;
using PrintShopServer.Threading;

namespace PrintShopServer.PrintShopWeb
{
	public class PswClients:
		CollectionBase
	{
        /// <summary>
        /// Lock returns a Guid that has to be handed back to Unlock.
        /// </summary>
        readonly LockManager m_lockManager = new LockManager();

		protected PsmInstances m_psmInstances;

        protected Configuration m_configuration = new Configuration();

        /// <summary>
        /// Number of clients doing Print work. It is raised in PswClient_WorkStarted and lowered in
        /// PswClient_WorkFinished, never below zero. It is compared with GetThreadCountMaxPrint
        /// when a new client's allowed types are chosen.
        /// </summary>
        protected int m_printing;

        /// <summary>
        /// The newest client that has not started work yet. It is cleared when any client starts
        /// work.
        /// </summary>
        private PswClient m_freeClient;

        private bool m_running;

        /// <summary>
        /// True only while Stop runs, so the handlers of finishing clients create no new clients.
        /// </summary>
        private bool m_stopping;

		public PswClients()
		{
			// The finalizer clears this global entry only while it still points here, so a newer
			// instance's registration is kept.
			PssSystemData.PswClients = this;
			m_psmInstances = new PsmInstances();
		}
		~PswClients()
		{
			if (PssSystemData.PswClients == this)
			{
				PssSystemData.PswClients = null;
			}
		}

		private PswClient this[int index] 
		{
			get
			{
				return (PswClient) List[index];
			}
		}

		public bool Running
		{
			get
			{
				return m_running;
			}
		}

		public bool Start()
		{
            if (System.Threading.Thread.CurrentThread.Priority != ThreadPriority.Normal)
            {
                System.Threading.Thread.CurrentThread.Priority = ThreadPriority.Normal;
            }

			if (m_running)
			{
				return true;
			}

			m_running = true;

			// On failure m_running is cleared again, so a later Start retries.
			if (!m_psmInstances.Start())
			{
				m_running = false;
				return false;
			}

			System.Threading.Thread.Sleep(2500);

			// Add a new client and start it. The added client will take care to
			// add more clients if needed.

			addClient();

			return true;
		}

		//----------------------------------------------------------------------

		public void Stop()
		{
			if (!m_running)
			{
				return;
			}

			// Stop the first idle client.

			m_stopping = true;

			PswClient idleclient = null;

			// Only the first client with Status NULL is taken out and disposed here, so the stop
			// rounds below go over the busy clients.
			foreach (PswClient client in InnerList.ToArray())
				if ((client != null) && (client.Status == ActionStatus.NULL))
				{
					idleclient = client;
					break;
				}

			if (idleclient != null)
			{
				List.Remove(idleclient);
				idleclient.Dispose();
			}

			// Shutdown all processing clients.
			int attempts = 0;
			int active;

			// Asks every client to stop once per second and waits while any is Processing or
			// Waiting, for at most 22 rounds (attempts 0 to 21), then disposes all regardless.
			// The loops go over a copy of the list, which a finishing client leaves meanwhile.
			do
			{
				active = 0;

				foreach (PswClient client in InnerList.ToArray())
				{
					client.Stop();

					if (client != null)
					{
						if (client.Status == ActionStatus.Processing
							|| client.Status == ActionStatus.Waiting)
						{
							active++;
						}
					}
				}

				System.Threading.Thread.Sleep(1000);
			}
			while (attempts++ <= 20 && active > 0);

			// Force termination of all processing clients.

			try
			{
				foreach (PswClient client in InnerList.ToArray())
				{
					try
					{
						// Handlers are detached before Dispose, so events raised while a client is
						// torn down no longer reach removeClient or addClient.
						client.WorkStarted -= new PswClient.PswClientEventHandler(PswClient_WorkStarted);
						client.WorkFinished -= new PswClient.PswClientEventHandler(PswClient_WorkFinished);
						client.Dispose();
					}
					catch
					{ }
				}
			}
			catch
			{ }

			List.Clear();

			GC.Collect();

			// Finalize the PrintShop Mail instances.

			m_psmInstances.Stop();
			// The stopped engine pool is kept, so Start on this object brings it and a first client back.
			PswClient.StatusUpdated = false;
			m_stopping = false;
			m_running = false;
		}
		
		//----------------------------------------------------------------------
		#region Event: CountChanged

        GLOBALS.CountChangedEventHandler m_countChangedEvent;

        /// <summary>
        /// Event that is called when the PrintShop Web client count has changed.
        /// </summary>
		public event GLOBALS.CountChangedEventHandler CountChanged
		{
			// Synchronized locks the instance during add and remove, so concurrent subscriptions
			// do not lose a handler.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { m_countChangedEvent += value; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { m_countChangedEvent -= value; }
		}
	
		#endregion
		//----------------------------------------------------------------------

        private void addClient()
        {
            // Creates at most one client per call. Errors during the check and creation are logged
            // and swallowed.
            if (m_stopping)
            {
                return;
            }

            Guid guid = m_lockManager.Lock();
            PswClient addedClient = null;
            int itemsBefore = List.Count;
            int threadCount = 0;

            try
            {
                if (List.Count >= m_configuration.GetThreadCountMax())
                {
                    // This early return unlocks itself, because the unlock after the try block is
                    // skipped.
                    m_lockManager.Unlock(guid);
                    return;
                }

                PswClient freeClient = null;

                foreach (PswClient client in this)
                {
                    if (client != null)
                    {
                        if (freeClient == null && client.Status == ActionStatus.NULL)
                        {
                            freeClient = client;
                        }

                        if (client.ActionType != ActionType.JPEGPreview)
                        {
                            threadCount++;
                        }
                    }
                }

                if (freeClient == null)
                {
                    addedClient = new PswClient(m_psmInstances);
                    List.Add(addedClient);
                    m_freeClient = addedClient;

                    addedClient.WorkStarted
                        += new PswClient.PswClientEventHandler(PswClient_WorkStarted);

                    addedClient.WorkFinished
                        += new PswClient.PswClientEventHandler(PswClient_WorkFinished);
                }
            }
            catch (Exception ex)
            {
                Library.Log.WriteException("An error occurred while creating a client for PrintShop Web in PrintShop Server.", ex);
            }

            // The lock is released before CountChanged is raised and the new client is started, so
            // neither runs while it is held.
            m_lockManager.Unlock(guid);

            if (itemsBefore != List.Count && m_countChangedEvent != null)
            {
                m_countChangedEvent(List.Count);
            }

            if (addedClient != null)
            {
                // With GetThreadCountMax 4 and 3 existing non-preview clients, 3 >= 4 - 1, so the
                // new client may only make JPEG previews. With a maximum of 1, this limit is
                // skipped. Otherwise, if m_printing has reached GetThreadCountMaxPrint,
                // ~ActionType.Print clears only the Print bit.
                ActionType actionType = ActionType.Any;

                if (m_configuration.GetThreadCountMax() > 1
                    && threadCount >= m_configuration.GetThreadCountMax() - 1)
                {
                    actionType = ActionType.JPEGPreview;
                }
                else if (m_printing >= m_configuration.GetThreadCountMaxPrint())
                {
                    actionType = ~ActionType.Print;
                }

                addedClient.Start(actionType);
            }
        }

        private void PswClient_WorkStarted(PswClient client)
        {
            m_freeClient = null;

            Guid guid = m_lockManager.Lock();
            if (client.ActionType == ActionType.Print)
            {
                m_printing++;
            }
            m_lockManager.Unlock(guid);

            addClient();
        }

        private void PswClient_WorkFinished(PswClient client)
        {
            int itemsBefore = List.Count;

            Guid guid = m_lockManager.Lock();

            // A finished print frees a print slot. A waiting client that was started without the
            // Print bit is scheduled for termination and no longer tracked.
            if (m_printing > 0 && client.ActionType == ActionType.Print)
            {
                m_printing--;

                if (m_freeClient != null
                    && (m_freeClient.AllowedActionTypes & ActionType.Print) <= 0)
                {
                    m_freeClient.ScheduleForTermination();
                    m_freeClient = null;
                }
            }

            // A finished non-preview client lowers the count that made the waiting client
            // preview-only, so that client is scheduled for termination too.
            if (client.ActionType != ActionType.JPEGPreview
                && m_freeClient != null
                && m_freeClient.AllowedActionTypes == ActionType.JPEGPreview)
            {
                m_freeClient.ScheduleForTermination();
                m_freeClient = null;
            }

            // removeClient catches its own errors, so the unlock below is still reached.
            removeClient(client);

            m_lockManager.Unlock(guid);

            if (itemsBefore != List.Count && m_countChangedEvent != null)
            {
                m_countChangedEvent(List.Count);
            }

            addClient();
        }

        /// <summary>
        /// Removes the client only if it is still listed, then disposes it and forces a collection.
        /// Failures are logged, not rethrown.
        /// </summary>
        private void removeClient(PswClient client)
        {
            try
            {
                client.WorkStarted -= PswClient_WorkStarted;
                client.WorkFinished -= PswClient_WorkFinished;

                if (List.Contains(client)) List.Remove(client);

                client.Dispose();
                client = null;

                GC.Collect();
            }
            catch (Exception ex)
            {
                Library.Log.WriteException("An error occurred while releasing a client for PrintShop Web in PrintShop Server.", ex);
            }
        }
	} //--  PswClients --
}
