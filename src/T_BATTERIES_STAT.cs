/*
 * Holds the status of two batteries, parsed from a 10-byte baseboard payload or from the text
 * ToString produces. From these fields it derives whether the unit runs on mains or battery power.
 * Neither parser sets HasReceivedBatteryStatus, so the caller must set it. Because this is a
 * struct, the flag belongs only to the copy it was set on.
 */
using System;

namespace UpdateService
{
    public struct T_BATTERIES_STAT
    {
        public enum ManikinPowerEnum : int
        {
            Unknown = 0,
            AC = 1,
            Batteries = 2
        }

        private bool hasReceivedBatteryStatus;
        private const string Prefix = "T_BATTERIES_STAT";

        public byte Batt1ConnStat;
        public byte Batt2ConnStat;
        public UInt64 Batt1TimeToEmpty;
        public UInt64 Batt2TimeToEmpty;
        public UInt64 Batt1RelativeChargeState;
        public UInt64 Batt2RelativeChargeState;

        public bool HasReceivedBatteryStatus
        {
            get { return hasReceivedBatteryStatus; }
            set { hasReceivedBatteryStatus = value; }
        }

        /// <summary>
        /// All-zero fields mean AC once a status has been received, otherwise Unknown. A
        /// time-to-empty of 65535, the largest 16-bit value, on either battery also means AC;
        /// anything else means Batteries.
        /// </summary>
        public ManikinPowerEnum ManikinPower
        {
            get
            {
                if (Batt1ConnStat == 0 &&
                    Batt2ConnStat == 0 &&
                    Batt1TimeToEmpty == 0 &&
                    Batt2TimeToEmpty == 0 &&
                    Batt1RelativeChargeState == 0 &&
                    Batt2RelativeChargeState == 0)
                {
                    return hasReceivedBatteryStatus ? ManikinPowerEnum.AC : ManikinPowerEnum.Unknown;
                }
                else if (Batt1TimeToEmpty == 65535 || Batt2TimeToEmpty == 65535)
                {
                    return ManikinPowerEnum.AC;
                }
                return ManikinPowerEnum.Batteries;
            }
        }

        public override string ToString()
        {
            return string.Format("T_BATTERIES_STAT({0},{1},{2},{3},{4},{5})", Batt1ConnStat, Batt2ConnStat, Batt1TimeToEmpty, Batt2TimeToEmpty, Batt1RelativeChargeState, Batt2RelativeChargeState);
        }

        /// <summary>
        /// Any length other than 10 yields an all-zero status. Each battery takes a connection
        /// byte, then a big-endian charge and a big-endian time-to-empty. For example, bytes FF FF
        /// at positions 3 and 4 give Batt1TimeToEmpty 65535.
        /// </summary>
        public static T_BATTERIES_STAT FromData(byte[] data)
        {
            var batteryStatus = new T_BATTERIES_STAT();
            if (data.Length != 10)
            {
                return batteryStatus;
            }

            batteryStatus.Batt1ConnStat = data[0];
            batteryStatus.Batt1RelativeChargeState = Convert.ToUInt64((data[1] << 8)) + data[2];
            batteryStatus.Batt1TimeToEmpty = Convert.ToUInt64((data[3] << 8)) + data[4];
            batteryStatus.Batt2ConnStat = data[5];
            batteryStatus.Batt2RelativeChargeState = Convert.ToUInt64((data[6] << 8)) + data[7];
            batteryStatus.Batt2TimeToEmpty = Convert.ToUInt64((data[8] << 8)) + data[9];
            return batteryStatus;
        }

        /// <summary>
        /// Inverse of ToString. It strips the prefix and the parentheses and expects six
        /// comma-separated numbers in ToString's order: connection states, then times to empty,
        /// then charges. This order differs from FromData's byte order. Empty input, a wrong prefix
        /// or a wrong count returns all zeros, but a non-numeric value throws.
        /// </summary>
        public static T_BATTERIES_STAT FromString(string data)
        {
            var batteryStatus = new T_BATTERIES_STAT();
            if (string.IsNullOrEmpty(data))
            {
                return batteryStatus;
            }

            if (!data.StartsWith(Prefix))
            {
                return batteryStatus;
            }

            string[] values = data.Substring(Prefix.Length + 1, data.Length - Prefix.Length - 2).Split(',');

            if (values.Length != 6)
            {
                return batteryStatus;
            }

            batteryStatus.Batt1ConnStat = byte.Parse(values[0]);
            batteryStatus.Batt2ConnStat = byte.Parse(values[1]);
            batteryStatus.Batt1TimeToEmpty = UInt64.Parse(values[2]);
            batteryStatus.Batt2TimeToEmpty = UInt64.Parse(values[3]);
            batteryStatus.Batt1RelativeChargeState = UInt64.Parse(values[4]);
            batteryStatus.Batt2RelativeChargeState = UInt64.Parse(values[5]);

            return batteryStatus;
        }
    }
}
