using System.IO;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;

namespace UpdateService
{
    /// <summary>
    /// Puts the IP address of the calling client in the CallContext ("ClientIPAddress") for the
    /// remoted object, then hands the message on to the next sink.
    /// </summary>
    public class ClientIPServerSink : BaseChannelSinkWithProperties, IServerChannelSink
    {
        /// <summary>
        /// Next sink in the chain. It is null when this sink is last.
        /// </summary>
        IServerChannelSink _nextSink;

        public ClientIPServerSink(IServerChannelSink nextSink)
        {
            _nextSink = nextSink;
        }

        public IServerChannelSink NextChannelSink
        {
            get { return _nextSink; }
        }

        public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream,
            out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            CallContext.SetData("ClientIPAddress", requestHeaders[CommonTransportKeys.IPAddress] as IPAddress);

            if (_nextSink != null)
            {
                return _nextSink.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
            }

            // Last in the chain: the message ends here, with nothing to answer.
            responseMsg = null;
            responseHeaders = null;
            responseStream = null;
            return ServerProcessing.Complete;
        }

        /// <summary>
        /// This sink does not push itself on the stack; a response is passed on unchanged.
        /// </summary>
        public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
        {
            sinkStack.AsyncProcessResponse(msg, headers, stream);
        }

        /// <summary>
        /// The response stream is left to the sinks that serialize the response.
        /// </summary>
        public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
        {
            return null;
        }
    }
}
