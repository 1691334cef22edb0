/*
 * Represents one framed message exchanged with the baseboard and converts it to and from bytes. A
 * frame is a 7-byte header followed by the data. The header holds a 2-byte big-endian data length,
 * then counter, revision, message type, class ID and message ID. The two byte-array constructors
 * parse a frame, the second also reporting how many bytes it consumed, and SerializePacket builds
 * one.
 */
using System;
using System.Net.Sockets;

namespace UpdateService
{
    /// <summary>
    /// This is the class holding each packet received over TCP/IP connection.   
    /// </summary>
    public class DataPacket 
    {
        private byte m_Ctr;
        /// <summary>
        /// The revision is static, so all packets share it. Each parse overwrites it, and
        /// SerializePacket writes whichever revision was parsed last, or 0 before any parse.
        /// </summary>
        private static byte m_Revision;
        private byte m_TypeOfMessage;
        private byte m_ClassID;
        private byte m_MsgID;
        private byte[] m_Data;

        public byte getClassId { get { return m_ClassID; } }
        public byte getMsgId { get { return m_MsgID; } }
        public byte[] getData { get { return m_Data; } }

        /// <summary>
        /// Constructor to create a packet from all individual fields to send to remote host
        /// </summary>
        public DataPacket(byte pckCtr, byte messageType, byte ClassID, byte messageID, byte[] dataToSend) 
        {
            m_Ctr = pckCtr;
            m_TypeOfMessage = messageType;
            m_ClassID = ClassID;
            m_MsgID = messageID;
            m_Data = dataToSend;
        }

        /// <summary>
        /// Create packet from serialized received data
        /// </summary>
        public DataPacket(byte[] serializedString)
        {
            // Throws unless the buffer holds the whole header and the declared data. Bytes beyond
            // the frame are ignored. Example: leading bytes 01 2C declare 300 data bytes, so at
            // least 307 bytes are needed.
            if (serializedString.Length >= 7) // header length
            {
                UInt16 dataLength = (ushort)(serializedString[0] << 8);
                dataLength += serializedString[1];

                if (serializedString.Length < 7 + dataLength)
                {
                    throw new Exception("Incomplete DataPacket received");
                }

                m_Ctr = serializedString[2];
                m_Revision = serializedString[3];
                m_TypeOfMessage = serializedString[4];
                m_ClassID = serializedString[5];
                m_MsgID = serializedString[6];

                m_Data = new byte[dataLength];
                for (int i = 0; i < dataLength; i++)
                {
                    m_Data[i] = serializedString[i + 7];
                }
            }
            else
            {
                throw new Exception("Incomplete DataPacket received");   
            }
        }

        /// <summary>
        /// Same parse, but bytesUsed receives 7 plus the data length, so a caller can step to the
        /// next frame in a buffer holding several. It is left untouched when the constructor
        /// throws.
        /// </summary>
        public DataPacket(byte[] serializedString, ref int bytesUsed)
        {
            if (serializedString.Length >= 7) // header length
            {
                UInt16 dataLength = (ushort)(serializedString[0] << 8);
                dataLength += serializedString[1];

                if (serializedString.Length < 7 + dataLength)
                {
                    throw new Exception("Incomplete DataPacket received");
                }

                m_Ctr = serializedString[2];
                m_Revision = serializedString[3];
                m_TypeOfMessage = serializedString[4];
                m_ClassID = serializedString[5];
                m_MsgID = serializedString[6];

                m_Data = new byte[dataLength];
                for (int i = 0; i < dataLength; i++)
                {
                    m_Data[i] = serializedString[i + 7];
                }

                bytesUsed = 7 + dataLength;
            }
            else
            {
                throw new Exception("Incomplete DataPacket received");
            }
        }

        /// <summary>
        /// Serialize this packet for transmission
        /// </summary>
        public byte[] SerializePacket()
        {
            // 65535 is the largest length the 2-byte header field can hold.
            if (m_Data.Length > 65535)
            {
                throw new Exception("DataPacket m_Data field to long");
            }

            byte[] serializedPacket = new byte[m_Data.Length + 7]; // header is 7 bytes

            //serialize the data length
            serializedPacket[0] = (byte)((m_Data.Length & 0xFF00) >> 8); //dlen following fields (shifting the high byte into the low byte
            serializedPacket[1] = (byte)(m_Data.Length & 0x00FF); // low 8 bits

            //serialize other 5 bytes
            serializedPacket[2] = m_Ctr;
            serializedPacket[3] = m_Revision;
            serializedPacket[4] = m_TypeOfMessage;
            serializedPacket[5] = m_ClassID;
            serializedPacket[6] = m_MsgID;

            //serialize the data field
            m_Data.CopyTo(serializedPacket, 7);

            return serializedPacket;
        }
    }
}
