using System;
using System.Text;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace SpiralReaderWindowsH
{
    /// <summary>
    /// Sends text to the cloud translation service and returns its raw JSON reply without parsing
    /// it.
    /// </summary>
    public class Translate
    {
        public static string TranslateText(string lang, string text)
        {
            // This preset reply is overwritten once the server answers, so it is never returned,
            // because a failing request throws out of GetResponse.
            string result = "[{\"detectedLanguage\":{\"language\":\"es\",\"score\":1.0},\"translations\":[{\"text\":\"Por el momento el servicio no esta disponible\"}]}]";
            string key = "YOUR_TRANSLATOR_SUBSCRIPTION_KEY";
            string endpoint = Environment.GetEnvironmentVariable("SPIRAL_TRANSLATOR") ?? "https://api.cognitive.microsofttranslator.com";
            string route = "/translate?api-version=3.0";
            // lang is appended to the query string without encoding, and a comma-separated list
            // like "de,fr" asks for several targets in one call.
            string params_ = "&to=" + lang;
            string uri = endpoint + route + params_;
            // The body is a JSON array of objects with a Text field, e.g. [{"Text":"hello"}].
            string textToTranslate = JsonConvert.SerializeObject(new Object[] { new { Text = text } });


            WebRequest webRequest = WebRequest.Create(uri);
            webRequest.Method = "POST";
            webRequest.Headers.Add("Ocp-Apim-Subscription-Key", key);
            webRequest.ContentType = "application/json";
            Byte[] byteArray = null;

            // Text to be translated. Note: HTML request and response examples
            // can be found in the documentation.
            byteArray = Encoding.UTF8.GetBytes(textToTranslate);

            // Set the content length in the request headers
            webRequest.ContentLength = byteArray.Length;

            // Write request data to request stream
            Stream dataStream;
            using (dataStream = webRequest.GetRequestStream())
            {
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();
            }

            // Get the response.
            using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
            {
                // Get the stream containing content returned by the server.
                dataStream = response.GetResponseStream();
                var reader = new StreamReader(dataStream);
                var responseFromServer = reader.ReadToEnd();
                result = responseFromServer;

                // Cleanup the streams and the response.
                dataStream.Close();
                response.Close();
            }

            return result;
        }
    }
}
