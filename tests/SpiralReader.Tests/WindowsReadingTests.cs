/*
 * Tests, over the shared Windows fixture, that the local server serves the EPUB chapters, styles
 * and audiobook tracks of downloaded licences, keeps EPUB positions, EPUB bookmarks and audio
 * positions per licence, and turns posted text into speech. Each test reaches the program only
 * through the fixture's client, which carries the equipment user agent the server checks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Xunit;

namespace SpiralReader.Tests
{
    // Reading EPUBs and audiobooks, EPUB bookmarks and reading aloud in the Windows program.
    [Collection("windows")]
    public class WindowsReadingTests
    {
        /// <summary>
        /// Absolute prefix the server writes into rewritten chapter and stylesheet links, so
        /// relative paths inside the book come back through the epubview route with the file as the
        /// f parameter.
        /// </summary>
        const string Epub = "http://127.0.0.1:8823/epubview/LIC-EPB-1?f=";
        readonly WindowsProgram program;

        public WindowsReadingTests(WindowsProgram program)
        {
            this.program = program;
            // xUnit builds this class anew for every test, so signing in here restores a login
            // that other tests in the shared collection may have removed with removelocal.
            program.SignIn();
        }

        string Text(string path)
        {
            return program.Get(path).Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void EpubChaptersAreServedWithTheirLinksRewritten()
        {
            // The index and chapters are read from the downloaded copy, so the licence is fetched
            // first; Download finds it among the shelf rows.
            program.Download("LIC-EPB-1");
            var files = program.ApiJson("getEpubIndex&licencia=LIC-EPB-1")["rs"].Select(c => (string)c["filename"]).ToList();
            Assert.Equal(new[] { "OEBPS/Text/cap1.xhtml", "OEBPS/Text/cap1_1.xhtml", "OEBPS/Text/cap2.xhtml" }, files);

            Assert.Contains("La llegada</h1>", Text("epubview/LIC-EPB-1"));
            Assert.Equal("text/html", program.Get("epubview/LIC-EPB-1?f=OEBPS/Text/cap1.xhtml").Content.Headers.ContentType.MediaType);
            string chapter = Text("epubview/LIC-EPB-1?f=OEBPS/Text/cap1.xhtml");
            Assert.Contains("href=\"" + Epub + "OEBPS/Styles/style.css\"", chapter);
            Assert.Contains("src=\"" + Epub + "OEBPS/Images/faro.png\"", chapter);
            // Besides the rewritten links, the served chapter gets a call to the parent page's
            // saveLastView.
            Assert.Contains("parent.saveLastView", chapter);
            Assert.Contains("background: url(" + Epub + "OEBPS/Images/ola.png) no-repeat left center;", Text("epubview/LIC-EPB-1?f=OEBPS/Styles/style.css"));

            // Before any save the position is reported as unsuccessful with an empty xref; after
            // saveViewLocal the same query returns the saved file name.
            Assert.Equal("{\"success\":false,\"xref\":\"\"}", program.Api("getLastView&licencia=LIC-EPB-1"));
            program.Api("saveViewLocal&licencia=LIC-EPB-1&filename=OEBPS/Text/cap2.xhtml");
            Assert.Equal("{\"success\":true,\"xref\":\"OEBPS/Text/cap2.xhtml\"}", program.Api("getLastView&licencia=LIC-EPB-1"));
        }

        [Fact]
        public void EpubBookmarksAreKeptPerFile()
        {
            program.Api("saveEpubMarcador&licencia=LIC-EPB-1&filename=OEBPS/Text/cap1.xhtml&texto=el barco&etiqueta=a");
            program.Api("saveEpubMarcador&licencia=LIC-EPB-1&filename=OEBPS/Text/cap2.xhtml&texto=las olas&etiqueta=b");
            // Only the cap1 mark matches this filename, so Single fails if marks leak across
            // files, while the list for the whole licence holds both.
            var mark = program.ApiJson("getEpubMarcador&licencia=LIC-EPB-1&filename=OEBPS/Text/cap1.xhtml")["rs"].Single();
            Assert.Equal("el barco", (string)mark["texto"]);
            Assert.Equal(2, program.ApiJson("getAllEpubMarcador&licencia=LIC-EPB-1")["rs"].Count());

            program.Api("removeEpubMarcador&id=" + mark["id"]);
            Assert.Equal("las olas", (string)program.ApiJson("getAllEpubMarcador&licencia=LIC-EPB-1")["rs"].Single()["texto"]);
        }

        [Fact]
        public void AudiobookTracksPlayAndResume()
        {
            program.Download("LIC-AUD-1");
            var tracks = program.ApiJson("getAbookIndex&licencia=LIC-AUD-1&ialibrop=5001")["rs"];
            Assert.Equal("2.wav", (string)tracks[1]["archivo"]);
            Assert.StartsWith("RIFF", Text("api/au/LIC-AUD-1?f=2.wav"));

            program.Api("saveAudioLocal&licencia=LIC-AUD-1&numero=2&seconds=14");
            // Compared as exact text, so the spacing inside the reply matters, not only its
            // values.
            Assert.Equal("{\"success\":true,\"numero\":2, \"seconds\":14}", program.Api("getLastAudio&licencia=LIC-AUD-1"));
        }

        [Fact]
        public void TextIsReadAloud()
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "lang", "es" }, { "texto", "hola mundo" } });
            // The text is posted as a form to api/raudio, and the audio is then fetched from
            // speech/ in a separate request, so these two calls must run in this order.
            Assert.Equal("{\"success\":true}", program.Client.PostAsync("http://127.0.0.1:8823/api/raudio", form).Result.Content.ReadAsStringAsync().Result);
            byte[] wav = program.Get("speech/").Content.ReadAsByteArrayAsync().Result;
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            Assert.True(wav.Length > 10000);
        }
    }
}
