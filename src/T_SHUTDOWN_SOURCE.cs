namespace UpdateService
{
    /// <summary>
    /// Why the baseboard asks the unit to shut down: the first data byte of its shutdown request.
    /// </summary>
    public enum T_SHUTDOWN_SOURCE : byte
    {
        SHUTDOWN_SOURCE_BATT_EMPTY = 1,
        SHUTDOWN_SOURCE_POWER_BTN = 2,
        SHUTDOWN_SOURCE_TEMPHIGH = 3
    }
}
