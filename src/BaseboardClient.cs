/*
 * Keeps one shared TCP connection to the baseboard and moves framed packets over it.
 * MakeConnection calls ConnectBaseBoard repeatedly; that method starts an asynchronous connect,
 * and its callback publishes the NetworkStream and clears the connecting flag, with connectingLock
 * guarding the client and that flag. Once connected, WriteToStream sends a DataPacket wrapped in a
 * prefix and a leading and trailing 16-bit length. ReadFromStream and ReadMultipleFromStream
 * gather incoming bytes in inputList and cut frames out of it, so a partial frame can wait for a
 * later call. The raw methods skip all framing, and every read or write uses the stream directly,
 * so a connection must exist first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lleap.Simulator.Update.Common;

namespace UpdateService
{
    public sealed class BaseboardClient
    {
        /// <summary>
        /// The single instance, created with the class; the private constructor leaves Instance as
        /// the only way to reach it.
        /// </summary>
        static private readonly BaseboardClient instance = new BaseboardClient();

        IAsyncResult        m_AsyncResult;
        /// <summary>
        /// Receive buffer shared by the framed reads: bytes that do not yet make a whole frame wait
        /// here for a later call.
        /// </summary>
        List<byte>          inputList;
        TcpClient           m_TcpClient;
        NetworkStream       m_NetworkStream;
        /// <summary>
        /// True from BeginConnect until tcpConnectionCallBack runs, so ConnectBaseBoard does not
        /// start a second connect meanwhile; it is read and written under connectingLock.
        /// </summary>
        static bool         m_Connecting = false;
        int _port;
        /// <summary>
        /// Set from outside to end the retry loop in MakeConnection early; nothing here resets it.
        /// </summary>
        public static bool abortedOperations = false;
        /// <summary>
        /// Fifteen ASCII bytes placed before each frame that WriteToStream sends; the read methods
        /// do not expect them on incoming data.
        /// </summary>
        byte[] preHeader;

        private object connectingLock = new object();

        BaseboardClient()
        {
            inputList = new List<byte>();
            preHeader = System.Text.Encoding.ASCII.GetBytes("SAPSPROTOCOL://");
        }

        public static BaseboardClient Instance
        {
            get { return instance; }
        }

        public bool DataAvailable
        {
            get
            {
                // No stream exists until a connect has completed, nor after Disconnect.
                if (m_NetworkStream == null) return false;
                return m_NetworkStream.DataAvailable;
            }
        }

        /// <summary>
        /// Makes up to five connect attempts and stops as soon as isConnected is true or
        /// abortedOperations is set. An attempt can wait about 1.1 s (1000 ms inside
        /// ConnectBaseBoard plus 100 ms here), so a call that keeps failing takes roughly 5.5 s.
        /// </summary>
        public bool MakeConnection(IPAddress address, int port)
        {
            int retries = 0;
            do
            {
                ConnectBaseBoard(address, port);
                Thread.Sleep(100);
                retries++;
            } while ((retries < 5) && (!isConnected) && !abortedOperations);
      
            // After failing, the client is closed and dropped so isConnected reports false until a
            // new attempt.
            if (!isConnected)
            {
                lock (connectingLock)
                {
                    m_TcpClient?.Close();
                    m_TcpClient = null;
                }
            }

            return isConnected;
        }

        /// <summary>
        /// Called when BeginConnect completes. On success it publishes the stream that every read
        /// and write uses; a failed connect is only logged and leaves m_NetworkStream as it was.
        /// The connecting flag is cleared in every case, so the next ConnectBaseBoard can start a
        /// new attempt.
        /// </summary>
        private void tcpConnectionCallBack(IAsyncResult asyncResult)
        {
            if (asyncResult.AsyncState != null)
            {
                TcpClient tClient = (TcpClient)asyncResult.AsyncState;
                try
                {
                    tClient.EndConnect(asyncResult);
                    m_NetworkStream = tClient.GetStream();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error in EndConnect");
                    Console.WriteLine(ex.Message);
                }
            }
            else
            {
                Log.Error("AsyncState is null");
            }
            lock (connectingLock)
            {
                m_Connecting = false;
            }
        }

        /// <summary>
        /// Starts one asynchronous connect unless one is pending or the client is already
        /// connected. The port is recorded before any check, so Port reflects the last request even
        /// when no connect starts. The 1000 ms sleep gives the callback time to finish before
        /// MakeConnection checks isConnected; the connect itself is not awaited.
        /// </summary>
        public void ConnectBaseBoard(IPAddress ipadress, int port)
        {
            lock (connectingLock)
            {
                _port = port;
                if (m_Connecting)
                {
                    Log.Info("Already connecting");
                    Thread.Sleep(100);
                    return;
                }
            }
            if( !isConnected)
            {
                lock (connectingLock)
                {
                    // Any earlier TcpClient is closed and replaced.
                    m_TcpClient?.Close();
                    m_TcpClient = new TcpClient();
                    m_Connecting = true;
                    // The client is passed as the async state, so the callback ends the connect on
                    // this same client even if m_TcpClient is replaced later.
                    m_AsyncResult = m_TcpClient.BeginConnect(ipadress, port, new AsyncCallback(tcpConnectionCallBack), m_TcpClient);
                }
                Thread.Sleep(1000);
            }
        }

        public int Port
        {
            get
            {
                return _port;
            }
        }

        public bool isConnected
        {
            get
            {
                lock (connectingLock)
                {
                    // Connected reflects the last socket operation, so a peer that has gone away
                    // can still read as true until a read or write fails.
                    if (m_TcpClient == null)
                        return false;
                    return m_TcpClient.Connected;
                }
            }
        }

        /// <summary>
        /// Drops both the client and the stream, so DataAvailable and isConnected report false
        /// afterwards; a second call changes nothing more.
        /// </summary>
        public void Disconnect()
        {
            lock (connectingLock)
            {
                if (m_TcpClient != null)
                {
                    m_TcpClient.Close();
                    m_TcpClient = null;
                }
                m_NetworkStream = null;
            }
        }
        /// <summary>
        /// writes bytes to the stream. no crc or anything are added or checked.
        /// </summary>
        /// <param name="output"></param>
        public void WriteRawTCPToStream(byte[] output)
        {
            // On an I/O failure the connection is dropped before the exception is passed on, so
            // the caller has to reconnect before writing again.
            try
            {
                m_NetworkStream.Write(output, 0, output.Length);
            }
            catch (IOException ioexception)
            {
                Disconnect();
                throw ioexception;
            }
        }

        /// <summary>
        /// reads from the stream. assumes: entire answers fit into one tcp packet.
        /// no crc or class handling!
        /// </summary>
        public string ReadRawTCPFromStream(int timeout = 1000)
        {
            try
            {
                // A timeout of zero or less keeps whatever ReadTimeout the stream already had.
                if (timeout > 0)
                    this.m_NetworkStream.ReadTimeout = timeout;
                byte[] bytes = new byte[1024];
                // A single Read returns whatever has arrived, up to 1024 bytes, so a longer answer
                // is split across calls; zero bytes read gives an empty string.
                int bytesRead = m_NetworkStream.Read(bytes, 0, 1024);
                return Encoding.ASCII.GetString(bytes, 0, bytesRead);
            }
            catch (SocketException socketexception)
            {
                Disconnect();
                throw socketexception;
            }
        }
        /// <summary>
        /// Frame layout: the 15-byte prefix, a big-endian 16-bit length, the serialized packet,
        /// then the same length again. The length counts the packet plus both length fields but not
        /// the prefix. Example: a 10-byte packet gives length 14 (0x000E) and a 29-byte buffer,
        /// with the packet at bytes 17 to 26 and the trailing length at bytes 27 and 28.
        /// </summary>
        public void WriteToStream(DataPacket dataPacket)
        {
            byte[] packetdata = dataPacket.SerializePacket();
            uint length = (uint)(packetdata.Length + 4);
            // The limit is the largest value the 16-bit length fields can hold.
            if (length > 65535)
                throw new Exception("Serialized DataPacket is too long");
            byte[] data = new byte[length + preHeader.Length];
            preHeader.CopyTo(data, 0);
            data[preHeader.Length] = (byte)((length & 0xff00) >> 8);
            data[preHeader.Length+1] = (byte)(length & 0xff);
            packetdata.CopyTo(data, preHeader.Length+2);
            data[preHeader.Length + length - 2] = (byte)((length & 0xff00) >> 8);
            data[preHeader.Length + length - 1] = (byte)(length & 0xff);
            m_NetworkStream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Parses every complete frame in the buffer into pPacketList. A frame is a 16-bit length
        /// L, then sub-packets, then L again; each sub-packet starts with its own 16-bit count and
        /// takes that count plus 7 bytes. Example: bytes 00 0D, a 9-byte sub-packet starting 00 02,
        /// then 00 0D give L = 13 and one DataPacket built from bytes 2 to 10, ending with i = 13.
        /// </summary>
        public void ReadMultipleFromStream(int timeout, ref List<DataPacket> pPacketList)
        {
            ushort length = 0;
            int readlength = 0;
            byte[] data = new byte[4096];
            // Cleared first, so the list holds only the packets found by this call.
            pPacketList.Clear();

            m_NetworkStream.ReadTimeout = timeout;
            readlength = m_NetworkStream.Read(data, 0, data.Length);
            for (int i = 0; i < readlength; i++)
            {
                inputList.Add(data[i]);
            }
            // With two bytes or fewer buffered, nothing is parsed and the bytes stay for the next
            // call.
            if (inputList.Count > 2)
            {
                int i = 0;
                int lastcompletepacket = 0;
                while (i < inputList.Count)
                {
                    if (i + 2 > inputList.Count)
                    {
                        // On any malformed or truncated input the whole buffer is discarded, but
                        // packets already added stay in pPacketList.
                        inputList.Clear();
                        return;
                    }
                    length = (ushort)(inputList[i] << 8);
                    length += inputList[i + 1];
                    // A length under 5 cannot hold both length fields plus data, and a frame that
                    // runs past the buffered bytes is dropped rather than kept for more input.
                    if ((5 > length) || (i + length > inputList.Count))
                    {
                        inputList.Clear();
                        return;
                    }
                    ushort shouldBeLength = (ushort)(inputList[i + length - 2] << 8);
                    shouldBeLength += inputList[i + length - 1];
                    i += 2;
                    if (shouldBeLength == length)
                    {
                        // lastcompletepacket is where this frame began, so the loop stops at the
                        // frame's trailing length field.
                        while (i < (length + lastcompletepacket-2))
                        {
                            if (i + 2 > inputList.Count)
                            {
                                inputList.Clear();
                                return;
                            }
                            ushort datalength = (ushort)(inputList[i] << 8);
                            datalength += (inputList[i + 1]);
                            // Adding 7 to a ushort wraps for counts of 65529 or more, which the
                            // datalength < 7 test catches: 0xFFFB + 7 becomes 2.
                            datalength += 7;
                            if ((datalength < 7) || (i + datalength > inputList.Count))
                            {
                                inputList.Clear();
                                return;
                            }
                            data = new byte[datalength];
                            for (int j = 0; j < datalength; j++)
                                data[j] = inputList[i++];
                            pPacketList.Add(new DataPacket(data));
                        }
                        i += 2;
                        lastcompletepacket = i;
                    }
                    else
                    {
                        inputList.Clear();
                        return;
                    }
                }
                // The buffer is emptied even after clean parsing, so this method never carries a
                // partial frame over.
                inputList.Clear();
                return;
            }
        }

        /// <summary>
        /// Takes at most one frame off the front of the buffer. pDataPacket stays null when no
        /// complete, valid frame is there yet, and a frame longer than the buffer keeps its bytes
        /// for the next call. Unlike ReadMultipleFromStream, this hands the whole payload to one
        /// DataPacket without its two length fields, and it keeps any bytes after the frame.
        /// </summary>
        public void ReadFromStream(int timeout, ref DataPacket pDataPacket)
        {
            ushort length = 0;
            byte[] data = new byte[1024];
            pDataPacket = null;
            int readlength = 0;

            m_NetworkStream.ReadTimeout = timeout;
            // A whole frame left from an earlier read is taken without reading again
            if (inputList.Count <= 2 || inputList.Count < (inputList[0] << 8) + inputList[1])
                readlength = m_NetworkStream.Read(data, 0, data.Length);
            for (int i = 0; i < readlength; i++)
            {
                inputList.Add(data[i]);
            }
            if (inputList.Count > 2)
            {
                length = (ushort)(inputList[0] << 8);
                length += inputList[1];
                if (5 > length)
                {
                    inputList.Clear();
                    return;
                }
                if (length <= inputList.Count)
                {
                    // The payload is the L - 4 bytes between the two length fields; for L = 13
                    // that is bytes 2 to 10.
                    data = new byte[length - 4];
                    for (int i = 0; i < (length - 4); i++)
                    {
                        data[i] = inputList[2 + i];
                    }

                    ushort shouldBeLength = (ushort)((inputList[length - 2] << 8) + inputList[length - 1]);
                    if (shouldBeLength == length)
                    {
                        // Only this frame is removed, so a frame that follows stays buffered for
                        // the next call.
                        inputList.RemoveRange(0, length);
                        pDataPacket = new DataPacket(data);
                        // The frame is already removed when this throws, so the next call starts
                        // at the frame after it. Class 0x8D passes only with message IDs 0x01 to
                        // 0x04, 0x11 or 0x12.
                        if ((pDataPacket.getClassId == 0x8D) &&
                           !((pDataPacket.getMsgId == 0x01) || (pDataPacket.getMsgId == 0x02) || (pDataPacket.getMsgId == 0x03) || (pDataPacket.getMsgId == 0x04) || (pDataPacket.getMsgId == 0x11) || (pDataPacket.getMsgId == 0x12)))
                        {
                            throw new Exception("Some unspecified bus error occurred.");
                        }
                    } else {
                        // A trailing length that disagrees with the leading one drops every
                        // buffered byte.
                        inputList.Clear();
                    }
                }
            }
        }
    }
}
