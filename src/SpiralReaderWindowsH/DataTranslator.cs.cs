using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using LiteDB;
using Newtonsoft.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using EmbedIO;
using EmbedIO.WebApi;
using EmbedIO.Routing;
using EmbedIO.Files;
using System.Management;
using System.Runtime.CompilerServices;
namespace SpiralReaderWindowsH
{
    /// <summary>
    /// Web API controller whose single GET route synthesizes LocalData.longText to speech and
    /// streams the audio bytes back in the response.
    /// </summary>
    public class SpeechController : WebApiController
    {
        private static string SuscriptionKey = "YOUR_SPEECH_SUBSCRIPTION_KEY";
        private static string SuscriptionRegion = "eastus2";

        [Route(HttpVerbs.Get, "/")]
        public async Task GetAudio()
        {
            SpeechConfig speechConfig = SpeechConfig.FromSubscription(SuscriptionKey, SuscriptionRegion);


            // One fixed file name is shared by every request, so overlapping requests write, read
            // and delete the same file.
            string path = System.IO.Path.Combine(LocalData.AppdirPath, "speech.mp3");
            MemoryStream memoryStream;
            // The synthesizer must be disposed before the file is opened again, so that the audio
            // output is flushed and the file handle is released.
            using (AudioConfig audioConfig = AudioConfig.FromWavFileOutput(path))
            {
                using (SpeechSynthesizer synthesizer = new SpeechSynthesizer(speechConfig, audioConfig))
                {
                    synthesizer.SpeakTextAsync(LocalData.longText).Wait();
                }
            }

            FileStream fileStream = new FileStream(path, FileMode.Open);
            memoryStream = new MemoryStream();
            fileStream.CopyTo(memoryStream);
            fileStream.Close();
            // Rewind the buffer so the copy to the response starts at the first byte instead of at
            // the end.
            memoryStream.Position = 0;

            System.IO.File.Delete(path);


            using (var stream = HttpContext.OpenResponseStream())
            {
                await memoryStream.CopyToAsync(stream);
            }

        }
    }
}
