// Stands in for the remote book service (not the real one): the files it hands out.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace BookService;

public static class Files
{
    public static byte[] Content(JObject b)
    {
        return b["paginas"] != null ? Pdf(b) : b["capitulos"] != null ? Epub(b) : Audio(b);
    }

    // The tracks and their index, zipped.
    static byte[] Audio(JObject b)
    {
        var tracks = b["pistas"].Select(p => ((string)p["archivo"], Wav(220 + 110 * (int)p["numero"])));
        var index = new JObject { ["success"] = true, ["totalrs"] = b["pistas"].Count(), ["rs"] = b["pistas"] };
        return Zip(tracks.Prepend((b["ialibrop"] + ".json", Utf(index.ToString()))).ToArray());
    }

    // A PDF, one page per text, with a correct xref table.
    static byte[] Pdf(JObject b)
    {
        var pages = (JArray)b["paginas"];
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
        string kids = "";
        for (int i = 0; i < pages.Count; i++)
        {
            var lines = Regex.Matches((string)pages[i], "(.{1,88})( |$)").Cast<Match>().Select(m => $" ({Esc(m.Groups[1].Value)}) Tj T*");
            string s = $"BT /F1 16 Tf 72 730 Td ({Esc((string)b["titulo"])}) Tj /F1 11 Tf 16 TL 0 -32 Td{string.Concat(lines)} ET BT /F1 9 Tf 300 40 Td ({i + 1}) Tj ET";
            kids += $" {objs.Count + 1} 0 R";
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count + 2} 0 R >>");
            objs.Add($"<< /Length {s.Length} >>\nstream\n{s}\nendstream");
        }
        objs[1] = $"<< /Type /Pages /Kids [{kids.Trim()}] /Count {pages.Count} >>";
        var pdf = new StringBuilder("%PDF-1.4\n");
        string xref = $"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n";
        for (int i = 0; i < objs.Count; i++)
        {
            xref += $"{pdf.Length:D10} 00000 n \n";
            pdf.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        pdf.Append($"{xref}trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{pdf.Length}\n%%EOF\n");
        return Encoding.GetEncoding(28591).GetBytes(pdf.ToString());
    }

    static string Esc(string s)
    {
        return Regex.Replace(s, @"[\\()]", @"\$0");
    }

    // An EPUB 2 with a nested NCX, a stylesheet with url(...) and two images.
    static byte[] Epub(JObject b)
    {
        string head = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n", title = X((string)b["titulo"]), uid = "urn:isbn:" + b["isbnebook"], items = "", spine = "", nav = "";
        var chapters = new List<(string, byte[])>();
        bool open = false;
        foreach (var c in b["capitulos"])
        {
            string id = (string)c["id"], t = X((string)c["titulo"]), src = $"Text/{id}.xhtml", img = chapters.Count == 0 ? "<p><img src=\"../Images/faro.png\" alt=\"Faro\"/></p>" : "";
            string body = string.Concat(((string)c["texto"]).Split('\n').Select(p => $"<p>{X(p)}</p>"));
            bool top = (int)c["nivel"] == 1;
            int n = chapters.Count + 1;
            items += Item(id, src, "application/xhtml+xml");
            spine += $"<itemref idref=\"{id}\"/>";
            nav += (top && open ? "</navPoint>" : "") + $"<navPoint id=\"np{n}\" playOrder=\"{n}\"><navLabel><text>{t}</text></navLabel><content src=\"{src}\"/>" + (top ? "" : "</navPoint>");
            open |= top;
            chapters.Add(("OEBPS/" + src, Utf($"{head}<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>{t}</title><link rel=\"stylesheet\" type=\"text/css\" href=\"../Styles/style.css\"/></head>"
                + $"<body><h1 id=\"{id}\">{t}</h1>{img}{body}</body></html>")));
        }
        string opf = $"{head}<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"2.0\" unique-identifier=\"bookid\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">"
            + $"<dc:title>{title}</dc:title><dc:creator>{X((string)b["autor"])}</dc:creator><dc:language>es</dc:language><dc:identifier id=\"bookid\">{uid}</dc:identifier></metadata><manifest>"
            + Item("ncx", "toc.ncx", "application/x-dtbncx+xml") + Item("css", "Styles/style.css", "text/css") + Item("faro", "Images/faro.png", "image/png")
            + Item("ola", "Images/ola.png", "image/png") + $"{items}</manifest><spine toc=\"ncx\">{spine}</spine></package>";
        string ncx = $"{head}<ncx xmlns=\"http://www.daisy.org/z3986/2005/ncx/\" version=\"2005-1\"><head><meta name=\"dtb:uid\" content=\"{uid}\"/><meta name=\"dtb:depth\" content=\"2\"/></head>"
            + $"<docTitle><text>{title}</text></docTitle><navMap>{nav}{(open ? "</navPoint>" : "")}</navMap></ncx>";
        var files = new List<(string, byte[])>
        {
            ("mimetype", Utf("application/epub+zip")),
            ("META-INF/container.xml", Utf(head + "<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles>"
                + "<rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>")),
            ("OEBPS/content.opf", Utf(opf)),
            ("OEBPS/toc.ncx", Utf(ncx)),
            ("OEBPS/Styles/style.css", Utf("body { font-family: serif; margin: 1em; }\nh1 { color: #1d4e6b; padding-left: 40px;\nbackground: url(../Images/ola.png) no-repeat left center; }\nimg { max-width: 100%; }\n")),
            ("OEBPS/Images/faro.png", Png(160, 120, (x, y) => y > 90 ? 0x1d4e6b : x > 70 && x < 90 && y > 20 ? 0xf0f0f0 : 0x9cc3da)),
            ("OEBPS/Images/ola.png", Png(32, 32, (x, y) => y > 16 + 6 * Math.Sin(x / 5.0) ? 0x2b7bb9 : 0xffffff))
        };
        return Zip(files.Concat(chapters).ToArray());
    }

