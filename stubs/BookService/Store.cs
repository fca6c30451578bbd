// Stands in for the remote book service's /ws/?a=ACTION calls (not the real service); state is in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using static BookService.Reply;

namespace BookService;

public class Store
{
    static readonly string[] Hidden = { "paginas", "capitulos", "pistas", "color" };
    static readonly string[] ByU = { "uLMarc", "gLMarc", "uUS", "gLCit" };
    static readonly string[] WithLic = { "gBook", "uLMarc", "gLMarc", "dL", "rL", "gLCit", "vL" };
    static readonly string[] WithToken = WithLic.Concat(new[] { "gUL", "gBP", "GAP", "uUS", "gPTxt", "vCD", "cLC", "gBU", "gBBPDF", "cLB", "tTt" }).ToArray();
    readonly object gate = new();
    readonly JArray users, news, libs, promos;
    readonly Dictionary<long, JObject> books = new();
    readonly List<JObject> lics = new(), marks = new();
    readonly Dictionary<string, string> tokens = new();
    readonly HashSet<string> downloads = new(), used = new();
    int made;

    public Store(JObject seed)
    {
        users = (JArray)seed["users"];
        libs = (JArray)seed["libraries"];
        promos = (JArray)seed["promos"];
        news = (JArray)seed["news"];
        foreach (JObject b in seed["books"])
        {
            books[(long)b["idlibro"]] = b;
        }
        foreach (JObject l in seed["licences"])
        {
            AddLic(l);
        }
        foreach (var n in news)
        {
            n["fecha"] = Days(n["fecha"]);
        }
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
        return Json(o);
    }

    static JObject Pick(JToken x, params string[] keys)
    {
        return new JObject(keys.Select(k => new JProperty(k, x[k])));
    }

    static Reply List(IEnumerable<JToken> rows, params object[] more)
    {
        var a = new JArray(rows);
        return Ok(new object[] { "totalrs", a.Count, "rs", a }.Concat(more).ToArray());
    }

    // Seed dates are days from now; null is no end.
    static string Days(JToken d)
    {
        return d.Type == JTokenType.Null ? "2099-12-31 23:59:59" : Fmt(DateTime.Now.AddDays((int)d));
    }

    void AddLic(JObject l)
    {
        l["f_licencia"] = Days(l["f_licencia"]);
        l["f_vencimiento"] = Days(l["f_vencimiento"]);
        lics.Add(l);
    }

    Reply Lend(string kind, string user, JToken book, JToken prestamo, JToken perpetuidad, int? days)
    {
        var l = new JObject { ["licencia"] = $"LIC-{kind}-{++made}", ["userkey"] = user, ["idlibro"] = book, ["prestamo"] = prestamo, ["perpetuidad"] = perpetuidad, ["f_licencia"] = 0, ["f_vencimiento"] = days };
        AddLic(l);
        return List(new[] { Row(l, null) }, "licencia", l["licencia"]);
    }

    static JObject Book(JObject b)
    {
        return new JObject(b.Properties().Where(p => !Hidden.Contains(p.Name)));
    }

    // A gUL row: book and licence fields, and whether it is downloaded (on equipment q, or any).
    JObject Row(JObject l, string q)
    {
        var r = Book(books[(long)l["idlibro"]]);
        r.Merge(l);
        r.Remove("userkey");
        string key = l["licencia"] + "|";
        r["descargada"] = downloads.Any(d => string.IsNullOrEmpty(q) ? d.StartsWith(key) : d == key + q) ? 1 : 0;
        return r;
    }

    IEnumerable<JObject> Mine(string user)
    {
        return lics.Where(l => (string)l["userkey"] == user);
    }

    static Reply Cits(JObject b)
    {
        string autor = (string)b["autor"], apellido = autor.Split(' ').Last();
        return List(new[]
        {
            new JObject { ["estilo"] = "APA", ["formato"] = $"{apellido}, {autor[0]}. ({b["anio"]}). {b["titulo"]}. {b["editorial"]}." },
            new JObject { ["estilo"] = "MLA", ["formato"] = $"{apellido}, {autor.Substring(0, autor.Length - apellido.Length).Trim()}. {b["titulo"]}. {b["editorial"]}, {b["anio"]}." }
        });
    }

