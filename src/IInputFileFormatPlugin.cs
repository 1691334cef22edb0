using NAudio.Wave;

namespace UpdateService
{
    /// <summary>
    /// Opens one format of sound file for playing.
    /// </summary>
    interface IInputFileFormatPlugin
    {
        string Name { get; }

        string Extension { get; }

        WaveStream CreateWaveStream(string fileName);
    }
}
