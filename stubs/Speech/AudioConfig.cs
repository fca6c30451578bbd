// Stand-in for the Azure Speech SDK (Microsoft.CognitiveServices.Speech.Audio; its cloud service can't be reached here): only remembers the WAV path that espeak-ng writes to.
using System;

namespace Microsoft.CognitiveServices.Speech.Audio
{
    public class AudioConfig : IDisposable
    {
        private AudioConfig(string wavFilePath)
        {
            WavFilePath = wavFilePath;
        }

        internal string WavFilePath { get; }

        public static AudioConfig FromWavFileOutput(string filename)
        {
            return new AudioConfig(filename);
        }

        public void Dispose()
        {
        }
    }
}