    static string Item(string id, string href, string type)
    {
        return $"<item id=\"{id}\" href=\"{href}\" media-type=\"{type}\"/>";
    }

    static string X(string s)
    {
        return SecurityElement.Escape(s);
    }

    public static byte[] Utf(string s)
    {
        return Encoding.UTF8.GetBytes(s);
    }

    // The lowest size bytes of each value, little-endian.
    static IEnumerable<byte> Le(int size, params long[] values)
    {
        return values.SelectMany(v => BitConverter.GetBytes(v).Take(size));
    }

    // A zip by hand, every entry stored: EPUB readers expect "mimetype" so.
    static byte[] Zip(params (string Name, byte[] Data)[] files)
    {
        var zip = new List<byte>();
        var dir = new List<byte>();
        foreach (var (file, data) in files)
        {
            var name = Utf(file);
            // Version, flags, method, time, date, CRC, sizes, name length, extra length.
            var head = Le(2, 20, 0, 0, 0, 44 << 9 | 1 << 5 | 1).Concat(Le(4, Crc(data), data.Length, data.Length, name.Length)).ToArray();
            dir.AddRange(Le(4, 0x02014b50).Concat(Le(2, 20)).Concat(head).Concat(new byte[10]).Concat(Le(4, zip.Count)).Concat(name));
            zip.AddRange(Le(4, 0x04034b50).Concat(head).Concat(name).Concat(data));
        }
        return zip.Concat(dir).Concat(Le(4, 0x06054b50, 0, files.Length * 0x10001, dir.Count, zip.Count)).Concat(new byte[2]).ToArray();
    }

    static uint Crc(byte[] data)
    {
        uint crc = 0xffffffff;
        foreach (var t in data)
        {
            crc ^= t;
            for (int i = 0; i < 8; i++)
            {
                crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1;
            }
        }
        return ~crc;
    }

    // A 2 s mono 16-bit 8 kHz tone with short fades.
    static byte[] Wav(double hz)
    {
        int rate = 8000, n = rate * 2;
        var samples = Enumerable.Range(0, n).Select(i => (long)(9000 * Math.Min(1, Math.Min(i, n - i) / 400.0) * Math.Sin(2 * Math.PI * hz * i / rate)));
        // fmt: size, PCM, mono, rate, byte rate, block align, 16 bits; "data" and its size.
        var head = Le(4, 36 + n * 2).Concat(Utf("WAVEfmt ")).Concat(Le(4, 16, 1 | 1 << 16, rate, rate * 2, 2 | 16 << 16, 0x61746164, n * 2));
        return Utf("RIFF").Concat(head).Concat(Le(2, samples.ToArray())).ToArray();
    }

    // A PNG: px(x, y) gives 0xRRGGBB.
    static byte[] Png(int w, int h, Func<int, int, int> px)
    {
        using var bmp = new Bitmap(w, h);
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                bmp.SetPixel(x, y, Color.FromArgb(255 << 24 | px(x, y)));
            }
        }
        var png = new MemoryStream();
        bmp.Save(png, ImageFormat.Png);
        return png.ToArray();
    }

    // Book cover (gBP), audiobook cover (GAP) or library logo (gBL), in the item's colour.
    public static byte[] Picture(JToken o, string a)
    {
        int c = Convert.ToInt32((string)o["color"], 16);
        if (a == "gBL")
        {
            return Png(64, 64, (x, y) => x > 16 && x < 48 && y > 12 && y < 52 ? (x % 8 == 0 ? c : 0xffffff) : c);
        }
        return Png(120, 160, (x, y) =>
        {
            if (x < 4 || y < 4 || x > 115 || y > 155)
            {
                return 0x202020;
            }
            if (a == "GAP")
            {
                double r = Math.Sqrt((x - 60) * (x - 60) + (y - 80) * (y - 80));
                return (int)r / 8 % 2 == 0 ? c : 0xf4efe4;
            }
            return y > 30 && y < 60 ? 0xf4efe4 : c;
        });
    }

    // The .dcmf: {lic}.dcf/.dci/.dcc, encrypted as LocalData.DecryptFile expects, zipped.
    public static byte[] Dcmf(string userkey, string equipment, string lic, byte[] dcf, byte[] dci, byte[] dcc)
    {
        var kdf = new Rfc2898DeriveBytes(userkey, Utf(equipment).Take(10).Concat(new byte[32]).Take(32).ToArray(), 50000);
        using var r = new RijndaelManaged { Mode = CipherMode.CFB, Key = kdf.GetBytes(32), IV = kdf.GetBytes(16) };
        Func<byte[], byte[]> enc = d => r.CreateEncryptor().TransformFinalBlock(d, 0, d.Length);
        return Zip((lic + ".dcf", enc(dcf)), (lic + ".dci", enc(dci)), (lic + ".dcc", enc(dcc)));
    }
}
