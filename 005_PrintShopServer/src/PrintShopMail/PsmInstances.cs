/*
 * Pools PrintShop Mail instances in a CollectionBase list and hands a free one to each caller.
 * Start fills the pool to the configured minimum; GetInstance tries tryGetInstance, and when
 * nothing is free claims an instance already starting or launches a creator thread, then polls
 * until one appears or the configured timeout passes. Released and ReadyForTermination events
 * shrink the pool toward the minimum, and RemoveInstance refills it while Running. The instances
 * LockManager guards the list, counters and assignment flags; the queueing LockManager brackets
 * GetInstance's searches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Xml;
using System.IO;
using System.Timers;

using PrintShopServer.Monitoring;
using PrintShopServer.Diagnostics;
using PrintShopServer.Threading;

namespace PrintShopServer.PrintShopMail
{
	public class PsmInstances : CollectionBase
	{
		private System.Timers.Timer m_garbageCollectTimer;
		private LockManager m_lockManager_Instances = new LockManager();
		private LockManager m_lockManager_Queueing = new LockManager();
		private Configuration m_configuration = new Configuration();

		/// <summary>
		/// When false, Start skips the automation object: Versions stays an empty document and the
		/// schema version is fixed at 6.1.0.
		/// </summary>
		public static bool loadVersions = true;

		public PsmInstances()
		{
			// This object is public static and referenced by the system data class for monitoring.
			PssSystemData.PsmInstances = this;

			// GC.Collect() is the only thing this timer is used for! :-?
			this.m_garbageCollectTimer = new System.Timers.Timer(2500);
			this.m_garbageCollectTimer.AutoReset = true;
			this.m_garbageCollectTimer.Elapsed += new ElapsedEventHandler(m_garbageCollectTimer_Elapsed);
			this.m_garbageCollectTimer.Start();
		}

		private void m_garbageCollectTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			System.GC.Collect();
		}

		/// <summary>
		/// Instances whose constructor is running in addNewInstance and that are not yet listed;
		/// changed only under the instances lock.
		/// </summary>
		private int instancesStartingCount = 0;
		public int InstancesStartingCount
		{
			get { return this.instancesStartingCount; }
			private set { this.instancesStartingCount = value; }
		}

		/// <summary>
		/// GetInstance callers waiting on a starting instance; InstancesStartingCount minus this is
		/// the number of starting instances nobody has claimed.
		/// </summary>
		private int instancesStartingClaimedCount = 0;
		public int InstancesStartingClaimedCount
		{
			get { return this.instancesStartingClaimedCount; }
			private set { this.instancesStartingClaimedCount = value; }
		}

		private uint m_dongleID;
		public uint DongleID
		{
			get { return m_dongleID; }
		}

		private string m_documentSchemaVersion;
		public string DocumentSchemaVersion
		{
			get { return m_documentSchemaVersion; }
		}

		private bool m_running;
		public bool Running
		{
			get { return m_running; }
		}

		private XmlDocument versions;
		public XmlDocument Versions
		{
			get { return versions; }
		}

		public new PsmInstance this[int index]
		{
			get { return (PsmInstance)List[index]; }
		}

		/// <summary>
		/// Returns an instance assigned to clientID, or null when none could be found or created
		/// before the timeout; failures are logged as warnings, not thrown.
		/// </summary>
		public PsmInstance GetInstance(Guid clientID, string matchDocument)
		{
			int count = this.List.Count;
			bool claimed = false;
			PsmInstance instance = null;

			Guid guid = this.m_lockManager_Queueing.Lock();
			if (this.tryGetInstance(clientID, matchDocument, out instance))
			{
				this.m_lockManager_Queueing.Unlock(guid);
				return instance;
			}
			this.m_lockManager_Queueing.Unlock(guid);

			guid = this.m_lockManager_Instances.Lock();
			try
			{
				// A new creator starts only when every starting instance is already claimed.
				// Example: starting 1, claimed 0 gives 1 > 0, so this caller claims that one
				// (claimed 1); a second caller then sees 1 - 1 = 0 and starts another thread.
				if (this.InstancesStartingCount - this.InstancesStartingClaimedCount <= 0)
				{
					Thread createInstanceThread = new Thread(new ThreadStart(this.createInstanceInThread));
					createInstanceThread.Priority = ThreadPriority.AboveNormal;
					createInstanceThread.Start();
				}
				this.InstancesStartingClaimedCount++;
				claimed = true;
			}
			catch { }
			this.m_lockManager_Instances.Unlock(guid);

			// we pretend that the client that called this method is the one 
			// that created the instance, i.e. it is no longer free after this method call

			guid = this.m_lockManager_Queueing.Lock();
			try
			{
				DateTime startTime = DateTime.Now;
				double msTimeout = this.m_configuration.GetInstanceGetTimeoutSeconds() * 1000;

				// Polls every 10 ms, pumping the message queue with DoEvents between tries, all
				// between the queueing Lock and Unlock calls. Example: a configured 30 seconds
				// gives msTimeout 30000; past that a TimeoutException is thrown, caught below,
				// logged, and null is returned.
				while (instance == null)
				{
					if (this.tryGetInstance(clientID, matchDocument, out instance))
						break;

					Application.DoEvents();
					Thread.Sleep(10);

					if ((DateTime.Now - startTime).TotalMilliseconds > msTimeout)
						throw new System.TimeoutException(
							string.Format("The wait for a starting instance instance has timed out after {0} seconds.",
							this.m_configuration.GetInstanceGetTimeoutSeconds()));
				}
			}
			catch (Exception e)
			{
				instance = null;
				Library.Log.WriteException(
					"PrintShop Server could not create or find a free PrintShop Mail thread. The job cannot be executed.", e,
					System.Diagnostics.EventLogEntryType.Warning);
			}
			this.m_lockManager_Queueing.Unlock(guid);

			// The claim is given back whether or not an instance was found, keeping the counters
			// balanced; claimed stays false only if the claiming block threw first.
			if (claimed)
			{
				guid = this.m_lockManager_Instances.Lock();
				try { this.InstancesStartingClaimedCount--; }
				catch { }
				this.m_lockManager_Instances.Unlock(guid);
			}

			// count was taken on entry, so an instance added meanwhile by a creator thread raises
			// CountChanged with the new list size, outside any lock.
			if (count != this.List.Count)
			{
				// try raising the event without locking first
				if (this.CountChanged != null)
					this.CountChanged.Invoke(this.List.Count);
			}

			return instance;
		}

		/// <summary>
		/// Among unassigned instances it prefers one whose open document is matchDocument and
		/// unchanged on disk, then one with no document, then one with another document; within
		/// each group a non-terminating instance beats a terminating one. The pick is marked
		/// Assigned with OwnerID set before the lock is released, so no other scan can take it.
		/// </summary>
		private bool tryGetInstance(Guid clientID, string matchDocument, out PsmInstance instance)
		{
			instance = null;

			Guid guid = this.m_lockManager_Instances.Lock();
			try
			{
				PsmInstance instanceFreeWithOtherDocument = null;
				PsmInstance instanceFreeWithNoDocument = null;
				PsmInstance instanceFreeWithMatchingDocument_UnmodifiedSinceOpen = null;
				int freeCount = 0;
				int count = 0;

				try
				{
					// Both sides are lower-cased with backslashes turned into slashes, so X\Y.DOC
					// and x/y.doc match; a null matchDocument throws here and is logged by the
					// catch below.
					matchDocument = matchDocument.ToLower().Replace("\\", "/");
					for (int i = 0; i < this.Count; i++)
					{
						try
						{
							if (this[i] != null)
							{
								count++;
								if (!this[i].Assigned)
								{
									freeCount++;
									string instanceDoc = this[i].DocumentPath.ToLower().Replace("\\", "/").Trim();
									if (instanceDoc != string.Empty && instanceDoc == matchDocument)
									{
										// A further matching instance only replaces the current
										// pick when the pick is terminating and it is not;
										// otherwise it falls through and counts as an instance
										// with another document.
										if (instanceFreeWithMatchingDocument_UnmodifiedSinceOpen == null ||
											(instanceFreeWithMatchingDocument_UnmodifiedSinceOpen.Terminating && !this[i].Terminating))
										{
											FileInfo fi = new FileInfo(instanceDoc);
											// The document counts as unchanged only if the floor
											// of the time difference in seconds is zero. Example:
											// file newer by 0.4 s gives floor 0, unchanged; older
											// by 0.4 s gives floor -1, changed, so the document is
											// closed and the instance becomes a no-document
											// candidate.
											if (!fi.Exists || ((int)System.Math.Floor(((fi.LastWriteTime - this[i].DocumentFileLastWriteTime).TotalSeconds))) != 0)
											{
												this[i].CloseDocument();

												if (instanceFreeWithNoDocument == null || (instanceFreeWithNoDocument.Terminating && !this[i].Terminating))
													instanceFreeWithNoDocument = this[i];
											}
											else
											{
												instanceFreeWithMatchingDocument_UnmodifiedSinceOpen = this[i];
											}
											continue;
										}
									}
									if (instanceDoc == string.Empty)
									{
										if (instanceFreeWithNoDocument == null || (instanceFreeWithNoDocument.Terminating && !this[i].Terminating))
										{
											instanceFreeWithNoDocument = this[i];
											continue;
										}
									}
									if (instanceFreeWithOtherDocument == null || (instanceFreeWithOtherDocument.Terminating && !this[i].Terminating))
										instanceFreeWithOtherDocument = this[i];
								}
							}
						}
						catch (Exception e)
						{
							Library.Log.WriteException(
								"PrintShop Server has detected a corrupt PrintShop Mail thread. The thread will now be terminated and replaced by new a instance.", e,
								System.Diagnostics.EventLogEntryType.Warning);

							// A failing entry is disposed and removed, then the lock is released
							// before the recursive call, which locks again and rescans the
							// shortened list.
							PsmInstance badInstance = null;
							try
							{
								badInstance = this[i];
								badInstance.Dispose();
								badInstance = null;
							}
							catch { }

							try { this.RemoveAt(i); }
							catch { }

							m_lockManager_Instances.Unlock(guid);
							return tryGetInstance(clientID, matchDocument, out instance);
						}
					}

					if (instanceFreeWithMatchingDocument_UnmodifiedSinceOpen != null)
						instance = instanceFreeWithMatchingDocument_UnmodifiedSinceOpen;
					else if (instanceFreeWithNoDocument != null)
						instance = instanceFreeWithNoDocument;
					else if (instanceFreeWithOtherDocument != null)
						instance = instanceFreeWithOtherDocument;

					// A pick that was scheduled for termination is revived before being handed
					// out.
					if (instance != null && instance.Terminating)
						instance.Revive();
				}
				catch (Exception e)
				{
					Library.Log.WriteException(
						"An error occurred while getting a PrintShop Mail instance in PrintShop Server.", e);
					instance = null;
				}

				try
				{
					// If the pick is already Assigned or Busy, the error is logged and null is
					// returned instead.
					if (instance != null)
					{
						if (instance.Assigned)
							throw new Exception("The program is about to return a PrintShop Mail instance that is already assigned. This is incorrect.");
						if (instance.Busy)
							throw new Exception("The program is about to return a busy PrintShop Mail instance as if it were free. This is incorrect.");

						instance.OwnerID = clientID;
						instance.Assigned = true;
					}
				}
				catch (Exception e)
				{
					Library.Log.WriteException(
						"An error occurred while getting a PrintShop Mail instance in PrintShop Server.", e);
					instance = null;
				}
			}
			catch (Exception e)
			{
				Library.Log.WriteException(
						"An error occurred while locking for instances in PrintShop Server.", e);
			}
			this.m_lockManager_Instances.Unlock(guid);

			try
			{
				// The liveness check runs outside the lock; a dead instance is removed under the lock
				// and the search repeats, which can recurse as many times as instances fail.
				if (instance != null && !instance.IsAliveAndKicking)
				{
					Library.Log.Write(
						"A PrintShop Mail instance is not responding. PrintShop Server will terminate the instance.",
						System.Diagnostics.EventLogEntryType.Error, EventId.PSS_PsmInstanceNotResponding);
					guid = this.m_lockManager_Instances.Lock();
					try
					{
						this.RemoveInstance(instance);
					}
					catch { }
					this.m_lockManager_Instances.Unlock(guid);
					try
					{
						instance.Released -= new PsmInstance.PsmInstanceEventHandler(PsmInstance_Released);
						instance.ReadyForTermination -= new PsmInstance.PsmInstanceEventHandler(PsmInstance_ReadyForTermination);
						instance.Dispose();
						instance = null;
					}
					catch { }

					return this.tryGetInstance(clientID, matchDocument, out instance);
				}
			}
			catch (Exception e)
			{
				Library.Log.WriteException(
					"An error occurred while terminating an unresponsive instance in PrintShop Server. The job cannot be executed.", e);
			}
			return (instance != null);
		}

		/// <summary>
		/// Counts free entries; the caller must already hold the instances lock, as FreeInstances
		/// does.
		/// </summary>
		private int freeInstances_getWithoutLocking
		{
			get
			{
				int k = 0;
				for (int i = 0; i < this.Count; i++)
					if (this[i] != null && !this[i].Assigned)
						k++;
				return k;
			}
		}

		public int FreeInstances
		{
			get
			{
				int k = 0;
				Guid guid = this.m_lockManager_Instances.Lock();
				k = this.freeInstances_getWithoutLocking;
				this.m_lockManager_Instances.Unlock(guid);
				return k;
			}
		}

		public int TrueInstances
		{
			get
			{
				int k = 0;
				Guid guid = this.m_lockManager_Instances.Lock();
				for (int i = 0; i < this.Count; i++)
					if (this[i] != null)
						k++;
				this.m_lockManager_Instances.Unlock(guid);
				return k;
			}
		}

		/// <summary>
		/// Thread entry point for background creation; no caller can catch here, so errors only go
		/// to the event log.
		/// </summary>
		private void createInstanceInThread()
		{
			try
			{
				this.addNewInstance(false);
			}
			catch (Exception e)
			{
				Library.Log.WriteException(
					"An error occurred while creating a PrintShop Mail instance asynchronuously.", e);
			}
		}

		/// <summary>
		/// InstancesStartingCount stays raised while the constructor runs so GetInstance callers
		/// can claim the instance; it is lowered in the same locked span that adds the instance, so
		/// a waiter sees it either as starting or as listed.
		/// </summary>
		private PsmInstance addNewInstance(bool assigned)
		{
			try
			{
				Guid guid = this.m_lockManager_Instances.Lock();
				this.InstancesStartingCount++;
				this.m_lockManager_Instances.Unlock(guid);


				PsmInstance instance;
				try
				{
					instance = new PsmInstance();
				}
				catch
				{
					// An instance that failed to start is no longer starting.
					guid = this.m_lockManager_Instances.Lock();
					this.InstancesStartingCount--;
					this.m_lockManager_Instances.Unlock(guid);
					throw;
				}

				// Locking again here because Visual Basic COM+ registered PrintShopMail Service Provider 
				// must not be accessed by more than one process under any circumstances!
				guid = this.m_lockManager_Instances.Lock();
				Exception registrationError = null;
				try
				{
					this.m_dongleID = instance.DongleID;
					instance.Assigned = assigned;
					instance.Released += new PsmInstance.PsmInstanceEventHandler(this.PsmInstance_Released);
					instance.ReadyForTermination += new PsmInstance.PsmInstanceEventHandler(this.PsmInstance_ReadyForTermination);
					this.List.Add(instance);
				}
				catch (Exception e) { registrationError = e; }
				this.InstancesStartingCount--;
				try
				{
					instance.WaitForMaidenAssignment();
				}
				catch { }
				this.m_lockManager_Instances.Unlock(guid);

				// An instance that could not be registered is ended, and its error goes to the caller.
				if (registrationError != null)
				{
					instance.Dispose();
					throw registrationError;
				}
				return instance;
			}
			catch (Exception e) { throw e; }
		}

		/// <summary>
		/// Frees the instance under the lock and, if the non-terminating count, this instance
		/// included, exceeds the minimum, schedules it for termination. Example: minimum 2 and 3
		/// live instances gives 3 &gt; 2, so it is scheduled; with 2 it stays.
		/// </summary>
		private void PsmInstance_Released(PsmInstance instance)
		{
			Guid guid = this.m_lockManager_Instances.Lock();
			try
			{
				instance.Assigned = false;
				int count = 0;
				foreach (PsmInstance i in this)
					if (i != null && !i.Terminating)
						count++;

				if (count > this.m_configuration.GetThreadCountMin())
					instance.ScheduleForTermination();
			}
			catch (Exception e)
			{
				Library.Log.WriteException(
					"An error occurred while releasing a PrintShop Mail instance in PrintShop Server.", e);
			}
			this.m_lockManager_Instances.Unlock(guid);
		}

		/// <summary>
		/// Removes the instance only if it is still flagged Terminating when this runs; one whose
		/// flag was cleared meanwhile stays in the list.
		/// </summary>
		private void PsmInstance_ReadyForTermination(PsmInstance instance)
		{
			int count = this.List.Count;
			Guid guid = this.m_lockManager_Instances.Lock();
			
			try
			{
				if (instance.Terminating)
					this.RemoveInstance(instance);
			}
			catch {}
			
			this.m_lockManager_Instances.Unlock(guid);

			if (count != this.List.Count)
			{
				// try raising the event without locking first
				if (this.CountChanged != null)
					this.CountChanged.Invoke(this.List.Count);
			}
		}

		/// <summary>
		/// Takes no lock itself; tryGetInstance and PsmInstance_ReadyForTermination call it under
		/// the instances lock, Stop calls it without. Each step swallows its own failure so the
		/// later steps still run.
		/// </summary>
		public void RemoveInstance(PsmInstance instance)
		{
			try
			{
				try
				{
					instance.Released -= new PsmInstance.PsmInstanceEventHandler(this.PsmInstance_Released);
					instance.ReadyForTermination -= new PsmInstance.PsmInstanceEventHandler(this.PsmInstance_ReadyForTermination);
				}
				catch { }

				try
				{
					List.Remove(instance);
				}
				catch { }

				try
				{
					instance.Dispose();
				}
				catch {}
				instance = null;

				int count = 0;
				foreach (PsmInstance i in this)
					if (i != null && !i.Terminating)
						count++;
				
				// Refills toward the minimum in the background at below-normal priority, only
				// while Running; Stop clears Running first so its removals create nothing.
				if (this.Running && count < this.m_configuration.GetThreadCountMin())
				{
					Thread createInstanceThread = new Thread(new ThreadStart(this.createInstanceInThread));
					createInstanceThread.Priority = ThreadPriority.BelowNormal;
					createInstanceThread.Start();
				}
			}
			catch (Exception e) 
			{
				Library.Log.WriteException(
					"An error occurred while creating a removing a PrintShop Mail instance in PrintShop Server.", e);
			}
		}

		public event GLOBALS.CountChangedEventHandler CountChanged;

		/// <summary>
		/// Sets Running before any work, then creates the configured minimum of instances
		/// synchronously on the calling thread; any failure, including from the automation object,
		/// is logged and returns false.
		/// </summary>
		public bool Start()
		{
			this.m_running = true;
			try
			{
				this.versions = new XmlDocument();
				if (PsmInstances.loadVersions)
				{
					PrintShopMail60.AutomatedPrintingClass automatedPrinting = new PrintShopMail60.AutomatedPrintingClass();
					this.m_dongleID = automatedPrinting.DongleID;
					this.m_documentSchemaVersion = automatedPrinting.DocumentSchemaVersion;
					this.versions.LoadXml(automatedPrinting.Versions);
					automatedPrinting = null;

					GC.Collect();
				}
				else
				{
					this.m_documentSchemaVersion = "6.1.0";
				}

				// Create the first thread in the main thread.
				for (int i = 0; i < this.m_configuration.GetThreadCountMin(); i++)
				{
					this.addNewInstance(false);
				}

				return true;
			}
			catch (Exception e)
			{
				Library.Log.WriteException(
						"Failed to start any PrintShop Mail Instances. PrintShop Mail might have been (re)moved or unregistered, or the Service might have insufficient rights to access the application.", e);
				return false;
			}
		}

		public void Stop()
		{
			this.m_running = false;

			// Delete them in the main thread.
			while (this.Count>0)
			{
				// Each pass ends the loop once every remaining entry is null; otherwise it removes
				// the first entry and checks again.
				PsmInstance remaining = null;
				for (int i = 0; i < this.Count; i++)
				{
					remaining = this[i];
					if (remaining != null) break;
				}
				if (remaining == null) break;

				this.RemoveInstance(this[0]);
			}

			foreach (PsmInstance instance in this)
				this.RemoveInstance(instance);

			this.Clear();
			// Get rid of unused managed memory.
			GC.Collect();
		}
	}
}
