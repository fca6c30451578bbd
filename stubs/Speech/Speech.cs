// Stand-in for the Azure Speech SDK (Microsoft.CognitiveServices.Speech; its cloud service can't be reached here): SpeechSynthesizer hands the text to Debian's espeak-ng, which writes the WAV file.
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech
{
    public class SpeechConfig
    {
        private SpeechConfig()
        {
        }

        // espeak-ng needs neither the key nor the region, so they are not kept.
        public static SpeechConfig FromSubscription(string subscriptionKey, string region)
        {
            return new SpeechConfig();
        }
    }

    public enum ResultReason { SynthesizingAudioCompleted, Canceled }

    public class SpeechSynthesisResult
    {
        internal SpeechSynthesisResult(ResultReason reason)
        {
            Reason = reason;
        }

        public ResultReason Reason { get; }
    }

    public class SpeechSynthesizer : IDisposable
    {
        private readonly AudioConfig audioConfig;

        public SpeechSynthesizer(SpeechConfig speechConfig, AudioConfig audioConfig)
        {
            this.audioConfig = audioConfig;
        }

        // Runs "espeak-ng --stdin -w PATH" with the text on standard input and completes
        // when espeak-ng has exited, so the WAV file is whole by then; a failing espeak-ng
        // cancels the synthesis, as the service does.
        public Task<SpeechSynthesisResult> SpeakTextAsync(string text)
        {
            return Task.Run(() => Speak(text ?? string.Empty));
        }

        private SpeechSynthesisResult Speak(string text)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "espeak-ng",
                Arguments = "--stdin -w " + Quote(audioConfig.WavFilePath),
                UseShellExecute = false,
                RedirectStandardInput = true,
            };
            using (var process = Process.Start(startInfo))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                process.StandardInput.Close();
                process.WaitForExit();
                return new SpeechSynthesisResult(process.ExitCode == 0 ? ResultReason.SynthesizingAudioCompleted : ResultReason.Canceled);
            }
        }

        private static string Quote(string argument)
        {
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public void Dispose()
        {
        }
    }
}
