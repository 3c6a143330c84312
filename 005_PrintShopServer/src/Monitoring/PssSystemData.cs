/*
 * A static hub that holds the current PswClients and PsmInstances collections and two queues of
 * simulation data, and re-raises their count changes as its own static events. Listeners therefore
 * subscribe here once instead of to each collection. Assigning a collection property moves the
 * internal handler from the old object to the new one. The enqueue and dequeue helpers raise the
 * matching event with the new queue length after each change. The count properties return -1 while
 * no collection is assigned.
 */
using System;
using System.Collections.Generic;
using PrintShopServer.Diagnostics;
using PrintShopServer.PrintShopMail;
using PrintShopServer.PrintShopWeb;
using PrintShopServer.Threading;

namespace PrintShopServer.Monitoring
{
	public static class PssSystemData
	{
		public static event GLOBALS.CountChangedEventHandler PswClients_CountChanged;
		private static PswClients pswClients = null;
		public static PswClients PswClients
		{
			get
			{
				return pswClients;
			}
			set
			{
				// The handler is detached from the outgoing collection before the swap; otherwise
				// the old collection would keep forwarding its count changes here. A fresh
				// delegate removes the earlier one because delegates compare equal by target and
				// method.
				if (pswClients != null)
					pswClients.CountChanged -= new GLOBALS.CountChangedEventHandler(pswClients_OnCountChanged);

				pswClients = value;

				if (value != null)
					pswClients.CountChanged += new GLOBALS.CountChangedEventHandler(pswClients_OnCountChanged);
			}
		}
		public static int PswClients_Count
		{
			get
			{
				if (pswClients != null)
					return pswClients.Count;

				// Returning -1 keeps "no collection assigned" distinct from an assigned but empty
				// collection, which returns 0.
				return -1;
			}
		}
		private static void pswClients_OnCountChanged(int count)
		{
			if (PswClients_CountChanged != null)
				PswClients_CountChanged(PswClients_Count);
		}

		public static event GLOBALS.CountChangedEventHandler PsmInstances_CountChanged;
		private static PsmInstances psmInstances = null;
		public static PsmInstances PsmInstances
		{
			get
			{
				return psmInstances;
			}
			set
			{
				if (psmInstances != null)
					psmInstances.CountChanged -= new GLOBALS.CountChangedEventHandler(psmInstances_OnCountChanged);

				psmInstances = value;

				if (value != null)
					psmInstances.CountChanged += new GLOBALS.CountChangedEventHandler(psmInstances_OnCountChanged);
			}
		}
		public static int PsmInstances_Count
		{
			get
			{
				if (psmInstances != null)
					return psmInstances.Count;

				return -1;
			}
		}
		private static void psmInstances_OnCountChanged(int count)
		{
			if (PsmInstances_CountChanged != null)
				PsmInstances_CountChanged(psmInstances.Count);
		}

		/// <summary>
		/// Simulation requests are consumed in first-in, first-out order; every change to the queue
		/// goes through the enqueue and dequeue helpers so that the count event fires.
		/// </summary>
		private static Queue<ActionSimulationData> simulationRequestsQueue = new Queue<ActionSimulationData>();
		public static int SimulationRequests_Count
		{
			get { return simulationRequestsQueue.Count; }
		}
		public static event GLOBALS.CountChangedEventHandler SimulationRequests_CountChanged;
		public static void SimulationRequests_Enqueue(ActionSimulationData item)
		{
			simulationRequestsQueue.Enqueue(item);
			if (SimulationRequests_CountChanged != null)
				SimulationRequests_CountChanged(simulationRequestsQueue.Count);
		}
		public static ActionSimulationData SimulationRequests_Dequeue()
		{
			// Queue.Dequeue throws InvalidOperationException on an empty queue, and in that case
			// no event is raised, so callers check SimulationRequests_Count first.
			ActionSimulationData ret_val = simulationRequestsQueue.Dequeue();
			if (SimulationRequests_CountChanged != null)
				SimulationRequests_CountChanged(simulationRequestsQueue.Count);
			return ret_val;
		}

		private static Queue<ActionSimulationData> simulationResultsQueue = new Queue<ActionSimulationData>();
		public static int SimulationResults_Count
		{
			get { return simulationResultsQueue.Count; }
		}
		public static event GLOBALS.CountChangedEventHandler SimulationResults_CountChanged;
		public static void SimulationResults_Enqueue(ActionSimulationData item)
		{
			simulationResultsQueue.Enqueue(item);
			if (SimulationResults_CountChanged != null)
				SimulationResults_CountChanged(simulationResultsQueue.Count);
		}
		public static ActionSimulationData SimulationResults_Dequeue()
		{
			// Same contract as the request queue: an empty queue throws before the event, and on
			// success the event reports the length left after removal.
			ActionSimulationData ret_val = simulationResultsQueue.Dequeue();
			if (SimulationResults_CountChanged != null)
				SimulationResults_CountChanged(simulationResultsQueue.Count);
			return ret_val;
		}

		/// <summary>
		/// A plain static field with no change event; it starts as SimulationMode.None.
		/// </summary>
		public static SimulationMode SimulationMode = SimulationMode.None;
	}
}
