using System;
using System.IO;
using System.Linq;

namespace Lleap.Simulator.Update.Common
{
    /// <summary>
    /// Tells whether a person is at the unit: only someone there can attach a removable drive to it.
    /// </summary>
    public class PhysicalAccessManager
    {
        /// <summary>
        /// How long a check stays valid.
        /// </summary>
        const int VERIFICATION_VALID_MINUTES = 5;

        private DateTime? verifiedAt;

        /// <summary>
        /// True, and remembered, when a removable drive is attached and ready at this moment.
        /// </summary>
        public bool CheckPhysicalVerification()
        {
            if (DriveInfo.GetDrives().Any(drive => drive.DriveType == DriveType.Removable && drive.IsReady))
            {
                verifiedAt = DateTime.Now;
                return true;
            }
            return false;
        }

        public bool IsVerified()
        {
            return verifiedAt.HasValue && DateTime.Now - verifiedAt.Value < TimeSpan.FromMinutes(VERIFICATION_VALID_MINUTES);
        }
    }
}
