using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace SpiralReader.Tests
{
    // What the tests of both programs ask of a running program: its API, the book service behind it, and downloads.
    public abstract class ProgramCalls
    {
        public abstract string Api(string query);

        protected abstract string ServiceUrl { get; }

        // The program's own shelf query, as its shelf page sends it.
        protected abstract string ShelfQuery { get; }

        public JObject ApiJson(string query)
        {
            return JObject.Parse(Api(query));
        }

        public string SignIn()
        {
            return Api("login&u=lector&p=lector123&s=1");
        }

        // Asks the book service itself, as the signed-in user with a fresh token.
        public JObject Remote(string query)
        {
            var t = ApiJson("getToken");
            return JObject.Parse(new WebClient().DownloadString(ServiceUrl + "ws/?a=" + query + "&i=" + t["u"] + "&u=" + t["u"] + "&t=" + t["t"]));
        }

        // Downloads a licence of the shelf through getLicencia with the fields of its row, as the shelf page does.
        public string Download(string licencia)
        {
            var row = (JObject)ApiJson(ShelfQuery)["rs"].First(r => (string)r["licencia"] == licencia);
            return Api("getLicencia&" + string.Join("&", row.Properties().Select(p => p.Name + "=" + Uri.EscapeDataString((string)p.Value))));
        }
    }
}
