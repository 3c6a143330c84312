using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

using PrintShopServer.Monitoring.Remoting;

namespace PrintShopServer.Monitoring.Remoting
{
    public class RemotingClient
    {
        private IpcClientChannel m_clientChannel;

        /// <summary>
        /// Reading this property starts the client if needed, so the channel it returns is never
        /// null.
        /// </summary>
        public IpcClientChannel ClientChanel
        {
            get
            {
                Start();
                return m_clientChannel;
            }
        }

        private void prepare()
        {
            m_clientChannel = new IpcClientChannel();
            // The channel is registered until Stop unregisters it; the Monitor client type once per
            // process.
            ChannelServices.RegisterChannel(m_clientChannel, false);
            WellKnownClientTypeEntry wk = new WellKnownClientTypeEntry(typeof(Monitor), "ipc://localhost:9355/Monitor.rem");
            if (RemotingConfiguration.IsWellKnownClientType(typeof(Monitor)) == null)
                RemotingConfiguration.RegisterWellKnownClientType(wk);
        }

        public void Start()
        {
            if (m_clientChannel == null)
            {
                prepare();
            }
        }

        public void Stop()
        {
            // The channel is unregistered, so a later Start registers a new one.
            if (m_clientChannel != null)
                ChannelServices.UnregisterChannel(m_clientChannel);
            m_clientChannel = null;
        }
    }
}
