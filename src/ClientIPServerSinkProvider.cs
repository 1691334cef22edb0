using System.Runtime.Remoting.Channels;

namespace UpdateService
{
    /// <summary>
    /// Remoting sink used to get the IP address of the calling client from the remoting object
    /// </summary>
    public class ClientIPServerSinkProvider : IServerChannelSinkProvider
    {
        #region IServerChannelSinkProvider Members

        /// <summary>
        /// Next provider in the chain. It is null when this provider is last.
        /// </summary>
        IServerChannelSinkProvider _nextProvider;

        public ClientIPServerSinkProvider()
        {
        }

        /// <summary>
        /// Gets or sets the next channel sink provider in the sink provider chain.
        /// </summary>
        public IServerChannelSinkProvider Next
        {
            get { return _nextProvider; }
            set { _nextProvider = value; }
        }

        /// <summary>
        /// Creates the sink chain that processes remoting client messages.
        /// </summary>
        /// <param name="channel">The channel that is associated with the sink returned from the method.</param>
        /// <returns>The first sink in a sink chain to process remoting client messages.</returns>
        public IServerChannelSink CreateSink(IChannelReceiver channel)
        {
            // With no next provider, the sink is built with a null next sink and ends the chain.
            IServerChannelSink nextSink = null;

            if (_nextProvider != null)
                nextSink = _nextProvider.CreateSink(channel);

            return new ClientIPServerSink(nextSink);
        }

        /// <summary>
        /// Returns the channel data for the associated <see cref="IServerChannelSinkProvider" /> implementation, which should always be null for the <see cref="ClientIPServerSinkProvider" /> sink provider.
        /// </summary>
        /// <param name="channelData">An <see cref="IChannelDataStore" /> object that the channel data is to be added to.</param>
        public void GetChannelData(IChannelDataStore channelData)
        {
        }

        #endregion
    }
}
