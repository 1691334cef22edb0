// Stand-in for the simulator's baseboard (a device), run with mono.
//
//   mono Baseboard.exe <main port> <service port> <serial number>
//     Listens on 127.0.0.1 at both ports and answers the unit's requests: 6/20 with 6/21 and the
//     serial number; 24/42 with 24/43 and the six custom settings bytes it holds (each 16-bit
//     field 0x7FFF, unset, until 24/44 stores new ones); the reboot request 6/10 by dropping its
//     connections and answering nothing for a few seconds. It prints each request it handles.
//
//   mono Baseboard.exe shutdown <listener port> fast-shutdown-safe|<shutdown source byte>
//     Acts as the board asking the unit to shut down: sends 18/45 (and prints the 18/46 reply)
//     or 18/36 with the shutdown source.
//
// The unit's frames are "SAPSPROTOCOL://", a 2-byte big-endian length, the packet and the length
// again; the board's frames are the same without the prefix. The length counts the packet and
// the four length bytes. A packet is a 7-byte header (2-byte big-endian data length, counter,
// revision, message type, class id, message id) and its data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Baseboard
{
    class Program
    {
        const string Prefix = "SAPSPROTOCOL://";
        const int RebootSeconds = 3;

        static readonly object sync = new object();
        static readonly List<TcpClient> connections = new List<TcpClient>();
        static readonly ManualResetEvent rebootRequested = new ManualResetEvent(false);
        static string serialNumber;
        static byte[] customSettings = { 0xFF, 0x7F, 0xFF, 0x7F, 0xFF, 0x7F };

        static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "shutdown")
            {
                return AskForShutdown(int.Parse(args[1]), args[2]);
            }
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Baseboard.exe <main port> <service port> <serial number>");
                Console.Error.WriteLine("       Baseboard.exe shutdown <listener port> fast-shutdown-safe|<shutdown source byte>");
                return 2;
            }

            serialNumber = args[2];
            int[] ports = { int.Parse(args[0]), int.Parse(args[1]) };
            while (true)
            {
                TcpListener[] listeners = ports.Select(port => new TcpListener(IPAddress.Loopback, port)).ToArray();
                foreach (TcpListener listener in listeners)
                {
                    listener.Start();
                    new Thread(() => Accept(listener)) { IsBackground = true }.Start();
                }
                Console.WriteLine("listening on {0}", string.Join(" and ", ports));

                rebootRequested.WaitOne();
                rebootRequested.Reset();
                foreach (TcpListener listener in listeners)
                {
                    listener.Stop();
                }
                lock (sync)
                {
                    connections.ForEach(connection => connection.Close());
                    connections.Clear();
                }
                Console.WriteLine("rebooting");
                Thread.Sleep(RebootSeconds * 1000);
            }
        }

        static void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient connection;
                try
                {
                    connection = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return; // stopped for a reboot
                }
                lock (sync)
                {
                    connections.Add(connection);
                }
                new Thread(() => Serve(connection)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient connection)
        {
            try
            {
                NetworkStream stream = connection.GetStream();
                byte[] packet;
                while ((packet = ReadFrame(stream, true)) != null)
                {
                    Handle(packet, stream);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // connection closed
            }
            finally
            {
                connection.Close();
            }
        }

        static void Handle(byte[] packet, NetworkStream stream)
        {
            byte classId = packet[5], msgId = packet[6];
            byte[] data = packet.Skip(7).ToArray();
            Console.WriteLine("request {0}/{1} data {2}", classId, msgId, BitConverter.ToString(data));

            if (classId == 6 && msgId == 20)
            {
                WriteFrame(stream, 6, 21, Encoding.ASCII.GetBytes(serialNumber));
            }
            else if (classId == 24 && msgId == 42)
            {
                lock (sync)
                {
                    WriteFrame(stream, 24, 43, customSettings);
                }
            }
            else if (classId == 24 && msgId == 44 && data.Length == 6)
            {
                lock (sync)
                {
                    customSettings = data;
                }
            }
            else if (classId == 6 && msgId == 10)
            {
                rebootRequested.Set();
            }
        }

        static int AskForShutdown(int port, string request)
        {
            using (TcpClient connection = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = connection.GetStream();
                if (request == "fast-shutdown-safe")
                {
                    WriteFrame(stream, 18, 45, new byte[0]);
                    byte[] reply = ReadFrame(stream, true);
                    if (reply == null)
                    {
                        Console.WriteLine("no reply");
                        return 1;
                    }
                    Console.WriteLine("reply {0}/{1} data {2}", reply[5], reply[6], BitConverter.ToString(reply, 7));
                }
                else
                {
                    WriteFrame(stream, 18, 36, new byte[] { byte.Parse(request) });
                    Console.WriteLine("sent 18/36 data {0}", request);
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads one frame, with or without the prefix; null when the connection closed first.
        /// Returns the packet of a frame whose trailing length matches, and skips any other.
        /// </summary>
        static byte[] ReadFrame(Stream stream, bool prefixed)
        {
            while (true)
            {
                if (prefixed && ReadExactly(stream, Prefix.Length) == null)
                {
                    return null;
                }
                byte[] lengthBytes = ReadExactly(stream, 2);
                if (lengthBytes == null)
                {
                    return null;
                }
                int length = lengthBytes[0] << 8 | lengthBytes[1];
                byte[] rest = length < 11 ? null : ReadExactly(stream, length - 2);
                if (rest == null)
                {
                    return null;
                }
                if ((rest[length - 4] << 8 | rest[length - 3]) == length)
                {
                    return rest.Take(length - 4).ToArray();
                }
            }
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                {
                    return null;
                }
            }
            return buffer;
        }

        static void WriteFrame(Stream stream, byte classId, byte msgId, byte[] data)
        {
            int length = 7 + data.Length + 4;
            List<byte> frame = new List<byte> { (byte)(length >> 8), (byte)length };
            frame.AddRange(new byte[] { (byte)(data.Length >> 8), (byte)data.Length, 1, 0, 0, classId, msgId });
            frame.AddRange(data);
            frame.Add((byte)(length >> 8));
            frame.Add((byte)length);
            stream.Write(frame.ToArray(), 0, frame.Count);
        }
    }
}
