/*
 * Serves the files inside a locally stored EPUB through an EmbedIO web API and supplies helpers
 * that prepare that content for an embedded reader. The controller takes a licence from the route
 * and an optional "f" query naming a file inside the book, defaulting to the first
 * table-of-contents entry. It loads the bytes through LocalData, picks a content type from the
 * path and streams them out. EpubContent can rewrite relative links in HTML and CSS so each one
 * points back at this endpoint as bPath + licencia + "?f=" + path, and it can inject reader
 * scripts into pages. It also flattens the NCX navigation tree into a JSON chapter list; the
 * remaining classes are plain records.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using EpubSharp;
using HtmlAgilityPack;
using Newtonsoft.Json;

namespace SpiralReaderWindowsH
{
    public class LicenciaMarcador
    {
        public int Id { get; set; }
        public string licencia { get; set; }
        public int page { get; set; }
        public DateTime datemarcador { get; set; }
        public string texto { get; set; }
        public string etiqueta { get; set; }
    }
    public class LicenciaCitacion
    {
        public int Id { get; set; }
        public string licencia { get; set; }

        public string estilo { get; set; }
        public string formato { get; set; }
    }
    /// <summary>
    /// One entry of the flattened table of contents; orderid is its zero-based position in
    /// depth-first order, and filename is the content path prefixed with the OPS directory.
    /// </summary>
    public class Chapter
    {
        public int orderid { get; set; }
        public string title { get; set; }
        public string filename { get; set; }
        
    }
    public class LicenciaChapterView
    {
        public int Id { get; set; }
        public string licencia { get; set; }
        public string filename { get; set; }
    }
    /// <summary>
    /// Same shape as LicenciaMarcador, but the entry is located by filename instead of a page
    /// number.
    /// </summary>
    public class LicenciaEpubMarcador
    {
        public int Id { get; set; }
        public string licencia { get; set; }
        public string filename { get; set; }
        public DateTime datemarcador { get; set; }
        public string texto { get; set; }
        public string etiqueta { get; set; }
    }
    public class AudioAvance
    {
        public int Id { get; set; }
        public string licencia { get; set; }
        public int numero { get; set; }
        public int seconds { get; set; }
    }
    public class EpubContent
    {
        /// <summary>
        /// A static initializer runs once, so this prefix is fixed from whatever
        /// LocalData.baseLocalURL holds when the type is first used.
        /// </summary>
        private static string bPath = LocalData.baseLocalURL+ "epubview/";
        public static String  GetRootEpubPath(EpubBook book)
        {
            // Directory of the package file inside the archive, for example "OEBPS" for
            // "OEBPS/content.opf"; content paths in the NCX are relative to it.
            return Path.GetDirectoryName(book.Format.Ocf.RootFilePath);
        }
        public static Boolean IsHtml(string fileName)
        {
            // The match is a substring test on the extension, so ".xhtml" and ".html" also satisfy
            // the ".htm" test, and an extension that merely contains one of these strings counts
            // as HTML.
            string ext = Path.GetExtension(fileName);
            Boolean  response = false;
            if (ext.IndexOf(".html") != -1 || ext.IndexOf(".xhtml") != -1 || ext.IndexOf(".htm") != -1 || ext.IndexOf(".xml") != -1) response = true;
            return response;
        }
        public static Boolean IsCss(string fileName)
        {
            string ext = Path.GetExtension(fileName);
            Boolean response = false;
            if (ext.IndexOf(".css") != -1) response = true;
            return response;
        }
        public static Boolean IsJavaScript(string fileName)
        {
            string ext = Path.GetExtension(fileName);
            Boolean response = false;
            if (ext.IndexOf(".js") != -1) response = true;
            return response;
        }
        public static string ReplaceRelativePath(string path, string relativepath)
        {
            // Resolves leading ".." segments against the directory of the referring file. Example:
            // path "../images/a.png" with relativepath "OEBPS/Text" gives fi = 0, the ".." becomes
            // "OEBPS", q = 1, and the result is "OEBPS/images/a.png".
            string nvalue = "";
            var pathParts = path.Split('/');
            var relativeParts = relativepath.Split('/');
            int fi = relativeParts.Length - 2;
            int i, q = 0;
            for (i = 0; i < pathParts.Length; i++) {
                if (pathParts[i] == "..") {
                    // Each successive ".." takes the next directory up, walking relativeParts
                    // backwards from its second-to-last element.
                    pathParts[i] = relativeParts[fi - i];
                    q++;
                }
            }
            int otm = -1;
            // With two or more ".." the first replaced part is dropped. Example: "../../img/a.png"
            // against "A/B/C" yields parts B, A, img, a.png, and skipping index 0 gives
            // "A/img/a.png".
            if (q > 1) otm = 0;
            for (int k = pathParts.Length - 1; k > otm; k--)
            {
                nvalue = pathParts[k] + "/" + nvalue;
            }
            // Removes the trailing "/" left by the loop, which appends one after every part.
            nvalue = nvalue.Substring(0,nvalue.Length-1);
            return nvalue;
        }
        public static MemoryStream ProcessHTML(System.IO.MemoryStream Ostream, string licencia, string ops, string fileDirectory)
        {
            HtmlDocument doc = new HtmlDocument();
            // Streams the HTML from Ostream into an HtmlAgilityPack document. The licencia and
            // fileDirectory arguments are used only to build the rewritten URLs, and ops is not
            // read here.
            doc.Load(Ostream,true);
            foreach (HtmlNode link in doc.DocumentNode.Descendants())
            {
                var href = link.Attributes["href"];
                if (href != null)
                {
                    // Absolute http/https links and in-page fragments starting with "#" are left
                    // untouched; every other href is routed back through this endpoint.
                    if (href.Value.IndexOf("http:") == -1  && href.Value.IndexOf("https:") == -1 && href.Value.IndexOf("#") != 0)
                    {
                        if (href.Value.IndexOf("../")!=-1)
                        {
                            href.Value = bPath + licencia + "?f=" + ReplaceRelativePath(href.Value,fileDirectory);
                        }
                        else
                        {
                            href.Value = bPath + licencia + "?f=" + fileDirectory + "/" + href.Value;
                        }
                    }
                }

                HtmlAttribute src = link.Attributes["src"];
                // Unlike href, src values are not checked for a leading "#"; every non-http(s) src
                // is rewritten.
                if (src != null && src.Value.IndexOf("http:") == -1 && src.Value.IndexOf("https:") == -1)
                {
                    if (src.Value.IndexOf("../") != -1)
                    {
                        src.Value = bPath + licencia + "?f=" + ReplaceRelativePath(src.Value,fileDirectory);
                    }
                    else
                    {
                        src.Value = bPath + licencia + "?f=" + fileDirectory + "/" + src.Value;
                    }
                }
            }

            if (doc.DocumentNode.SelectNodes("//img") != null)
            {
                foreach (var imgI in doc.DocumentNode.SelectNodes("//img"))
                {
                    // Sets loading="lazy" on every img in the page.
                    imgI.Attributes.Add("loading", "lazy");
                }
            }
            string css = @"<style>body { padding:20px; } .highlight {background-color: yellow;}mark {background: yellow;}mark.current {background: orange;}</style>";
            string script_mark = "<script src=\"/script/mark.min.js\"></script>";
            string script_jquery = "<script src=\"/script/jquery-3.7.1.min.js\"></script>";
            string script_debounce = "<script src=\"/script/debounce.js\"></script>";
            string script_withinviewport = "<script src=\"/script/withinviewport.js\"></script>";
            string script_jwithinviewport = "<script src=\"/script/jquery.withinviewport.js\"></script>";
            // The injected page expects to run in a frame whose parent defines activateText,
            // saveLastView, gotoNextFile, gotoPrevFile, preventNext and displaymarcadores. After
            // 1500 ms of scroll quiet it reports the first in-viewport element with an id, or
            // 'noid'. At the very bottom it goes to the next file unless parent.preventNext is
            // set, which it then clears; at scroll top it goes to the previous file. It also adds
            // functions that set text markers and jump to them, run a search and step through its
            // results, and change the zoom.
            string script = @"<script>var content; var results; var currentClass=""current""; var offsetTop=50; var currentIndex=0;function goToMarker(id) {$("".M"" + id + ""mrk"")[0].scrollIntoView(true);}function addmarker(texto,id) {var instance = new Mark(document.querySelector(""body""));instance.mark(texto,{""separateWordSearch"":false,""acrossElements"":true,""accuracy"":""exactly"",""className"":""M"" +id + ""mrk""});}function getSelectedText() {var text='';if (typeof window.getSelection != 'undefined') {text = window.getSelection().toString();} else if (typeof document.selection != 'undefined' && document.selection.type == 'Text') {text = document.selection.createRange().text;} return text;}function setZoom(nzoom) {var $affectedElements = $(""p, h1, h2, h3, h4, h5, h6"");$affectedElements.each(function(){var $this = $(this);$this.css( ""font-size"" , parseInt($this.css(""font-size""))+nzoom );});}function activateText() {var selectedText = getSelectedText();if (selectedText) {parent.activateText();}} document.onmouseup = activateText;
 document.onkeyup = activateText;
$(window).scroll($.debounce( 1500, true, function(){}));$(window).scroll($.debounce( 1500, function(){var isid = false;$(""*"").withinviewport().each(function() {if($(this)[0].id!='') {parent.saveLastView($(this)[0].id); isid=true;return false;}});if(!isid) {parent.saveLastView('noid');} var scrollHeight = $(document).height(); var scrollPosition = $(window).height() + $(window).scrollTop(); if ((scrollHeight - scrollPosition) / scrollHeight === 0) { if(!parent.preventNext) {parent.gotoNextFile();} else {parent.preventNext=false;}} else { if ($(window).scrollTop()==0) { parent.gotoPrevFile() }}}));function jumpTo() {if (results.length) {var position,current = results.eq(currentIndex);results.removeClass(currentClass);if (current.length) {current.addClass(currentClass);position = current.offset().top - offsetTop;window.scrollTo(0, position);}}}function searchText(searchVal) { var content = new Mark(document.querySelector(""body""));content.unmark({done: function() {content.mark(searchVal, {""separateWordSearch"":false,""acrossElements"":true,""accuracy"":""exactly"",done: function() {results = $(""body"").find(""mark"");currentIndex = 0;jumpTo();}});}});}function nextSearch(isprev) {if (results.length) {if(isprev) {currentIndex = currentIndex - 1;}else {currentIndex = currentIndex + 1;}if (currentIndex < 0) {currentIndex = results.length - 1;}if (currentIndex > results.length - 1) {currentIndex = 0;}jumpTo();}}$(document).ready(function(){ parent.saveLastView('forced',window.location.href);  setTimeout(function() { parent.displaymarcadores(); },750); });</script>";
            HtmlNode head = doc.DocumentNode.SelectSingleNode("//head");
            string meta_viewport = "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">";

            string uikit_css = "<link rel=\"stylesheet\" href=\"/uikit/css/uikit.min.css\" />";
            string uikit_js = "<script src=\"/uikit/js/uikit.min.js\"></script>";
            string uikit_icon = "<script src=\"/uikit/js/uikit-icons.min.js\"></script>";
            // PrependChild puts each node first, so these calls run in reverse. The final head
            // order is viewport meta, jQuery, mark.js, the viewport plugins, debounce, the style,
            // UIkit and finally the inline script, so jQuery loads before the code that uses $.
            // SelectSingleNode returns null when the page has no head, and this call then throws.
            head.PrependChild(HtmlNode.CreateNode(script));
            head.PrependChild(HtmlNode.CreateNode(uikit_icon));
            head.PrependChild(HtmlNode.CreateNode(uikit_js));
            head.PrependChild(HtmlNode.CreateNode(uikit_css));
            head.PrependChild(HtmlNode.CreateNode(css));
            head.PrependChild(HtmlNode.CreateNode(script_debounce));
            head.PrependChild(HtmlNode.CreateNode(script_jwithinviewport));
            head.PrependChild(HtmlNode.CreateNode(script_withinviewport));
            head.PrependChild(HtmlNode.CreateNode(script_mark));
            head.PrependChild(HtmlNode.CreateNode(script_jquery));
            head.PrependChild(HtmlNode.CreateNode(meta_viewport));
            HtmlNode body= doc.DocumentNode.SelectSingleNode("//body");
            string div_end = "<div style=\"display:table; width:100%;height:200px; min-height:200px;border-bottom:1px dotted #d5d5d5;\">&nbsp;</div>";
            // Appends a 200px spacer block at the end of the body, after the chapter content; body
            // must exist, as with head.
            body.AppendChild(HtmlNode.CreateNode(div_end));
            string html = doc.DocumentNode.OuterHtml;
            // The rewritten document is re-encoded as UTF-8 and returned with Position 0 so
            // callers can read it straight away.
            return new MemoryStream(Encoding.UTF8.GetBytes(html)) { Position = 0 };
        }
        public static MemoryStream ProcessCss(System.IO.MemoryStream Ostream, string licencia, string ops, string fileDirectory)
        {
            StreamReader st = new StreamReader(Ostream);
            string line;
            StringBuilder sb = new StringBuilder();
            while ((line = st.ReadLine()) != null)
            {
                // Only the first "(" and first ")" on a line are used, so at most one url() per
                // line is rewritten, and a line containing "url" without both parentheses passes
                // through unchanged.
                if (line.IndexOf("url") != -1)
                {
                    var openIndex = line.IndexOf("(");
                    var closeIndex = line.IndexOf(")");
                    string newline="";
                    if (openIndex!=-1 && closeIndex!=-1)
                    {
                        var name = line.Substring(openIndex + 1, closeIndex - openIndex - 1);
                        // Strips double quotes only. For example, url("../fonts/a.ttf") under
                        // "OEBPS/Styles" becomes url(bPath + licencia + "?f=OEBPS/fonts/a.ttf").
                        name=name.Replace("\"", "");
                        if (name.IndexOf("../") != -1)
                        {
                            newline = bPath + licencia + "?f=" + ReplaceRelativePath(name,fileDirectory);
                        }
                        else
                        {
                            newline = bPath + licencia + "?f=" + fileDirectory + "/" + name;
                        }
                        line = line.Substring(0, openIndex + 1) + newline + line.Substring(closeIndex);
                    }
                }
                // Lines are appended without line breaks, so the output CSS is a single line.
                sb.Append(line);
            }
            var css = sb.ToString();
            return new MemoryStream(Encoding.UTF8.GetBytes(css)) { Position = 0 };
        }
        public static string GetOPS(MemoryStream streamEpubFile)
        {
            // Parses the whole EPUB only to read the package location.
            EpubBook book = EpubReader.Read(streamEpubFile, true);
            return GetRootEpubPath(book);
        }
        public static string GetFirstEpubEntry(string licencia)
        {
            // Returns "" when LocalData has no book data for this licence.
            MemoryStream data = LocalData.GetBookFile(licencia, "dcf");
            if (data == null) return "";
            EpubBook book = EpubReader.Read(data, true);
            string rootfile = GetRootEpubPath(book);
            // Takes the first top-level navigation point in NCX order as the book's starting file.
            string entryfile= book.Format.Ncx.NavMap.NavPoints.OfType<EpubSharp.Format.NcxNavPoint>().FirstOrDefault().ContentSrc;
            return rootfile+ "/"+entryfile;
        }

        /// <summary>
        /// Adds the children of navpoint depth-first in pre-order to the same list and returns that
        /// list. Example: A with children A1 (which has child A1a) and A2 gives orderids A=0, A1=1,
        /// A1a=2, A2=3.
        /// </summary>
        private static List<Chapter> CreateNodeList(EpubSharp.Format.NcxNavPoint navpoint, List<Chapter> listChapters, string ops)
        {
            foreach (var cnavp in navpoint.NavPoints)
            {
                // Taking orderid from Count before Add keeps ids sequential from 0 across all
                // nesting levels.
                Chapter nChapter = new Chapter() { orderid = listChapters.Count, title = cnavp.NavLabelText, filename = ops + "/" + cnavp.ContentSrc };
                listChapters.Add(nChapter);
                listChapters=CreateNodeList(cnavp,listChapters, ops);
            }
            return listChapters;
        }
        public static string GetContentTable(string licencia)
        {
            
            MemoryStream data = LocalData.GetBookFile(licencia, "dcf");
            // The response is a JSON string either way; callers test "success" before reading
            // "rs".
            if (data == null) return "{\"success\":false}";
            EpubBook book = EpubReader.Read(data, true);
            EpubSharp.Format.NcxNapMap navmap = book.Format.Ncx.NavMap;
            string ops = Path.GetDirectoryName(book.Format.Ocf.RootFilePath);
            ICollection<EpubSharp.Format.NcxNavPoint> listofnap = navmap.NavPoints;

            List<Chapter>listChapters= new List<Chapter>();

            foreach (var navpoint in listofnap)
            {
                Chapter nChapter = new Chapter() { orderid = listChapters.Count, title=navpoint.NavLabelText, filename = ops + "/" + navpoint.ContentSrc };
                listChapters.Add(nChapter);
                // Each top-level point is added before its subtree, keeping document order across
                // the whole list.
                listChapters=CreateNodeList(navpoint,listChapters, ops);
            }
            string resultrs = JsonConvert.SerializeObject(listChapters);
            // The chapter array is embedded as the "rs" value, each element carrying orderid,
            // title and filename.
            return "{\"success\":true,\"rs\":"+resultrs+"}";
        }

    }
    class EpubController : WebApiController
    {
        [Route(HttpVerbs.Any, "/{licencia}")]
        public async Task GetData(string licencia)
        {
            // When the user-agent check fails, nothing is written and the response is left as it
            // is.
            if (LocalData.ValidateNav(HttpContext.Request.UserAgent))
            {
                NameValueCollection rqQuery = HttpContext.Request.QueryString;
                string selectedfile = "";
                if (rqQuery["f"] != null)
                {
                    // The "f" value is used as given, as a path inside the EPUB, which is the form
                    // the rewritten links carry.
                    selectedfile = rqQuery["f"];
                }
                else
                {
                    selectedfile = EpubContent.GetFirstEpubEntry(licencia);
                }
                MemoryStream outStream = LocalData.GetEpubContentFile(licencia, "dcf", selectedfile);
                // The checks run in order and a later match overrides an earlier one; they test
                // the whole path, not just its extension, and a path matching none keeps the
                // default content type.
                if (EpubContent.IsHtml(selectedfile)) HttpContext.Response.ContentType = "text/html";
                if (selectedfile.IndexOf(".css") != -1) HttpContext.Response.ContentType = "text/css";
                if (selectedfile.IndexOf(".svg") != -1) HttpContext.Response.ContentType = "image/svg+xml";
                if (selectedfile.IndexOf(".js") != -1) HttpContext.Response.ContentType = "text/javascript";
                using (Stream stream = HttpContext.OpenResponseStream(false, true))
                {
                    await outStream.CopyToAsync(stream);
                }
                // The source stream is closed only after it has been copied and the response
                // stream disposed.
                outStream.Close();
            }
        }
    }
}
