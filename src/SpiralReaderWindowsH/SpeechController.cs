/*
 * Serves synthesized speech over HTTP. A GET on the controller's root route turns
 * LocalData.longText into audio with the Azure Speech service and writes it to a temporary file
 * for that request. The file is copied into memory and deleted, then the bytes are streamed to the
 * response; failed synthesis ends in an HTTP 500 instead.
 */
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
    public class SpeechController : WebApiController
    {
        private static string SuscriptionKey = "YOUR_SPEECH_SUBSCRIPTION_KEY";
        private static string SuscriptionRegion = "eastus2";

        [Route(HttpVerbs.Get, "/")]
        public async Task GetAudio()
        {
            SpeechConfig speechConfig = SpeechConfig.FromSubscription(SuscriptionKey, SuscriptionRegion);


            // Each request has a file of its own, so overlapping requests don't write, read and
            // delete each other's.
            string path = System.IO.Path.Combine(LocalData.AppdirPath, "speech" + Guid.NewGuid().ToString("N") + ".mp3");
            MemoryStream memoryStream;
            SpeechSynthesisResult result;
            // Both using blocks end before the file is opened again below, so the synthesizer and
            // audio output are disposed before their output is read.
            using (AudioConfig audioConfig = AudioConfig.FromWavFileOutput(path))
            {
                using (SpeechSynthesizer synthesizer = new SpeechSynthesizer(speechConfig, audioConfig))
                {
                    result = synthesizer.SpeakTextAsync(LocalData.longText).Result;
                }
            }

            // A cancelled synthesis (a bad key, no network) leaves an empty or partial file: no audio is sent.
            if (result.Reason != ResultReason.SynthesizingAudioCompleted)
            {
                System.IO.File.Delete(path);
                throw new HttpException(500, "Speech synthesis failed.");
            }

            FileStream fileStream = new FileStream(path, FileMode.Open);
            memoryStream = new MemoryStream();
            fileStream.CopyTo(memoryStream);
            fileStream.Close();
            // CopyTo leaves the position at the end, so without this rewind CopyToAsync would send
            // nothing.
            memoryStream.Position = 0;

            // The audio is already in memory, so the temporary file is removed before the response
            // is written.
            System.IO.File.Delete(path);


            using (var stream = HttpContext.OpenResponseStream())
            {
                await memoryStream.CopyToAsync(stream);
            }

        }
    }
}
