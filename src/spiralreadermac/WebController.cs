/*
 * Handles GET /view/ by building an HTML page from query parameters: v lists view fragments, s
 * lists scripts and f is an optional file name. The head holds fixed stylesheet and script tags,
 * plus one tag per requested script and, when f is given, a script that sets a global file
 * variable. The body concatenates the named fragments read from the bundle's view folder. Local
 * CSS and JS URLs get a millisecond timestamp query, so each page load requests fresh copies.
 */
using System;
using EmbedIO;
using EmbedIO.WebApi;
using Newtonsoft.Json;
using System.Collections.Specialized;
using Foundation;

using System.IO;
using System.Threading.Tasks;
using EmbedIO.Routing;
using System.Text;

namespace spiralreadermac
{
    
    public class WebController: WebApiController
    {

        /// <summary>
        /// The result is milliseconds since the Unix epoch, from UtcNow ticks minus 1970-01-01
        /// ticks. For example, 1.5 s past the epoch is 15,000,000 ticks, and dividing by 10,000
        /// gives "1500".
        /// </summary>
        public static string GetCurrentTimeMillis()
        {
            return ((DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond).ToString();
        }

        // construye la cabecera del documento html con las referencias a los scripts que van a ser cargados
        private string ConstructHead(string[] scripts, string filename)
        {
            // The timestamp is read once per tag, so tags built within the same millisecond share
            // a value.
            string content = "<meta charset=\"utf-8\" /><title>Spiral Reader</title><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><link rel=\"stylesheet\" href=\"/uikit/css/uikit.min.css\" /><link rel=\"stylesheet\" href=\"/styles.css?v="+ GetCurrentTimeMillis()+"\" /><script src=\"/uikit/js/uikit.min.js\"></script><script src=\"/uikit/js/uikit-icons.min.js\"></script><script src=\"/script/jquery-3.2.1.min.js\"></script><script src=\"/script/utils.js?v="+ GetCurrentTimeMillis() + "\"></script>";
            foreach (string s in scripts)
            {
                // Each name is HTML-encoded for the src attribute and resolved under /script/.
                content += "<script src=\"/script/" + System.Net.WebUtility.HtmlEncode(s) + "?v="+ GetCurrentTimeMillis() + "\"></script>";
            }

            // An absent f and an f given as an empty string are treated alike, and neither emits a
            // variable.
            if(filename!= "")
            {
                // JsonConvert.ToString wraps the name in single quotes and escapes HTML-sensitive
                // characters, so it stays one JavaScript string literal inside the script element.
                content += "<script>var file=" + JsonConvert.ToString(filename, '\'', StringEscapeHandling.EscapeHtml) + ";</script>";
            }

            return content;
        } 

        // construye el cuerpo del documento
        private string ConstructBody(string[] viewfilename)
        {

            // todas las vistas se ubican en la carpeta view
            string viewpath = Path.Combine(NSBundle.MainBundle.ResourcePath, "view");
            // The trailing separator makes the prefix test below reject a sibling folder such as
            // view2, whose path merely starts with the same text.
            string viewroot = Path.GetFullPath(viewpath);
            if (!viewroot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                viewroot += Path.DirectorySeparatorChar;
            }

            string content = "";
            foreach (string s in viewfilename)
            {
                // para cada vista dentro de la carpeta view, se carga el contenido del archivo html
                string fullpath = Path.GetFullPath(Path.Combine(viewpath, s));
                // Names that resolve outside the view folder, such as ../Info.plist, are skipped
                // without being read.
                if (!fullpath.StartsWith(viewroot, StringComparison.Ordinal))
                {
                    continue;
                }
                // A listed file that is missing inside the folder makes ReadAllText throw, which
                // fails the whole request.
                content += File.ReadAllText(fullpath);
            }

            return content;
        }

        [Route(EmbedIO.HttpVerbs.Get, "/")]
        public async Task GetData()
        {

            NameValueCollection nvc = base.HttpContext.Request.QueryString;

            // capturar los nombre de los archivos a cargar para la vista, scripts y filename
            string viewfilename = nvc["v"] ?? "";

            string filename = "";
            string[] script = new string[0];
            if (nvc["s"] != null)
            {
                script = nvc["s"].Split(',');
            }
            if (nvc["f"] != null)
            {
                filename = nvc["f"];
            }

            // separar en un []
            string[] viewsname = viewfilename.Split(',');

            // data final
            string data = @"<!DOCTYPE html><head>" + ConstructHead(script, filename) + "</head><body>" + ConstructBody(viewsname) + "</body>";

            // The page is sent as UTF-8 to match the meta charset declared in the head.
            await HttpContext.SendStringAsync(data, "text/html", Encoding.UTF8);
        }
    }
}
