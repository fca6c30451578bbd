// Stands in for the remote book service: builds the files it hands out (PDF, EPUB, audiobook zip, WAV, PNG, .dcmf).
// It is not the real service; every file is made here from the seed data.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BookService
{
    public static class Files
    {
        public static byte[] Content(JObject b)
        {
            if (b["paginas"] != null)
            {
                return Pdf((string)b["titulo"], b["paginas"].Select(p => (string)p).ToArray());
            }
            if (b["capitulos"] != null)
            {
                return Epub(b);
            }
            var index = new JObject { ["success"] = true, ["totalrs"] = b["pistas"].Count(), ["rs"] = b["pistas"] };
            var files = b["pistas"].Select(p => ((string)p["archivo"], Wav(220 + 110 * (int)p["numero"])));
            return Zip(files.Prepend((b["ialibrop"] + ".json", Utf(index.ToString()))).ToArray());
        }

        // A PDF 1.4 file, one Helvetica page per text, with a correct xref table (Latin-1 text, WinAnsi font).
        public static byte[] Pdf(string title, string[] pages)
        {
            var objs = new System.Collections.Generic.List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var kids = new StringBuilder();
            for (int i = 0; i < pages.Length; i++)
            {
                var s = new StringBuilder("BT /F1 16 Tf 72 730 Td (" + Esc(title) + ") Tj /F1 11 Tf 16 TL 0 -32 Td");
                foreach (var line in Wrap(pages[i], 88))
                {
                    s.Append(" (" + Esc(line) + ") Tj T*");
                }
                s.Append(" ET BT /F1 9 Tf 300 40 Td (" + (i + 1) + ") Tj ET");
                kids.Append(objs.Count + 1).Append(" 0 R ");
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objs.Count + 2) + " 0 R >>");
                objs.Add("<< /Length " + s.Length + " >>\nstream\n" + s + "\nendstream");
            }
            objs[1] = "<< /Type /Pages /Kids [" + kids.ToString().Trim() + "] /Count " + pages.Length + " >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var xref = new StringBuilder("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
            for (int i = 0; i < objs.Count; i++)
            {
                xref.Append(pdf.Length.ToString("D10") + " 00000 n \n");
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int start = pdf.Length;
            pdf.Append(xref).Append("trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + start + "\n%%EOF\n");
            return Encoding.GetEncoding(28591).GetBytes(pdf.ToString());
        }

        static string Esc(string s)
        {
            return s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }

        static string[] Wrap(string text, int width)
        {
            var lines = new System.Collections.Generic.List<string>();
            string line = "";
            foreach (var w in text.Split(' '))
            {
                if (line.Length + w.Length + 1 > width)
                {
                    lines.Add(line);
                    line = "";
                }
                line = line == "" ? w : line + " " + w;
            }
            lines.Add(line);
            return lines.ToArray();
        }

        // An EPUB 2: mimetype stored first, container, OPF, nested NCX, XHTML chapters, a stylesheet with url(...) and images.
        public static byte[] Epub(JObject b)
        {
            var caps = b["capitulos"].Cast<JObject>().ToArray();
            string title = X((string)b["titulo"]), uid = "urn:isbn:" + b["isbnebook"];
            string head = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
            var opf = new StringBuilder(head + "<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"2.0\" unique-identifier=\"bookid\">"
                + "<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>" + title + "</dc:title><dc:creator>" + X((string)b["autor"])
                + "</dc:creator><dc:language>es</dc:language><dc:identifier id=\"bookid\">" + uid + "</dc:identifier></metadata><manifest>"
                + "<item id=\"ncx\" href=\"toc.ncx\" media-type=\"application/x-dtbncx+xml\"/><item id=\"css\" href=\"Styles/style.css\" media-type=\"text/css\"/>"
                + "<item id=\"faro\" href=\"Images/faro.png\" media-type=\"image/png\"/><item id=\"ola\" href=\"Images/ola.png\" media-type=\"image/png\"/>");
            var spine = new StringBuilder();
            var nav = new StringBuilder();
            bool open = false;
            var files = new System.Collections.Generic.List<(string, byte[])>
            {
                ("mimetype", Utf("application/epub+zip")),
                ("META-INF/container.xml", Utf(head + "<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles>"
                    + "<rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>")),
                ("OEBPS/Styles/style.css", Utf("body { font-family: serif; margin: 1em; }\nh1 { color: #1d4e6b; padding-left: 40px;\nbackground: url(../Images/ola.png) no-repeat left center; }\nimg { max-width: 100%; }\n")),
                ("OEBPS/Images/faro.png", Png(160, 120, (x, y) => y > 90 ? 0x1d4e6b : x > 70 && x < 90 && y > 20 ? 0xf0f0f0 : 0x9cc3da)),
                ("OEBPS/Images/ola.png", Png(32, 32, (x, y) => y > 16 + 6 * Math.Sin(x / 5.0) ? 0x2b7bb9 : 0xffffff))
            };
            for (int i = 0; i < caps.Length; i++)
            {
                var c = caps[i];
                string id = (string)c["id"], t = X((string)c["titulo"]), src = "Text/" + id + ".xhtml";
                opf.Append("<item id=\"" + id + "\" href=\"" + src + "\" media-type=\"application/xhtml+xml\"/>");
                spine.Append("<itemref idref=\"" + id + "\"/>");
                if ((int)c["nivel"] == 1 && open)
                {
                    nav.Append("</navPoint>");
                }
                nav.Append("<navPoint id=\"np" + (i + 1) + "\" playOrder=\"" + (i + 1) + "\"><navLabel><text>" + t + "</text></navLabel><content src=\"" + src + "\"/>");
                if ((int)c["nivel"] == 1)
                {
                    open = true;
                }
                else
                {
                    nav.Append("</navPoint>");
                }
                string body = string.Concat(((string)c["texto"]).Split('\n').Select(p => "<p>" + X(p) + "</p>"));
                string img = i == 0 ? "<p><img src=\"../Images/faro.png\" alt=\"Faro\"/></p>" : "";
                files.Add(("OEBPS/" + src, Utf(head + "<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>" + t
                    + "</title><link rel=\"stylesheet\" type=\"text/css\" href=\"../Styles/style.css\"/></head><body><h1 id=\"" + id + "\">" + t + "</h1>" + img + body + "</body></html>")));
            }
            nav.Append(open ? "</navPoint>" : "");
            files.Insert(2, ("OEBPS/content.opf", Utf(opf + "</manifest><spine toc=\"ncx\">" + spine + "</spine></package>")));
            files.Insert(3, ("OEBPS/toc.ncx", Utf(head + "<ncx xmlns=\"http://www.daisy.org/z3986/2005/ncx/\" version=\"2005-1\"><head><meta name=\"dtb:uid\" content=\""
                + uid + "\"/><meta name=\"dtb:depth\" content=\"2\"/></head><docTitle><text>" + title + "</text></docTitle><navMap>" + nav + "</navMap></ncx>")));
            return Zip(files.ToArray());
        }

        static string X(string s)
        {
            return SecurityElement.Escape(s);
        }

        public static byte[] Utf(string s)
        {
            return new UTF8Encoding(false).GetBytes(s);
        }

        // A zip written by hand so that "mimetype" is really stored (uncompressed), as EPUB readers expect; everything else is deflated.
        public static byte[] Zip(params (string Name, byte[] Data)[] files)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            var dir = new MemoryStream();
            var d = new BinaryWriter(dir);
            foreach (var f in files)
            {
                bool store = f.Name == "mimetype";
                byte[] data = f.Data, name = Encoding.UTF8.GetBytes(f.Name);
                if (!store)
                {
                    var z = new MemoryStream();
                    using (var ds = new DeflateStream(z, CompressionLevel.Optimal))
                    {
                        ds.Write(f.Data, 0, f.Data.Length);
                    }
                    data = z.ToArray();
                }
                uint offset = (uint)ms.Length, crc = Crc(f.Data);
                foreach (var x in new[] { w, d })
                {
                    x.Write(x == w ? 0x04034b50 : 0x02014b50);
                    if (x == d)
                    {
                        x.Write((short)20);
                    }
                    x.Write(new short[] { 20, 0, (short)(store ? 0 : 8), 0, (44 << 9) | (1 << 5) | 1 }.SelectMany(BitConverter.GetBytes).ToArray());
                    x.Write(crc);
                    x.Write(data.Length);
                    x.Write(f.Data.Length);
                    x.Write((short)name.Length);
                    x.Write((short)0);
                    if (x == d)
                    {
                        x.Write(new byte[10]);
                        x.Write(offset);
                    }
                    x.Write(name);
                }
                w.Write(data);
            }
            uint at = (uint)ms.Length;
            w.Write(dir.ToArray());
            w.Write(0x06054b50);
            w.Write(0);
            w.Write((short)files.Length);
            w.Write((short)files.Length);
            w.Write((uint)dir.Length);
            w.Write(at);
            w.Write((short)0);
            return ms.ToArray();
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
        public static byte[] Wav(double hz)
        {
            int rate = 8000, n = rate * 2;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + n * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // fmt chunk: size 16, PCM, 1 channel, rate, byte rate, block align 2, 16 bits; then the data chunk's header.
            foreach (int v in new[] { 16, 1 | 1 << 16, rate, rate * 2, 2 | 16 << 16, 0x61746164, n * 2 })
            {
                w.Write(v);
            }
            for (int i = 0; i < n; i++)
            {
                double fade = Math.Min(1, Math.Min(i, n - i) / 400.0);
                w.Write((short)(9000 * fade * Math.Sin(2 * Math.PI * hz * i / rate)));
            }
            return ms.ToArray();
        }

        // A truecolour PNG written by hand: px(x, y) gives 0xRRGGBB.
        public static byte[] Png(int w, int h, Func<int, int, int> px)
        {
            var raw = new byte[h * (w * 3 + 1)];
            int k = 0;
            for (int y = 0; y < h; y++)
            {
                raw[k++] = 0;
                for (int x = 0; x < w; x++)
                {
                    int c = px(x, y);
                    raw[k++] = (byte)(c >> 16);
                    raw[k++] = (byte)(c >> 8);
                    raw[k++] = (byte)c;
                }
            }
            var z = new MemoryStream();
            z.WriteByte(0x78);
            z.WriteByte(0x9c);
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true))
            {
                d.Write(raw, 0, raw.Length);
            }
            uint a = 1, b = 0;
            foreach (var r in raw)
            {
                a = (a + r) % 65521;
                b = (b + a) % 65521;
            }
            Be(z, b << 16 | a);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            Be(ihdr, (uint)w);
            Be(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Be(Stream s, uint v)
        {
            s.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }, 0, 4);
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var td = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            Be(s, (uint)data.Length);
            s.Write(td, 0, td.Length);
            Be(s, Crc(td));
        }

        // Book cover (title band, border) or audiobook cover (rings), in the book's colour.
        public static byte[] Cover(JObject b, bool audio)
        {
            int c = Convert.ToInt32((string)b["color"], 16);
            return Png(120, 160, (x, y) =>
            {
                if (x < 4 || y < 4 || x > 115 || y > 155)
                {
                    return 0x202020;
                }
                if (audio)
                {
                    double r = Math.Sqrt((x - 60) * (x - 60) + (y - 80) * (y - 80));
                    return (int)r / 8 % 2 == 0 ? c : 0xf4efe4;
                }
                return y > 30 && y < 60 ? 0xf4efe4 : c;
            });
        }

        public static byte[] Logo(JObject lib)
        {
            int c = Convert.ToInt32((string)lib["color"], 16);
            return Png(64, 64, (x, y) => x > 16 && x < 48 && y > 12 && y < 52 ? (x % 8 == 0 ? c : 0xffffff) : c);
        }

        // The .dcmf: a zip of {lic}.dcf, {lic}.dci and {lic}.dcc, each encrypted the way the app's LocalData.DecryptFile reads it:
        // Rijndael 256-bit key / 128-bit block, CFB, PKCS7, key and IV from Rfc2898 (userkey, 32-byte salt led by the equipment id's first 10 bytes, 50000 rounds).
        public static byte[] Dcmf(string userkey, string equipment, string lic, byte[] dcf, byte[] dci, byte[] dcc)
        {
            var salt = new byte[32];
            var eq = Encoding.UTF8.GetBytes(equipment);
            Array.Copy(eq, salt, Math.Min(10, eq.Length));
            using (var r = new RijndaelManaged { KeySize = 256, BlockSize = 128, Padding = PaddingMode.PKCS7, Mode = CipherMode.CFB })
            {
                var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(userkey), salt, 50000);
                r.Key = kdf.GetBytes(32);
                r.IV = kdf.GetBytes(16);
                Func<byte[], byte[]> enc = d =>
                {
                    using (var t = r.CreateEncryptor())
                    {
                        return t.TransformFinalBlock(d, 0, d.Length);
                    }
                };
                return Zip((lic + ".dcf", enc(dcf)), (lic + ".dci", enc(dci)), (lic + ".dcc", enc(dcc)));
            }
        }
    }
}
