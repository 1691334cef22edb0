using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Configuration;
using System.Text;
using System.Threading;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting;
using System.Collections;
using System.Collections.Generic;

namespace UpdateService
{

    /// <summary>
    /// Raises PropertyChanged with event names such as "RemotingStarted" rather than property
    /// names, and Service1 switches on those strings.
    /// </summary>
    class Server : INotifyPropertyChanged
    {
        /// <summary>
        /// Volatile so that the alive thread sees the flag written by Abort on another thread.
        /// </summary>
        private volatile bool _ShouldStop;

        TcpChannel channel;
        string m_LastError;
        UdpClient udpClient;
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Failures are not thrown. The message is kept for getLastError and
        /// "RemotingErrorOccurred" is raised.
        /// </summary>
        public void startRemoting(int port)
        {

            // Configure remoting
            try
            {
                // define the binary formatter which is necesary
                BinaryServerFormatterSinkProvider binaryProvider = new BinaryServerFormatterSinkProvider();

                // create new client ip server sink provider
                ClientIPServerSinkProvider clientProvider = new ClientIPServerSinkProvider();
                // chain it with the binary formatter
                clientProvider.Next = binaryProvider;

                // define Properties indicating at which port to listen
                Hashtable props = new Hashtable();
                props["port"] = port;
                // create a new Tcp channel
                channel = new TcpChannel(props, null, clientProvider);

                // This call tell .NET to register the channel at the current application domain;
                // by registering the channel we can instantiate the object which is registered to it
                // and comunicate with is directly
                ChannelServices.RegisterChannel(channel, false);
                // Register a new singleton type
                RemotingConfiguration.RegisterWellKnownServiceType(Type.GetType("UpdateService.ServerObject"), "UpdateService", WellKnownObjectMode.Singleton);

                // Register a new singlecall type, one instance is created per call,useful to handle multiple request at a time
                RemotingConfiguration.RegisterWellKnownServiceType(Type.GetType("UpdateService.TransferFileToFS"), "TransferFileToFS", WellKnownObjectMode.SingleCall);
                NotifyPropertyChanged("RemotingStarted");
            }
            catch (Exception e)
            {
                m_LastError = e.Message;
                NotifyPropertyChanged("RemotingErrorOccurred");

            }
        }

        public string getLastError
        {
            get
            {
                return m_LastError;
            }
        }


        /// <summary>
        /// Runs on its own thread until Abort. Abort closes the socket so that the blocking Receive
        /// throws, and the flag then ends the loop.
        /// </summary>
        public void RespondToAliveRequests()
        {
            try
            {

                // Setup socket 
                udpClient = new UdpClient(Convert.ToInt32(ConfigurationManager.AppSettings.Get("BroadCastReceivePort")));
                Byte[] sendBytes = Encoding.ASCII.GetBytes(Dns.GetHostEntry("localhost").HostName);
                List<IPAddress> alreadyResponded = new List<IPAddress>();

                while (!_ShouldStop)
                {
                    // Wait for alive check from SAPS_Server
                    try
                    {
                        // wait for package
                        IPEndPoint RemoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
                        Byte[] receiveBytes = udpClient.Receive(ref RemoteIpEndPoint);
                        // Only this exact ASCII text gets a reply, and the comparison is
                        // case-sensitive.
                        if (Encoding.ASCII.GetString(receiveBytes).Equals("ANY_SAPS_UPDATESERVICE?"))
                        {
                            // send message
                            RemoteIpEndPoint.Port = Convert.ToInt32(ConfigurationManager.AppSettings.Get("BroadCastResponsePort"));
                            udpClient.Send(sendBytes, sendBytes.Length, RemoteIpEndPoint);

                            // Each address is kept once, so every peer gets exactly one removal
                            // message on shutdown.
                            bool found = false;
                            // add to list if not there
                            foreach (var a in alreadyResponded)
                            {
                                if (a.Equals(RemoteIpEndPoint.Address))
                                {
                                    found = true;
                                    break;
                                }

                            }
                            if (!found)
                            {
                                alreadyResponded.Add(RemoteIpEndPoint.Address);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // After Abort, the exception from the closed socket is expected and stays
                        // silent.
                        if (!_ShouldStop)
                        {
                            System.Console.WriteLine(e.Message);
                        }
                    }
                    Thread.Sleep(50);
                }

                // send out removal messages
                foreach (var a in alreadyResponded)
                {
                    byte[] removalBytes = Encoding.ASCII.GetBytes(Dns.GetHostEntry("localhost").HostName + ":REMOVE");
                    IPEndPoint iepRem = new IPEndPoint(a, Convert.ToInt32(ConfigurationManager.AppSettings.Get("BroadCastResponsePort")));
                    // Abort has closed udpClient to end the wait for requests
                    using (UdpClient removalClient = new UdpClient())
                    {
                        removalClient.Send(removalBytes, removalBytes.Length, iepRem);
                    }
                }
                udpClient.Close();
            }
            catch (Exception e)
            {
                ServerObject.Log(e.ToString());
            }
        }


        public void Abort()
        {
            // The flag is set before the socket is closed, so the loop treats the resulting
            // exception as a stop request.
            _ShouldStop = true;
            udpClient.Close();
            ChannelServices.UnregisterChannel(channel);
        }
    }
}
