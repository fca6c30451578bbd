// Stand-in for the EmbedIO web server library (not served here): serving a static folder, on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace EmbedIO.Files
{
    public sealed class FileModule : WebModuleBase
    {
        /// <summary>
        /// Only three extensions get a type and the rest go out as application/octet-stream;
        /// EmbedIO's FileModule uses a far larger MIME table.
        /// </summary>
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".html"] = "text/html", [".js"] = "text/javascript", [".css"] = "text/css",
        };

        private readonly string root;

        public FileModule(string baseRoute, string fileSystemPath)
            : base(baseRoute)
        {
            root = Path.GetFullPath(fileSystemPath).TrimEnd(Path.DirectorySeparatorChar);
        }

        // Nothing is cached: every request reads the file again.
        public FileModule WithContentCaching(bool value)
        {
            return this;
        }

        internal override async Task<bool> HandleAsync(IHttpContext context, string relativePath)
        {
            if (context.Request.HttpMethod != "GET")
            {
                return false;
            }
            string path = root;
            foreach (string segment in Segments(relativePath))
            {
                string name = Uri.UnescapeDataString(segment);
                if (name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
                    || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    return false;
                }
                path = Path.Combine(path, name);
            }
            path = Path.GetFullPath(path);
            // A folder path is not served here; EmbedIO's FileModule answers it with a default
            // document such as index.html.
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
            {
                return false;
            }
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                context.Response.ContentType = MimeTypes.TryGetValue(Path.GetExtension(path), out string type) ? type : "application/octet-stream";
                context.Response.ContentLength64 = file.Length;
                await file.CopyToAsync(context.Response.OutputStream).ConfigureAwait(false);
            }
            return true;
        }
    }

    public static class FileModuleExtensions
    {
        // isImmutable only matters to caching, which this stand-in does not do.
        public static WebServer WithStaticFolder(this WebServer server, string baseRoute, string fileSystemPath, bool isImmutable, Action<FileModule> configure)
        {
            var module = new FileModule(baseRoute, fileSystemPath);
            configure?.Invoke(module);
            return server.AddModule(module);
        }
    }
}
