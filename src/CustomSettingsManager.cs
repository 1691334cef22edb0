/*
 * Reads and writes three simulator settings (age, skin tone and a gender flag) over the shared
 * BaseboardClient connection, as string maps. Each method first stops the server application, then
 * drops and reopens the connection to the given address and port. It then exchanges packets of
 * class 24 and disconnects. Both directions encode the values as 16-bit little-endian numbers,
 * with short.MaxValue meaning unset. The getter writes exactly the keys the setter reads, so its
 * map can be sent back unchanged. Failures are logged and reported as null or false rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Lleap.Simulator.Update.Common;

namespace UpdateService
{
    static class CustomSettingsManager
    {
        /// <summary>
        /// Gets the simulator custom settings.
        /// </summary>
        /// <param name="m_IPAdress">The m_ IP adress.</param>
        /// <param name="m_MainPort">The m_ main port.</param>
        public static Dictionary<string, string> GetSimulatorCustomSettings(IPAddress m_IPAdress, int m_MainPort)
        {
            // Returns null on any failure, and an empty map when the reply payload is shorter than
            // 6 bytes.
            try
            {
                SystemMonitor.ForceKillServerApp();
                Thread.Sleep(250);

                var client = BaseboardClient.Instance;
                // Disconnecting first forces a fresh connection rather than reusing whatever the
                // singleton client holds.
                client.Disconnect();
                if (!client.isConnected)
                {
                    client.ConnectBaseBoard(m_IPAdress, m_MainPort);
                }
                if (!client.isConnected)
                {
                    throw new Exception("No connection to baseboard");
                }

                // Message 42 with a single zero byte asks for the settings. The reply is expected
                // as message 43 of the same class.
                DataPacket dataPacket = new DataPacket(3, 0, 24, 42, new byte[1] { 0 });
                client.WriteToStream(dataPacket);

                Thread.Sleep(250);
                int tryOut = 0;
                dataPacket = null;
                // Each pass passes 2500 to ReadMultipleFromStream and swallows read exceptions.
                // Because tryOut is compared before it is incremented, the exception is thrown
                // after the sixth pass without a reply.
                while (true)
                {
                    try
                    {
                        List<DataPacket> packets = new List<DataPacket>();
                        BaseboardClient.Instance.ReadMultipleFromStream(2500, ref packets);
                        foreach( DataPacket packet in packets)
                        {
                            if (packet.getClassId == 24 && packet.getMsgId == 43)
                            {
                                dataPacket = packet;
                                break;
                            }
                        }

                        if (dataPacket != null)
                        { break; }
                    }
                    catch (Exception)
                    {
                    }

                    if (tryOut++ == 5)
                    {
                        throw new Exception("No response from baseboard");
                    }
                }
                if (dataPacket == null)
                {
                    return null;
                }

                var gotData = dataPacket.getData;
                Dictionary<string, string> map = new Dictionary<string, string>();
                // Example: bytes 02 00 19 00 FF 7F give isMale false (only 1 means male), age 25,
                // and the default skin tone 1, because 32767 marks the value as unset.
                if (gotData.Length >= 6)
                {
                    bool isMale = true;
                    int temp = gotData[0] | gotData[1] << 8;
                    if (temp != short.MaxValue)
                        isMale = temp == 1 ? true : false;

                    int ageYears = 40;
                    temp = gotData[2] | gotData[3] << 8;
                    if (temp != short.MaxValue)
                        ageYears = temp;

                    int skinTone = 1;
                    temp = gotData[4] | gotData[5] << 8;
                    if (temp != short.MaxValue)
                        skinTone = temp;

                    map["age"] = ageYears.ToString();
                    map["skinTone"] = skinTone.ToString();
                    // Gender is written as 1 for male and 2 otherwise, and the setter parses these
                    // codes straight into cManFuncsVer2.gender.
                    map["isMale"] = (isMale ? 0x01 : 0x02).ToString();
                }

                client.Disconnect();
                return map;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error getting simulator custom settings");

                // Cleanup closes an open connection so the next call starts from a disconnected
                // client.
                BaseboardClient client = BaseboardClient.Instance;
                if (client != null && client.isConnected)
                {
                    client.Disconnect();
                }
            }
            return null;

        }

        public static bool SetSimulatorCustomSettings(Dictionary<string, string> map, IPAddress m_IPAdress, int m_MainPort)
        {
            try
            {
                SystemMonitor.KillServerAppGently();
                Thread.Sleep(250);


                var client = BaseboardClient.Instance;
                client.Disconnect();
                if (!client.isConnected)
                {
                    client.ConnectBaseBoard(m_IPAdress, m_MainPort);
                }
                if (!client.isConnected)
                {
                    throw new Exception("No connection to baseboard");
                }


                cManFuncsVer2 cManFuncs = new cManFuncsVer2();

                // Keys missing from the map stay at short.MaxValue, the value the getter treats as
                // unset. A value that short.Parse rejects throws, and the method then returns
                // false.
                cManFuncs.gender = short.MaxValue;
                cManFuncs.ageYear = short.MaxValue;
                cManFuncs.skinTone = short.MaxValue;

                if (map.ContainsKey("age"))
                {
                    cManFuncs.ageYear = short.Parse(map["age"]);
                }
                if (map.ContainsKey("isMale"))
                {
                    cManFuncs.gender = short.Parse(map["isMale"]);
                }
                if (map.ContainsKey("skinTone"))
                {
                    cManFuncs.skinTone = short.Parse(map["skinTone"]);
                }

                byte[] serializeCManFuncsVer2 = cManFuncs.Serialize();
                // Message 44 carries the six serialized bytes. No reply is read, so true only
                // means the write did not throw. The 3 s sleep keeps the connection open after the
                // write.
                DataPacket packet = new DataPacket(1, 0, 24, 44, serializeCManFuncsVer2);

                client.WriteToStream(packet);

                Thread.Sleep(3000);

                client.Disconnect();
                return true;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error setting simulator custom settings");

                BaseboardClient client = BaseboardClient.Instance;
                if (client != null && client.isConnected)
                {
                    client.Disconnect();
                }
            }
            return false;
        }
    }
}
