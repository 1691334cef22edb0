namespace Lleap.Common.Configs.SharedConfigurations
{
    /// <summary>
    /// The base folders of the unit, built by ConfigStore from the settings of the same names.
    /// </summary>
    public interface IBaseFolders
    {
        string LogFolder { get; }

        string ConfigFolder { get; }
    }
}
