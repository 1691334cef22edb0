/*
 * Carries the gender, age and skin-tone values sent to the baseboard as a 6-byte payload.
 */
using System;

namespace UpdateService
{
    public class cManFuncsVer2
    {
        public ushort Len()
        {
            return len;
        }

        public byte[] Serialize()
        {

            // Each short is written low byte first; for example, ageYear 40 becomes 28 00 and
            // 32767 becomes FF 7F.
            byte[] byteArray = new byte[]
                {
                    (byte)gender,
                    (byte)(gender >> 8),
                    (byte)ageYear,
                    (byte)(ageYear >> 8),
                    (byte)skinTone,
                    (byte)(skinTone >> 8)
                };
            return byteArray;
        }

        /// <summary>
        /// Returns null unless given exactly 6 bytes. BitConverter reads in the host's byte order,
        /// which matches Serialize on little-endian machines.
        /// </summary>
        public cManFuncsVer2 DeSerialize(byte[] data)
        {
            if (data.Length == len)
            {
                gender = BitConverter.ToInt16(data, 0);
                ageYear = BitConverter.ToInt16(data, 2);
                skinTone = BitConverter.ToInt16(data, 4);

                return this;
            }
            return null;
        }

        public cManFuncsVer2()
        {
        }
        const ushort len = 6;
        public short gender;
        public short ageYear;
        public short skinTone;
    }
}
