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
            // The channel and the Monitor client type are registered once per instance, until Stop
            // clears the channel.
            ChannelServices.RegisterChannel(m_clientChannel, false);
            WellKnownClientTypeEntry wk = new WellKnownClientTypeEntry(typeof(Monitor), "ipc://localhost:9355/Monitor.rem");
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
            // Only the field is cleared; the registered channel stays registered, and a later
            // Start registers a new one.
            m_clientChannel = null;
        }
    }
}