    public Reply Call(NameValueCollection q)
    {
        string a = q["a"];
        string user = null;
        lock (gate)
        {
            if (WithToken.Contains(a) && (!tokens.TryGetValue(q["t"] ?? "", out user) || user != q[ByU.Contains(a) ? "u" : "i"]))
            {
                return Fail("invalid token", a == "gBook" || a == "gBP" || a == "GAP" ? 403 : 200);
            }
            if (a != "tTt")
            {
                return Act(a, q, user);
            }
        }
        return Service.Translate(q["l"], new[] { q["x"] ?? "" }, false);
    }

    Reply Act(string a, NameValueCollection q, string user)
    {
        string Q(string k) => q[k] ?? "";
        bool Fits(string k, JToken v) => Q(k) == "" || Q(k) == (string)v;
        JObject l = Mine(user).FirstOrDefault(x => (string)x["licencia"] == q["l"]);
        if (l == null && WithLic.Contains(a))
        {
            return Fail("not found", a == "gBook" ? 403 : 200);
        }
        switch (a)
        {
            case "gLU":
                return List(users.Where(x => (string)x["username"] == q["username"] && (string)x["pass"] == q["pass"]).Select(x => Pick(x, "userkey", "nombre")));
            case "gTU":
                if (!users.Any(x => (string)x["userkey"] == q["i"] && (string)x["pass"] == q["p"]))
                {
                    return Fail("invalid login");
                }
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = q["i"];
                return Ok("token", token);
            case "gUL":
                var rows = Mine(user).Where(x => Fits("p", x["prestamo"]) && Fits("d", x["perpetuidad"]) && (q["v"] != "1" || !Expired(x)));
                return List(rows.Select(x => Row(x, q["q"])).Where(x => Fits("o", x["descargada"])));
            case "gBook":
                if (Expired(l) || Q("e") == "")
                {
                    return Fail(Expired(l) ? "expired" : "no equipment", Expired(l) ? 403 : 400);
                }
                downloads.Add(q["l"] + "|" + q["e"]);
                var b = books[(long)l["idlibro"]];
                return new Reply { Type = "application/octet-stream", Body = Files.Dcmf(user, q["e"], q["l"], Files.Content(b), Files.Utf(Row(l, q["e"]).ToString()), Cits(b).Body) };
            case "gBP":
            case "GAP":
            case "gBL":
                var pic = a == "gBL" ? libs.FirstOrDefault(x => (string)x["logo"] == q["l"]) : books.Values.FirstOrDefault(x => (string)x["itemkey"] == q["b"] && (a == "gBP" || (int)x["audiolibro"] == 1));
                return pic == null ? Fail("not found", 404) : new Reply { Type = "image/png", Body = Files.Picture(pic, a) };
            case "gNews":
                var n = news.Where(x => q["p"] != "1" || (int)x["pinned"] == 1).OrderByDescending(x => (int)x["pinned"]).ThenByDescending(x => (string)x["fecha"]);
                return List(n.Take(Int(q["l"], int.MaxValue)));
            case "uLMarc":
                // d=1 deletes the bookmark; d=0 stores it, replacing any with the same page and text.
                int page = Int(q["p"], 0);
                int gone = marks.RemoveAll(m => (string)m["licencia"] == q["l"] && (int)m["page"] == page && (string)m["texto"] == q["txt"]);
                if (q["d"] == "1")
                {
                    return Ok("deleted", gone);
                }
                var dt = DateTime.TryParse(q["dt"], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t) ? t : DateTime.Now;
                marks.Add(new JObject { ["licencia"] = q["l"], ["page"] = page, ["datemarcador"] = Fmt(dt), ["texto"] = q["txt"], ["etiqueta"] = q["et"] });
                return Ok();
            case "gLMarc":
                return List(marks.Where(m => (string)m["licencia"] == q["l"]).Select(m => Pick(m, "page", "datemarcador", "texto", "etiqueta")));
            case "dL":
                return Ok("freed", downloads.Remove(q["l"] + "|" + q["e"]));
            case "rL":
                lics.Remove(l);
                downloads.RemoveWhere(d => d.StartsWith(q["l"] + "|"));
                return Ok("licencia", q["l"]);
            case "uUS":
                var u = users.First(x => (string)x["userkey"] == user);
                if (Q("x") != "" && q["p"] != (string)u["pass"])
                {
                    return Fail("wrong password");
                }
                if (Q("x") != "")
                {
                    u["pass"] = q["x"];
                }
                if (Q("n") != "")
                {
                    u["nombre"] = q["n"];
                }
                return Ok("nombre", u["nombre"], "password", Q("x") != "");
            case "gLCit":
                return Cits(books[(long)l["idlibro"]]);
            case "gPTxt":
                long id = Int(q["b"], 0);
                if (!Mine(user).Any(x => (long)x["idlibro"] == id && !Expired(x)))
                {
                    return Fail("no licence");
                }
                var pages = books[id]["paginas"] as JArray;
                int p = Int(q["p"], 0);
                return pages == null || p < 1 || p > pages.Count ? Fail("page not found") : Ok("page", p, "texto", pages[p - 1]);
            case "vL":
                return Expired(l) ? Fail("expired") : Ok("licencia", l["licencia"], "f_vencimiento", l["f_vencimiento"]);
            case "vCD":
            case "cLC":
                var pr = promos.FirstOrDefault(x => a == "vCD" ? (string)x["codigo"] == q["c"] : (string)x["idpromoc"] == q["ic"]);
                if (pr == null || used.Contains((string)pr["codigo"]))
                {
                    return Fail(pr == null ? "invalid code" : "code used");
                }
                if (a == "vCD")
                {
                    var promo = Pick(pr, "idpromoc", "idlibro", "prestamo", "perpetuidad", "nprestamo");
                    promo["titulo"] = books[(long)pr["idlibro"]]["titulo"];
                    return List(new[] { promo });
                }
                if (!Fits("b", pr["idlibro"]))
                {
                    return Fail("promo mismatch");
                }
                used.Add((string)pr["codigo"]);
                return Lend("PRM", user, pr["idlibro"], pr["prestamo"], pr["perpetuidad"], (int)pr["perpetuidad"] == 1 ? null : (int?)pr["nprestamo"]);
            case "gBU":
                return List(libs.Where(x => x["usuarios"].Any(k => (string)k == user)).Select(x => Pick(x, "idcliente", "nombre", "logo")));
            case "gBBPDF":
            case "cLB":
                var lib = libs.FirstOrDefault(x => (string)x["idcliente"] == q["c"] && x["usuarios"].Any(k => (string)k == user));
                if (lib == null)
                {
                    return Fail("library not found");
                }
                var cat = lib["libros"].Select(x => books[(long)x]);
                if (a == "cLB")
                {
                    var cbk = cat.FirstOrDefault(x => (string)x["idlibro"] == q["b"]);
                    if (cbk == null)
                    {
                        return Fail("book not in catalogue");
                    }
                    return Lend("OFF", user, cbk["idlibro"], 1, 0, Int(q["n"], 0));
                }
                string o = Q("o").Trim().ToLowerInvariant();
                cat = cat.Where(x => ((string)x["titulo"] + " " + x["autor"]).ToLowerInvariant().Contains(o) && (Q("ep") == "" || (q["ep"] == "1") == ((int)x["epub"] == 1)));
                int lim = Math.Max(1, Int(q["l"], 10)), pg = Math.Max(1, Int(q["p"], 1));
                return Ok("totalrs", cat.Count(), "page", pg, "rs", new JArray(cat.Skip((pg - 1) * lim).Take(lim).Select(Book)));
            default:
                return Fail("unknown action", 400);
        }
    }
}
