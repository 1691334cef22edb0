using System;
using System.IO;
using System.Net;
using Lleap.Simulator.Update.Common;

namespace UpdateService
{
    /// <summary>
    /// The simulator's main board, reached through BaseboardClient on its main port.
    /// </summary>
    class MainBoard
    {
        /// <summary>
        /// Class and message id of the reboot request.
        /// </summary>
        const byte REBOOT_CLASS_ID = 6;
        const byte REBOOT_MSG_ID = 10;

        /// <summary>
        /// Longest wait for the board to come back from a reboot.
        /// </summary>
        const int REBOOT_TIMEOUT_MINUTES = 5;

        IPAddress m_IPAddress;
        int m_MainPort;
        bool m_WaitUntilRebooted;

        /// <summary>
        /// The service and bootloader ports are not used by a reboot.
        /// </summary>
        public MainBoard(IPAddress ipAddress, int mainPort, int servicePort, int bootloaderPort, bool waitUntilRebooted)
        {
            m_IPAddress = ipAddress;
            m_MainPort = mainPort;
            m_WaitUntilRebooted = waitUntilRebooted;
        }

        /// <summary>
        /// Asks the board to reboot; when waiting, returns once the board takes a connection again.
        /// </summary>
        public void Reboot()
        {
            BaseboardClient client = BaseboardClient.Instance;
            if (!client.MakeConnection(m_IPAddress, m_MainPort))
            {
                throw new Exception("No connection to baseboard");
            }

            client.WriteToStream(new DataPacket(1, 0, REBOOT_CLASS_ID, REBOOT_MSG_ID, new byte[0]));
            Log.Info("Baseboard reboot requested");

            if (m_WaitUntilRebooted)
            {
                DateTime deadline = DateTime.Now.AddMinutes(REBOOT_TIMEOUT_MINUTES);

                // The board drops the connection when it goes down...
                while (client.isConnected && DateTime.Now < deadline)
                {
                    try
                    {
                        if (client.ReadRawTCPFromStream(1000).Length == 0)
                        {
                            break;
                        }
                    }
                    catch (IOException)
                    {
                        // read timeout, or the connection was reset
                    }
                }
                client.Disconnect();

                // ...and is back once it takes a connection again.
                while (!client.MakeConnection(m_IPAddress, m_MainPort))
                {
                    if (DateTime.Now > deadline)
                    {
                        throw new TimeoutException("Baseboard did not come back from reboot");
                    }
                }
                Log.Info("Baseboard is back from reboot");
            }
            client.Disconnect();
        }
    }
}
