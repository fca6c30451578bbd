/*
 * Tests of the macOS program, started through its host with a web view, over one shared MacProgram
 * fixture: the view it opens at launch, how the view route joins views and scripts and escapes
 * values, sign-in and account changes, the shelf and library loans, downloaded PDFs and their last
 * page, bookmarks synced with the service, citations, translation and definitions, returned books
 * and promo codes. The fixture signs in only once, and some tests remove the login, so each test's
 * constructor signs in again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using spiralreadermac;
using Xunit;

namespace SpiralReaderMac.Tests
{
    [Collection("mac")]
    public class MacJobsTests
    {
        readonly MacProgram program;

        public MacJobsTests(MacProgram program)
        {
            this.program = program;
            program.SignIn();
        }

        [Fact]
        public void StartOpensWelcomeUntilALoginIsRemembered()
        {
            // FirstView was captured when the fixture launched, before signing in, so it is the
            // welcome view; a launch while signed in opens main, and after removelocal it falls
            // back to welcome.
            Assert.Equal("http://localhost:8820/view/?v=welcome.html&s=welcome.js", program.FirstView);
            Assert.Equal("http://localhost:8820/view/?v=main.html&s=main.js", program.Launch());
            program.Api("removelocal");
            Assert.Equal("http://localhost:8820/view/?v=welcome.html&s=welcome.js", program.Launch());

            // The server is this computer's own: its other addresses refuse the port.
            foreach (var address in NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)))
            {
                // A refused connection throws SocketException; if any of these IPv4 addresses
                // accepts, Assert.Throws fails.
                Assert.Throws<SocketException>(() => new TcpClient().Connect(address, 8820));
            }
        }

        [Fact]
        public void ViewComposerJoinsViewsAndScriptsInsideViewOnly()
        {
            string root = Foundation.NSBundle.MainBundle.ResourcePath;
            // The file sits in the bundle's resource root, one level above the view folder, and is
            // asked for as ../outside.html; it is deleted right after the request and before any
            // assertion, so a failing check doesn't leave it behind.
            File.WriteAllText(Path.Combine(root, "outside.html"), "OUTSIDE-VIEW");
            string page = program.Get("view/?v=welcome.html,main.html,../outside.html&s=welcome.js&f=LIC-PDF-1");
            File.Delete(Path.Combine(root, "outside.html"));
            Assert.Contains("<script src=\"/script/welcome.js?v=", page);
            Assert.Contains("var file='LIC-PDF-1';", page);
            // The listed views appear joined in request order, and the f value becomes the page's
            // file variable.
            Assert.Contains(File.ReadAllText(Path.Combine(root, "view", "welcome.html")) + File.ReadAllText(Path.Combine(root, "view", "main.html")), page);
            Assert.DoesNotContain("OUTSIDE-VIEW", page);

            // A file name with an apostrophe and a script name with quotes stay values of their script and attribute.
            page = program.Get("view/?v=main.html&s=" + Uri.EscapeDataString("notas \"b\".js") + "&f=" + Uri.EscapeDataString("d'Arc.pdf"));
            Assert.Contains("<script src=\"/script/notas &quot;b&quot;.js?v=", page);
            Assert.Contains("<script>var file='d\\u0027Arc.pdf';</script>", page);
        }

        [Fact]
        public void SignInAndOut()
        {
            Assert.Equal("{\"success\":false,\"reason\":\"invalid login\"}", program.Api("login&u=lector&p=wrong&s=0"));
            Assert.Equal("{\"success\":true}", program.SignIn());
            Assert.Equal("U1000000001", (string)program.ApiJson("getToken")["u"]);
            Assert.Equal("{\"success\":true}", program.Api("removelocal"));
            // GetUserLocal is read straight from the program's data, so removelocal is checked
            // where the login is kept and not only through the API.
            Assert.False(LocalData.GetUserLocal());
        }

        [Fact]
        public void AccountIsShownAndChangedOnlyWithItsPassword()
        {
            Assert.Equal("Ana Lectora", (string)program.ApiJson("usrdata")["nombre"]);
            Assert.False((bool)program.ApiJson("uusrdata&nombre=Ana&password=wrong&npassword=x")["success"]);
            Assert.True((bool)program.ApiJson("uusrdata&nombre=Ana Marta&password=lector123&npassword=clave2024")["success"]);
            Assert.Equal("Ana Marta", (string)program.ApiJson("usrdata")["nombre"]);
            Assert.NotEqual("", (string)program.ApiJson("getToken")["t"]);
            // The Mac shelf query adds shelf=1 and vigente=1; a launch opening main afterwards
            // shows the remembered login still holds after the password change.
            Assert.Contains("LIC-EPB-1", program.Api("getremoteitems&shelf=1&prestamo=&perpetuidad=&vigente=1&descargada="));
            Assert.Equal("http://localhost:8820/view/?v=main.html&s=main.js", program.Launch());
            Assert.True((bool)program.ApiJson("uusrdata&nombre=Ana Lectora&password=clave2024&npassword=lector123")["success"]);
        }

        [Fact]
        public void ShelfShowsCurrentLicencesWithCovers()
        {
            var rows = program.ApiJson("getremoteitems&shelf=1&prestamo=&perpetuidad=&vigente=1&descargada=")["rs"].Select(r => (string)r["licencia"]).ToList();
            Assert.Contains("LIC-EPB-1", rows);
            Assert.DoesNotContain("LIC-PDF-2", rows);
            // Images go through Client.GetByteArrayAsync because Get reads the body as a string,
            // which would not keep raw bytes; only the first byte is compared.
            Assert.Equal(0x89, program.Client.GetByteArrayAsync(MacProgram.Local + "api/rp/IK-PDF-101").Result[0]);
        }

        [Fact]
        public void LibraryCatalogueIsSearchedAndLentOffline()
        {
            // Single requires exactly one library; its logo and client id feed the following
            // calls.
            var library = program.ApiJson("getBiblioteca")["rs"].Single();
            Assert.Equal(0x89, program.Client.GetByteArrayAsync(MacProgram.Local + "api/rl/" + library["logo"]).Result[0]);
            var found = program.ApiJson("getBooksBiblioteca&idcliente=" + library["idcliente"] + "&bibliosearch=faro&page=1&limit=10")["rs"];
            Assert.Equal(101, (int)found.Single()["idlibro"]);

            // getOffline answers the licence of the library loan; Download looks it up among the
            // shelf rows, so the loan must appear on the shelf or First throws.
            string licencia = (string)program.ApiJson("getOffline&idcliente=" + library["idcliente"] + "&ndias=7&idlibro=101")["licencia"];
            Assert.Equal("{\"success\":true}", program.Download(licencia));
            Assert.Equal("{\"success\":true}", program.Api("checkbook&licencia=" + licencia));
        }

        [Fact]
        public void DownloadedPdfIsReadHereAndItsPageKept()
        {
            // checkbook is false until the licence is downloaded and true after it.
            Assert.Equal("{\"success\":false}", program.Api("checkbook&licencia=LIC-PDF-1"));
            program.Download("LIC-PDF-1");
            Assert.Equal("{\"success\":true}", program.Api("checkbook&licencia=LIC-PDF-1"));
            Assert.Contains("\"licencia\":\"LIC-PDF-1\"", program.Api("listLicencia"));
            Assert.StartsWith("%PDF", program.Get("api/f/LIC-PDF-1"));
            Assert.Equal(0x89, program.Client.GetByteArrayAsync(MacProgram.Local + "api/lp/LIC-PDF-1").Result[0]);

            // With no saved page getLastPage reports page 1; savePageLocal then sets what it
            // reports.
            Assert.Equal("{\"success\":true,\"page\":1}", program.Api("getLastPage&licencia=LIC-PDF-1"));
            program.Api("savePageLocal&licencia=LIC-PDF-1&page=3");
            Assert.Equal("{\"success\":true,\"page\":3}", program.Api("getLastPage&licencia=LIC-PDF-1"));
        }

        [Fact]
        public void BookmarksAreKeptHereAndSentOn()
        {
            // A quote, an ampersand and a line break must reach the list and the service whole.
            string texto = "\"sal\" & pimienta\nel muelle";
            program.Api("saveMarcador&licencia=LIC-EPB-1&page=2&texto=" + System.Uri.EscapeDataString(texto) + "&etiqueta=nota");
            var mark = program.ApiJson("getPageMarcador&licencia=LIC-EPB-1&page=2")["rs"].Single();
            Assert.Equal(texto, (string)mark["texto"]);
            Assert.Contains(program.Remote("gLMarc&l=LIC-EPB-1")["rs"], r => (string)r["texto"] == texto);
            program.Api("removeMarcador&id=" + mark["id"]);
            Assert.Empty(program.ApiJson("getAllMarcador&licencia=LIC-EPB-1")["rs"]);
            // The service's list for this licence must end empty, so no other mark for it may
            // exist there at this point.
            Assert.Empty(program.Remote("gLMarc&l=LIC-EPB-1")["rs"]);

            program.Remote("uLMarc&l=LIC-EPB-1&p=4&dt=2026/01/02 10:00:00&txt=la tormenta&et=b&d=0");
            program.Api("syncMarc&licencia=LIC-EPB-1");
            program.Api("syncMarc&licencia=LIC-EPB-1");
            // After a mark is added at the service, two syncs must leave exactly one local mark,
            // the one on page 4.
            Assert.Equal(4, (int)program.ApiJson("getAllMarcador&licencia=LIC-EPB-1")["rs"].Single()["page"]);
        }

        [Fact]
        public void CitationsComeFromTheBookAndTheService()
        {
            program.Download("LIC-EPB-1");
            Assert.Contains("Cuentos del puerto", program.Api("getCitaciones&licencia=LIC-EPB-1"));
            Assert.Contains("Cuentos del puerto", program.Api("getremoteCit&licencia=LIC-EPB-1"));
        }

        [Fact]
        public void WordsAreTranslatedAndDefined()
        {
            Assert.Contains("lighthouse", program.Api("translate&lang=en&text=el faro"));
            // The definition reply is read down results, lexicalEntries, entries and senses; an
            // unknown word gives a reply containing 404.
            Assert.NotEmpty(program.ApiJson("gdefnition&word=casa")["results"][0]["lexicalEntries"][0]["entries"][0]["senses"]);
            Assert.NotEmpty(program.ApiJson("gdefnition&word=faro")["results"][0]["lexicalEntries"][0]["entries"][0]["senses"]);
            Assert.Contains("404", program.Api("gdefnition&word=zzzz"));
        }

        [Fact]
        public void GivenBackBookLeavesThisMac()
        {
            program.Download("LIC-AUD-1");
            // removeItem drops the licence from listLicencia and makes checkbook fail, so the book
            // no longer opens here.
            Assert.Equal("{\"success\":true}", program.Api("removeItem&licencia=LIC-AUD-1"));
            Assert.DoesNotContain("LIC-AUD-1", program.Api("listLicencia"));
            Assert.Equal("{\"success\":false}", program.Api("checkbook&licencia=LIC-AUD-1"));
        }

        [Fact]
        public void PromoCodeMakesALicenceOnce()
        {
            // The promotion id from the first row of validateCode is spent by getCode, after which
            // the code no longer validates.
            var promo = program.ApiJson("validateCode&codigo=OTONO-2024")["rs"][0];
            Assert.True((bool)program.ApiJson("getCode&idpromoc=" + promo["idpromoc"] + "&prestamo=1&perpetuidad=0&nprestamo=15&idlibro=104")["success"]);
            Assert.False((bool)program.ApiJson("validateCode&codigo=OTONO-2024")["success"]);
        }
    }
}
