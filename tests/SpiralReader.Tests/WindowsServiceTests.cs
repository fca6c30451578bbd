/*
 * Tests of the Windows program's jobs that reach the book service: sign-in, account changes, the
 * shelf and covers, downloads bound to this equipment, PDF and page text, bookmarks sent both
 * ways, citations, translation, news, returned books, and licence and promo-code checks. Several
 * tests call the service directly through Remote, either to confirm that a change made through the
 * program arrived there or to make a change the program must then pick up. All tests share one
 * running program, so data written by one test stays for the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using SpiralReaderWindowsH;
using Xunit;

namespace SpiralReader.Tests
{
    // The Windows program's jobs that go through the book service stand-in.
    [Collection("windows")]
    public class WindowsServiceTests
    {
        readonly WindowsProgram program;

        public WindowsServiceTests(WindowsProgram program)
        {
            this.program = program;
            // Restores the login before each test, since SignInIsRememberedAndForgotten ends by
            // removing it.
            program.SignIn();
        }

        [Fact]
        public void SignInIsRememberedAndForgotten()
        {
            Assert.Equal("{\"success\":false,\"reason\":\"invalid login\"}", program.Api("login&u=lector&p=wrong&s=1"));
            Assert.Equal("{\"success\":true}", program.SignIn());
            Assert.Equal("U1000000001", (string)program.ApiJson("getToken")["u"]);

            // Stopping the service shows isUserLocal is answered from the remembered login alone;
            // the finally block starts a new service on the same port so later tests can still
            // reach it even when the assertion fails.
            program.Service.Dispose();
            try
            {
                Assert.Equal("{\"success\":true}", program.Api("isUserLocal"));
            }
            finally
            {
                program.Service = BookService.Service.Start(WindowsProgram.ServicePort);
            }
            // removelocal forgets the login, after which isUserLocal reports false; the next
            // test's constructor signs in again.
            program.Api("removelocal");
            Assert.Equal("{\"success\":false}", program.Api("isUserLocal"));
        }

        [Fact]
        public void AccountIsShownAndChangedOnlyWithItsPassword()
        {
            Assert.Equal("Ana Lectora", (string)program.ApiJson("usrdata")["nombre"]);
            Assert.False((bool)program.ApiJson("uusrdata&nombre=Ana&password=wrong&npassword=x")["success"]);
            Assert.True((bool)program.ApiJson("uusrdata&nombre=Ana Marta&password=lector123&npassword=clave2024")["success"]);
            Assert.Equal("Ana Marta", (string)program.ApiJson("usrdata")["nombre"]);
            // The token, the shelf and the remembered login are checked again after the change to
            // show the session still works under the new password.
            Assert.NotEqual("", (string)program.ApiJson("getToken")["t"]);
            Assert.Contains("LIC-PDF-1", program.Api("getremoteitems&prestamo=&perpetuidad=&descargada="));
            Assert.Equal("{\"success\":true}", program.Api("isUserLocal"));
            // Puts the original name and password back, so that SignIn, which sends the fixed
            // password, keeps working in later tests.
            Assert.True((bool)program.ApiJson("uusrdata&nombre=Ana Lectora&password=clave2024&npassword=lector123")["success"]);
        }

        [Fact]
        public void ShelfListsCurrentLicencesWithTheirCovers()
        {
            var rows = program.ApiJson("getremoteitems&prestamo=&perpetuidad=&descargada=")["rs"].Select(r => (string)r["licencia"]).ToList();
            Assert.Contains("LIC-PDF-1", rows);
            // LIC-PDF-2 is left off the shelf; LicencesAndCodesAreChecked shows the service
            // reports it expired.
            Assert.DoesNotContain("LIC-PDF-2", rows);
            // Covers are fetched by item key through api/rp and api/ra; only the first byte, 0x89,
            // is checked.
            Assert.Equal(0x89, program.Get("api/rp/IK-PDF-101").Content.ReadAsByteArrayAsync().Result[0]);
            Assert.Equal(0x89, program.Get("api/ra/IK-AUD-103").Content.ReadAsByteArrayAsync().Result[0]);
        }

        [Fact]
        public void DownloadedBookOpensOnlyOnThisEquipment()
        {
            // A getLicencia request for a licence that isn't on the current shelf returns success
            // false.
            Assert.Equal("{\"success\":false}", program.Api("getLicencia&licencia=LIC-PDF-2&itemkey=IK-PDF-104&audiolibro=0"));

            var t = program.ApiJson("getToken");
            // Puts a copy fetched for a different equipment id in the program's folder under the
            // licence's file name; checkbook must reject it, showing a downloaded file is tied to
            // the equipment that asked for it.
            new WebClient().DownloadFile(program.Service.Url + "ws/?a=gBook&l=LIC-PDF-1&e=OTHER-EQUIPMENT&i=" + t["u"] + "&t=" + t["t"], Path.Combine(LocalData.AppdirPath, "LIC-PDF-1.dcmf"));
            Assert.Equal("{\"success\":false}", program.Api("checkbook&licencia=LIC-PDF-1"));

            // A proper download replaces that file, and also stores a cover under AppdirPortadas
            // and adds the licence to listLicencia.
            Assert.Equal("{\"success\":true}", program.Download("LIC-PDF-1"));
            Assert.Equal("{\"success\":true}", program.Api("checkbook&licencia=LIC-PDF-1"));
            Assert.True(File.Exists(Path.Combine(LocalData.AppdirPortadas, "LIC-PDF-1.png")));
            Assert.Contains("\"licencia\":\"LIC-PDF-1\"", program.Api("listLicencia"));
            Assert.Equal(0x89, program.Get("api/lp/LIC-PDF-1").Content.ReadAsByteArrayAsync().Result[0]);
        }

        [Fact]
        public void CurrentBookIsOneOfThisComputer()
        {
            program.Download("LIC-PDF-1");
            Assert.Equal("{\"success\":false}", program.Api("localbookSet&licencia=LIC-NONE"));
            Assert.Equal("{\"success\":true}", program.Api("localbookSet&licencia=LIC-PDF-1"));
            Assert.Equal("El faro del sur", (string)program.ApiJson("localbookGet")["titulo"]);
        }

        [Fact]
        public void PdfIsServedWholeAndPageTextOnlyForTheLicenceHolder()
        {
            program.Download("LIC-PDF-1");
            byte[] pdf = program.Get("api/f/LIC-PDF-1").Content.ReadAsByteArrayAsync().Result;
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
            // api/ep answers the same bytes as api/f, encoded as Base64 text.
            Assert.Equal(Convert.ToBase64String(pdf), program.Get("api/ep/LIC-PDF-1").Content.ReadAsStringAsync().Result);
            // Page text is asked of the service by book id and page; an id the service doesn't
            // hold gives success false.
            Assert.Contains("invierno", (string)program.ApiJson("getRemotePage&idlibro=101&pagina=2")["texto"]);
            Assert.False((bool)program.ApiJson("getRemotePage&idlibro=999&pagina=1")["success"]);
        }

        [Fact]
        public void BookmarksAreKeptHereAndSentOn()
        {
            // A quote, an ampersand and a line break must reach the list and the service whole.
            string texto = "\"sal\" & pimienta\nla niña";
            Assert.Equal("{\"success\":true}", program.Api("saveMarcador&licencia=LIC-PDF-1&page=3&texto=" + Uri.EscapeDataString(texto) + "&etiqueta=nota"));
            var mark = program.ApiJson("getPageMarcador&licencia=LIC-PDF-1&page=3")["rs"].Single();
            Assert.Equal(texto, (string)mark["texto"]);
            Assert.Empty(program.ApiJson("getPageMarcador&licencia=LIC-PDF-1&page=2")["rs"]);
            // Remote reads the service's own list, showing saveMarcador sent the mark on and not
            // only stored it locally.
            Assert.Contains(program.Remote("gLMarc&l=LIC-PDF-1")["rs"], r => (string)r["texto"] == texto);

            // Removing by the id taken from the local list also removes the mark at the service.
            program.Api("removeMarcador&id=" + mark["id"]);
            Assert.Empty(program.ApiJson("getAllMarcador&licencia=LIC-PDF-1")["rs"]);
            Assert.DoesNotContain(program.Remote("gLMarc&l=LIC-PDF-1")["rs"], r => (string)r["texto"] == texto);

            // A mark created directly at the service reaches the local list through syncMarc;
            // calling it twice and expecting a single match shows that a repeated sync adds no
            // duplicate.
            program.Remote("uLMarc&l=LIC-PDF-1&p=1&dt=2026/01/02 10:00:00&txt=el faro&et=otra&d=0");
            program.Api("syncMarc&licencia=LIC-PDF-1");
            program.Api("syncMarc&licencia=LIC-PDF-1");
            Assert.Single(program.ApiJson("getAllMarcador&licencia=LIC-PDF-1")["rs"], r => (string)r["texto"] == "el faro");
        }

        [Fact]
        public void CitationsComeFromTheBookAndTheService()
        {
            program.Download("LIC-PDF-1");
            Assert.Contains("El faro del sur", program.Api("getCitaciones&licencia=LIC-PDF-1"));
            Assert.Contains("El faro del sur", program.Api("getremoteCit&licencia=LIC-PDF-1"));
        }

        [Fact]
        public void TranslateGoesThroughTheTranslator()
        {
            var reply = JArray.Parse(program.Api("translate&lang=en&text=el faro"));
            // The reply is a JSON array; the test reads the text of the first translation of its
            // first element.
            Assert.Contains("lighthouse", (string)reply[0]["translations"][0]["text"]);
        }

        [Fact]
        public void NewsHonoursTheLimit()
        {
            // Exactly two rows for limit=2 shows the limit reaches the reply.
            Assert.Equal(2, program.ApiJson("news&limit=2&pinned=0")["rs"].Count());
        }

        [Fact]
        public void GivenBackBookLeavesThisComputerAndTheShelf()
        {
            // The licence name comes from the service's reply to cLB, so this test removes a
            // licence of its own and not one the other tests download.
            string licencia = (string)program.Remote("cLB&c=7&n=5&b=101")["licencia"];
            program.Download(licencia);

            Assert.Equal("{\"success\":true}", program.Api("removeItem&licencia=" + licencia));
            Assert.False(File.Exists(Path.Combine(LocalData.AppdirPath, licencia + ".dcmf")));
            Assert.DoesNotContain("\"licencia\":\"" + licencia + "\"", program.Api("listLicencia"));
            // removeItem deletes the file and the local entry and takes the licence off the
            // service list filtered by this equipment id; deleteAllItem is what drops it from the
            // user's unfiltered list.
            Assert.DoesNotContain(program.Remote("gUL&v=1&o=1&q=" + LocalData.equipmentid)["rs"], r => (string)r["licencia"] == licencia);

            program.Api("deleteAllItem&licencia=" + licencia);
            Assert.DoesNotContain(program.Remote("gUL&v=1")["rs"], r => (string)r["licencia"] == licencia);
        }

        [Fact]
        public void LicencesAndCodesAreChecked()
        {
            Assert.True((bool)program.ApiJson("ValidateLic&licencia=LIC-PDF-1")["success"]);
            // LIC-PDF-2 fails validation with reason expired, matching its absence from the shelf.
            Assert.Equal("expired", (string)program.ApiJson("ValidateLic&licencia=LIC-PDF-2")["reason"]);

            var promo = program.ApiJson("validateCode&codigo=OTONO-2024")["rs"][0];
            // The promotion id comes from the first row of validateCode; once getCode has used it,
            // the same code no longer validates.
            Assert.True((bool)program.ApiJson("getCode&idpromoc=" + promo["idpromoc"] + "&prestamo=1&perpetuidad=0&nprestamo=15&idlibro=104")["success"]);
            Assert.False((bool)program.ApiJson("validateCode&codigo=OTONO-2024")["success"]);
        }
    }
}
