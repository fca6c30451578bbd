// Stands in for the remote book service (the /ws/?a=ACTION calls of Spiral Reader); it is not the real service.
// Seed data comes from data/seed.json; tokens, downloads, bookmarks, used codes, new licences and account changes live in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BookService
{
    public class Store
    {
        static readonly string[] Hidden = { "paginas", "capitulos", "pistas", "color" };
        static readonly string[] ByU = { "uLMarc", "gLMarc", "uUS", "gLCit" };
        static readonly string[] WithToken = { "gUL", "gBook", "gBP", "GAP", "uLMarc", "gLMarc", "dL", "rL", "uUS", "gLCit", "gPTxt", "vL", "vCD", "cLC", "gBU", "gBBPDF", "cLB", "tTt" };
        readonly object gate = new object();
        readonly JArray users, news, libs, promos;
        readonly Dictionary<long, JObject> books = new Dictionary<long, JObject>();
        readonly Dictionary<long, byte[]> content = new Dictionary<long, byte[]>();
        readonly List<JObject> lics = new List<JObject>(), marks = new List<JObject>();
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        readonly HashSet<string> downloads = new HashSet<string>(), used = new HashSet<string>();
        int made;

        public Store(JObject seed)
        {
            users = (JArray)seed["users"];
            libs = (JArray)seed["libraries"];
            promos = (JArray)seed["promos"];
            foreach (JObject b in seed["books"])
            {
                books[(long)b["idlibro"]] = b;
                content[(long)b["idlibro"]] = Files.Content(b);
            }
            foreach (var l in seed["licences"])
            {
                var end = l["hasta"].Type == JTokenType.Null ? (DateTime?)null : DateTime.Now.AddDays((int)l["hasta"]);
                AddLic((string)l["licencia"], (string)l["userkey"], (long)l["idlibro"], (int)l["prestamo"], (int)l["perpetuidad"], DateTime.Now.AddDays((int)l["desde"]), end);
            }
            news = new JArray(seed["news"].Select(n => new JObject { ["id"] = n["id"], ["titulo"] = n["titulo"], ["texto"] = n["texto"], ["fecha"] = Fmt(DateTime.Now.AddDays((int)n["dias"])), ["pinned"] = n["pinned"] }));
        }

        static string Fmt(DateTime d)
        {
            return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        static int Int(string s, int def)
        {
            return int.TryParse(s, out int v) ? v : def;
        }

        static bool Expired(JObject l)
        {
            return DateTime.Parse((string)l["f_vencimiento"], CultureInfo.InvariantCulture) < DateTime.Now;
        }

        static Reply Ok(params object[] kv)
        {
            var o = new JObject { ["success"] = true };
            for (int i = 0; i < kv.Length; i += 2)
            {
                o[(string)kv[i]] = kv[i + 1] as JToken ?? JToken.FromObject(kv[i + 1]);
            }
            return Reply.Json(o);
        }

        static Reply List(IEnumerable<JToken> rows, params object[] more)
        {
            var a = new JArray(rows);
            return Ok(new object[] { "totalrs", a.Count, "rs", a }.Concat(more).ToArray());
        }

        JObject AddLic(string id, string user, long book, int prestamo, int perpetuidad, DateTime from, DateTime? to)
        {
            var l = new JObject
            {
                ["licencia"] = id, ["userkey"] = user, ["idlibro"] = book, ["prestamo"] = prestamo, ["perpetuidad"] = perpetuidad,
                ["f_licencia"] = Fmt(from), ["f_vencimiento"] = to == null ? "2099-12-31 23:59:59" : Fmt(to.Value)
            };
            lics.Add(l);
            return l;
        }

        JObject Book(JObject b)
        {
            var r = (JObject)b.DeepClone();
            foreach (var h in Hidden)
            {
                r.Remove(h);
            }
            return r;
        }

        // A gUL row: the book's fields, the licence's fields and whether it is downloaded (on equipment q, or on any when q is empty).
        JObject Row(JObject l, string q)
        {
            var r = Book(books[(long)l["idlibro"]]);
            foreach (var p in l.Properties().Where(p => p.Name != "userkey"))
            {
                r[p.Name] = p.Value;
            }
            string key = l["licencia"] + "|";
            r["descargada"] = downloads.Any(d => string.IsNullOrEmpty(q) ? d.StartsWith(key) : d == key + q) ? 1 : 0;
            return r;
        }

        IEnumerable<JObject> Mine(string user)
        {
            return lics.Where(l => (string)l["userkey"] == user);
        }

        JObject MyLic(string user, string id)
        {
            return Mine(user).FirstOrDefault(l => (string)l["licencia"] == id);
        }

        JObject Cits(JObject b)
        {
            string autor = (string)b["autor"], apellido = autor.Split(' ').Last(), t = (string)b["titulo"], ed = (string)b["editorial"], y = (string)b["anio"];
            var rs = new JArray
            {
                new JObject { ["estilo"] = "APA", ["formato"] = apellido + ", " + autor[0] + ". (" + y + "). " + t + ". " + ed + "." },
                new JObject { ["estilo"] = "MLA", ["formato"] = apellido + ", " + autor.Substring(0, autor.Length - apellido.Length).Trim() + ". " + t + ". " + ed + ", " + y + "." }
            };
            return new JObject { ["success"] = true, ["totalrs"] = rs.Count, ["rs"] = rs };
        }

        public Reply Call(NameValueCollection q)
        {
            string a = q["a"] ?? "";
            string user = null;
            lock (gate)
            {
                if (WithToken.Contains(a) && (!tokens.TryGetValue(q["t"] ?? "", out user) || user != q[ByU.Contains(a) ? "u" : "i"]))
                {
                    return Reply.Fail("invalid token", a == "gBook" || a == "gBP" || a == "GAP" ? 403 : 200);
                }
                if (a != "tTt")
                {
                    return Act(a, q, user);
                }
            }
            return Translator.Answer(q["l"], new[] { q["x"] ?? "" }, false);
        }

        Reply Act(string a, NameValueCollection q, string user)
        {
            JObject l = q["l"] == null ? null : MyLic(user, q["l"]);
            JObject u = users.Cast<JObject>().FirstOrDefault(x => (string)x["userkey"] == user);
            switch (a)
            {
                case "gLU":
                    return List(users.Where(x => (string)x["username"] == q["username"] && (string)x["pass"] == q["pass"]).Select(x => new JObject { ["userkey"] = x["userkey"], ["nombre"] = x["nombre"] }));
                case "gTU":
                    if (!users.Any(x => (string)x["userkey"] == q["i"] && (string)x["pass"] == q["p"]))
                    {
                        return Reply.Fail("invalid login");
                    }
                    string token = Guid.NewGuid().ToString("N");
                    tokens[token] = q["i"];
                    return Ok("token", token);
                case "gUL":
                    var rows = Mine(user).Where(x => (q["p"] ?? "") == "" || q["p"] == (string)x["prestamo"]).Where(x => (q["d"] ?? "") == "" || q["d"] == (string)x["perpetuidad"]);
                    rows = rows.Where(x => q["v"] != "1" || !Expired(x)).Select(x => Row(x, q["q"]));
                    return List(rows.Where(x => (q["o"] ?? "") == "" || q["o"] == (string)x["descargada"]));
                case "gBook":
                    if (l == null || Expired(l) || (q["e"] ?? "") == "")
                    {
                        return Reply.Fail(l == null ? "not found" : Expired(l) ? "expired" : "no equipment", l == null || Expired(l) ? 403 : 400);
                    }
                    downloads.Add(q["l"] + "|" + q["e"]);
                    var info = Row(l, q["e"]);
                    info["plataforma"] = q["s"];
                    var b = books[(long)l["idlibro"]];
                    return Reply.Bin(Files.Dcmf(user, q["e"], q["l"], content[(long)b["idlibro"]], Files.Utf(info.ToString()), Files.Utf(Cits(b).ToString())), "application/octet-stream");
                case "gBP":
                case "GAP":
                    var cb = books.Values.FirstOrDefault(x => (string)x["itemkey"] == q["b"] && (a == "gBP" || (int)x["audiolibro"] == 1));
                    return cb == null ? Reply.Fail("not found", 404) : Reply.Bin(Files.Cover(cb, a == "GAP"), "image/png");
                case "gBL":
                    var lb = libs.FirstOrDefault(x => (string)x["logo"] == q["l"]);
                    return lb == null ? Reply.Fail("not found", 404) : Reply.Bin(Files.Logo((JObject)lb), "image/png");
                case "gNews":
                    var n = news.Where(x => q["p"] != "1" || (int)x["pinned"] == 1).OrderByDescending(x => (int)x["pinned"]).ThenByDescending(x => (string)x["fecha"]);
                    return List(n.Take(Int(q["l"], int.MaxValue)));
                case "uLMarc":
                    if (l == null)
                    {
                        return Reply.Fail("not found");
                    }
                    int page = Int(q["p"], 0);
                    int gone = marks.RemoveAll(m => (string)m["licencia"] == q["l"] && (int)m["page"] == page && (string)m["texto"] == q["txt"]);
                    if (q["d"] == "1")
                    {
                        return Ok("deleted", gone);
                    }
                    var dt = DateTime.TryParse(q["dt"], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t) ? t : DateTime.Now;
                    // d=0 stores the bookmark; one already stored for the same licence, page and text is replaced.
                    marks.Add(new JObject { ["licencia"] = q["l"], ["page"] = page, ["datemarcador"] = Fmt(dt), ["texto"] = q["txt"], ["etiqueta"] = q["et"] });
                    return Ok();
                case "gLMarc":
                    return l == null ? Reply.Fail("not found") : List(marks.Where(m => (string)m["licencia"] == q["l"]).Select(m => new JObject { ["page"] = m["page"], ["datemarcador"] = m["datemarcador"], ["texto"] = m["texto"], ["etiqueta"] = m["etiqueta"] }));
                case "dL":
                    return l == null ? Reply.Fail("not found") : Ok("freed", downloads.Remove(q["l"] + "|" + q["e"]));
                case "rL":
                    if (l == null)
                    {
                        return Reply.Fail("not found");
                    }
                    lics.Remove(l);
                    downloads.RemoveWhere(d => d.StartsWith(q["l"] + "|"));
                    return Ok("licencia", q["l"]);
                case "uUS":
                    if ((q["x"] ?? "") != "" && q["p"] != (string)u["pass"])
                    {
                        return Reply.Fail("wrong password");
                    }
                    if ((q["x"] ?? "") != "")
                    {
                        u["pass"] = q["x"];
                    }
                    if ((q["n"] ?? "") != "")
                    {
                        u["nombre"] = q["n"];
                    }
                    return Ok("nombre", u["nombre"], "password", (q["x"] ?? "") != "");
                case "gLCit":
                    return l == null ? Reply.Fail("not found") : Reply.Json(Cits(books[(long)l["idlibro"]]));
                case "gPTxt":
                    long id = Int(q["b"], 0);
                    if (!Mine(user).Any(x => (long)x["idlibro"] == id && !Expired(x)))
                    {
                        return Reply.Fail("no licence");
                    }
                    var pages = books[id]["paginas"] as JArray;
                    int p = Int(q["p"], 0);
                    return pages == null || p < 1 || p > pages.Count ? Reply.Fail("page not found") : Ok("page", p, "texto", pages[p - 1]);
                case "vL":
                    return l == null ? Reply.Fail("not found") : Expired(l) ? Reply.Fail("expired") : Ok("licencia", l["licencia"], "f_vencimiento", l["f_vencimiento"]);
                case "vCD":
                case "cLC":
                    var pr = promos.FirstOrDefault(x => a == "vCD" ? (string)x["codigo"] == q["c"] : (string)x["idpromoc"] == q["ic"]);
                    if (pr == null || used.Contains((string)pr["codigo"]))
                    {
                        return Reply.Fail(pr == null ? "invalid code" : "code used");
                    }
                    var promo = new JObject { ["idpromoc"] = pr["idpromoc"], ["idlibro"] = pr["idlibro"], ["prestamo"] = pr["prestamo"], ["perpetuidad"] = pr["perpetuidad"], ["nprestamo"] = pr["nprestamo"], ["titulo"] = books[(long)pr["idlibro"]]["titulo"] };
                    if (a == "vCD")
                    {
                        return List(new[] { promo });
                    }
                    if ((q["b"] ?? "") != "" && q["b"] != (string)pr["idlibro"])
                    {
                        return Reply.Fail("promo mismatch");
                    }
                    used.Add((string)pr["codigo"]);
                    var nl = AddLic("LIC-PRM-" + ++made, user, (long)pr["idlibro"], (int)pr["prestamo"], (int)pr["perpetuidad"], DateTime.Now, (int)pr["perpetuidad"] == 1 ? null : DateTime.Now.AddDays((int)pr["nprestamo"]));
                    return List(new[] { Row(nl, null) }, "licencia", nl["licencia"]);
                case "gBU":
                    return List(libs.Where(x => x["usuarios"].Any(k => (string)k == user)).Select(x => new JObject { ["idcliente"] = x["idcliente"], ["nombre"] = x["nombre"], ["logo"] = x["logo"] }));
                case "gBBPDF":
                case "cLB":
                    var lib = libs.FirstOrDefault(x => (string)x["idcliente"] == q["c"] && x["usuarios"].Any(k => (string)k == user));
                    if (lib == null)
                    {
                        return Reply.Fail("library not found");
                    }
                    var cat = lib["libros"].Select(x => books[(long)x]);
                    if (a == "cLB")
                    {
                        int days = Int(q["n"], 0);
                        var cbk = cat.FirstOrDefault(x => (string)x["idlibro"] == q["b"]);
                        if (cbk == null || days < 1 || days > 90)
                        {
                            return Reply.Fail(cbk == null ? "book not in catalogue" : "invalid days");
                        }
                        var ol = AddLic("LIC-OFF-" + ++made, user, (long)cbk["idlibro"], 1, 0, DateTime.Now, DateTime.Now.AddDays(days));
                        return List(new[] { Row(ol, null) }, "licencia", ol["licencia"]);
                    }
                    string o = (q["o"] ?? "").Trim().ToLowerInvariant();
                    cat = cat.Where(x => o == "" || ((string)x["titulo"] + " " + x["autor"]).ToLowerInvariant().Contains(o));
                    cat = cat.Where(x => (q["ep"] ?? "") == "" || (q["ep"] == "1") == ((int)x["epub"] == 1));
                    int lim = Math.Max(1, Int(q["l"], 10)), pg = Math.Max(1, Int(q["p"], 1));
                    return Ok("totalrs", cat.Count(), "page", pg, "rs", new JArray(cat.Skip((pg - 1) * lim).Take(lim).Select(Book)));
                default:
                    return Reply.Fail("unknown action", 400);
            }
        }
    }
}
