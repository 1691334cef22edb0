namespace NetworkConfig
{
    /// <summary>
    /// A part of the unit's configuration that ConfigManager checks at start and hands each disk
    /// that arrives.
    /// </summary>
    public interface IConfigItem
    {
        bool StartUpCheck();

        /// <summary>
        /// DrivePath is the drive's root path, ending with a separator.
        /// </summary>
        int DiskArrived(string DrivePath);
    }
}
