/*
 * A remotable object (MarshalByRefObject) whose members forward counts and start, stop and
 * simulation requests to the shared PssSystemData state. AddSimulations enqueues an array entry by
 * entry, in order. CreateRemote asks the given IPC client channel for a message sink to a fixed
 * endpoint and returns a new Monitor.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using PrintShopServer.Diagnostics;

namespace PrintShopServer.Monitoring.Remoting
{
	public class Monitor : System.MarshalByRefObject
	{
		public Monitor()
		{
		}

		~Monitor()
		{
		}

		public int PswClients_Count
		{
			get
			{
				return PssSystemData.PswClients_Count;
			}
		}

		public void PswClients_Start()
		{
			PssSystemData.PswClients.Start();
		}

		public void PswClients_Stop()
		{
			PssSystemData.PswClients.Stop();
		}

		public int PsmInstances_Count
		{
			get
			{
				return PssSystemData.PsmInstances_Count;
			}
		}

		public void AddSimulation(ActionSimulationData simData)
		{
			PssSystemData.SimulationRequests_Enqueue(simData);
		}

		public void AddSimulations(ActionSimulationData[] simDataArray)
		{
			foreach (ActionSimulationData simData in simDataArray)
				this.AddSimulation(simData);
		}

		public static Monitor CreateRemote(System.Runtime.Remoting.Channels.Ipc.IpcClientChannel clientChannel)
		{
			string url;
			clientChannel.CreateMessageSink("ipc://localhost:9355/Monitor.rem", null, out url);
			return new Monitor();
		}
	}
}
