/*
 * Implements the input-file plugin for WAV files: opens the file with NAudio and converts any
 * encoding other than PCM or IEEE float into PCM.
 */
using System.Text;
using NAudio.Wave;

namespace UpdateService
{
    class WaveInputFilePlugin : IInputFileFormatPlugin
    {
        public string Name
        {
            get { return "WAV file"; }
        }

        public string Extension
        {
            get { return ".wav"; }
        }

        public WaveStream CreateWaveStream(string fileName)
        {
            WaveStream stream = new WaveFileReader(fileName);
            if (stream.WaveFormat.Encoding != WaveFormatEncoding.Pcm &&
                stream.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat)
            {
                try
                {
                    // If no conversion exists, the reader is disposed before rethrowing so the
                    // file is not left open.
                    stream = WaveFormatConversionStream.CreatePcmStream(stream);
                }
                catch
                {
                    stream.Dispose();
                    throw;
                }
                // Converted streams are wrapped so that reads and repositioning need not fall on
                // block boundaries.
                stream = new BlockAlignReductionStream(stream);
            }
            return stream;
        }
    }
}
