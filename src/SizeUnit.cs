namespace UpdateService
{
    /// <summary>
    /// Units of storage size, each 1024 times the one before (DiskManager.ConvertTo).
    /// </summary>
    public enum SizeUnit
    {
        B,
        KB,
        MB,
        GB,
        TB
    }
}
