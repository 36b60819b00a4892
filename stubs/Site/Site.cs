// Stand-in for the ELVEZA.com site (its server can't be had here): an HttpListener server on
// 127.0.0.1 with one account read from a JSON file; folders, models, versions, keys and shares
// are kept in memory and computed from the requests. One log line per request.
// Site.exe --port N --account FILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ElvezaStandIn
{
    public class Model
    {
        public long Id, FolderId;
        public string Name, SourceFile;
        public readonly List<string> Labels = new List<string>();
        public readonly List<byte[]> Files = new List<byte[]>();
    }

    class Refused : Exception
    {
        public readonly int Status;
        public Refused(int status, string message) : base(message) { Status = status; }
    }

    public class Site
    {
        public readonly Dictionary<string, object> Account;
        public readonly Dictionary<long, string> Folders = new Dictionary<long, string>();
        public readonly List<Model> Models = new List<Model>();
        public readonly List<Dictionary<string, string>> Shares = new List<Dictionary<string, string>>();
        readonly Dictionary<string, string> codes = new Dictionary<string, string>();
        readonly HashSet<string> keys = new HashSet<string>();
        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly string root;
        long nextId = 1;

        public Site(int port, string accountFile)
        {
            root = "http://127.0.0.1:" + port;
            Account = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(accountFile));
            listener.Prefixes.Add(root + "/");
        }

        static int Main(string[] args)
        {
            int port = 5080;
            string account = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "account.json");
            for (int i = 0; i + 1 < args.Length; i += 2)
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--account") account = args[i + 1];
            new Site(port, account).Start();
            Console.WriteLine("ELVEZA.com stand-in on http://127.0.0.1:" + port + " (set QUALANO_SITE to this address)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            listener.Start();
            Thread t = new Thread(delegate()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(delegate { Handle(c); });
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        public void Stop() { listener.Close(); }

        void Handle(HttpListenerContext c)
        {
            HttpListenerRequest rq = c.Request;
            string path = rq.Url.AbsolutePath;
            int status = 200;
            string type = "application/json", text;
            try
            {
                Dictionary<string, string> form = new Dictionary<string, string>();
                byte[] file = ReadBody(rq, form);
                lock (this)
                {
                    if (path.StartsWith("/api/")) text = json.Serialize(Api(rq, path.Substring(5), form, file));
                    else { type = "text/html; charset=utf-8"; text = Page(rq, path, c.Response); }
                }
            }
            catch (Refused ex) { status = ex.Status; text = json.Serialize(new Dictionary<string, object> { { "error", ex.Message } }); }
            catch (Exception ex) { status = 500; text = json.Serialize(new Dictionary<string, object> { { "error", ex.Message } }); }
            if (c.Response.StatusCode == 302) status = 302;
            Console.WriteLine(DateTime.Now.ToString("s") + " " + rq.HttpMethod + " " + path + " " + status);
            byte[] b = Encoding.UTF8.GetBytes(text);
            c.Response.StatusCode = status;
            c.Response.ContentType = type;
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        // ---- the sign-in pages ----

        string Page(HttpListenerRequest rq, string path, HttpListenerResponse res)
        {
            var q = rq.QueryString;
            string back = "http://127.0.0.1:" + int.Parse(q["port"] ?? "0") + "/callback?state=" + Uri.EscapeDataString(q["state"] ?? "");
            if (path == "/connect-app/")
            {
                if (q["method"] != "S256" || String.IsNullOrEmpty(q["challenge"])) throw new Refused(400, "This sign-in link is incomplete.");
                string allow = "/connect-app/allow?port=" + Uri.EscapeDataString(q["port"]) + "&state=" + Uri.EscapeDataString(q["state"] ?? "")
                             + "&challenge=" + Uri.EscapeDataString(q["challenge"]);
                return "<!DOCTYPE html><html><body><h1>Connect " + WebUtility.HtmlEncode(q["device"] ?? "this computer") + " to "
                     + WebUtility.HtmlEncode(Str("display_name")) + "'s account?</h1><p><a id=\"allow\" href=\"" + WebUtility.HtmlEncode(allow)
                     + "\">Allow</a> <a id=\"cancel\" href=\"" + WebUtility.HtmlEncode(back + "&error=access_denied") + "\">Cancel</a></p></body></html>";
            }
            if (path == "/connect-app/allow")
            {
                // A fresh code, good once, tied to the challenge.
                string code = Token(24);
                codes[code] = q["challenge"];
                res.StatusCode = 302;
                res.RedirectLocation = back + "&code=" + code;
                return "";
            }
            Model m = Models.Find(x => x.Id.ToString() == q["open"]);
            if (path == "/" && m != null) return "<!DOCTYPE html><html><body><h1>" + WebUtility.HtmlEncode(m.Name) + "</h1><p>Version " + WebUtility.HtmlEncode(m.Labels.Last()) + "</p></body></html>";
            throw new Refused(404, "No such page.");
        }

        // ---- the API ----

        object Api(HttpListenerRequest rq, string path, Dictionary<string, string> form, byte[] file)
        {
            bool post = rq.HttpMethod == "POST";
            if (path == "app/token" && post)
            {
                string challenge;
                if (!codes.TryGetValue(Field(form, "code"), out challenge)) throw new Refused(400, "This sign-in code isn't valid. Try Connect account again.");
                codes.Remove(form["code"]);
                using (SHA256 sha = SHA256.Create())
                    if (B64(sha.ComputeHash(Encoding.ASCII.GetBytes(Field(form, "verifier")))) != challenge)
                        throw new Refused(400, "The sign-in couldn't be verified. Try Connect account again.");
                string key = Token(32);
                keys.Add(key);
                return new Dictionary<string, object> { { "key", key }, { "display_name", Str("display_name") }, { "handle", Str("handle") } };
            }
            string auth = rq.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !keys.Contains(auth.Substring(7)))
                throw new Refused(401, "This computer's connection to ELVEZA.com has ended.");

            if (path == "app/me")
            {
                Dictionary<string, object> me = Account.Where(kv => kv.Key != "groups").ToDictionary(kv => kv.Key, kv => kv.Value);
                me["used_bytes"] = Convert.ToInt64(Account.ContainsKey("used_bytes") ? Account["used_bytes"] : 0) + Models.Sum(m => m.Files.Sum(f => (long)f.Length));
                return me;
            }
            if (path == "groups") return new Dictionary<string, object> { { "groups", Account.ContainsKey("groups") ? Account["groups"] : new object[0] } };
            if (path == "folders" && post)
            {
                string name = Field(form, "name").Trim();
                if (name.Length == 0) throw new Refused(400, "Give the folder a name.");
                Folders[nextId] = name;
                return new Dictionary<string, object> { { "id", nextId++ } };
            }
            if (path == "folders")
                return new Dictionary<string, object> { { "folders", Folders.Select(f => new Dictionary<string, object> { { "id", f.Key }, { "name", f.Value } }).ToArray() } };
            if (path == "projects" && post)
            {
                long folder = long.Parse(Field(form, "folder_id", "0"));
                if (folder != 0 && !Folders.ContainsKey(folder)) throw new Refused(400, "There's no such folder.");
                Model m = new Model { Id = nextId++, Name = Field(form, "name"), FolderId = folder, SourceFile = Field(form, "source_file") };
                if (m.Name.Trim().Length == 0 || file == null) throw new Refused(400, "A model needs a name and a file.");
                m.Labels.Add("1");
                m.Files.Add(file);
                Models.Add(m);
                return new Dictionary<string, object> { { "id", m.Id } };
            }
            if (path == "app/matches")
            {
                string f = rq.QueryString["file"] ?? "", t = rq.QueryString["title"] ?? "";
                return new Dictionary<string, object> { { "matches", Models.Where(m => (f.Length > 0 && String.Equals(m.SourceFile, f, StringComparison.OrdinalIgnoreCase))
                    || (t.Length > 0 && String.Equals(m.Name, t, StringComparison.OrdinalIgnoreCase))).Select(Describe).ToArray() } };
            }
            Match pm = Regex.Match(path, @"^app/project/(\d+)$");
            if (pm.Success) return Describe(Find(pm.Groups[1].Value));
            Match vm = Regex.Match(path, @"^projects/(\d+)/version$");
            if (vm.Success && post)
            {
                Model m = Find(vm.Groups[1].Value);
                string ver = Field(form, "ver").Trim();
                if (ver.Length == 0 || file == null) throw new Refused(400, "A version needs a label and a file.");
                if (m.Labels.Contains(ver)) throw new Refused(409, "\"" + m.Name + "\" already has a version " + ver + ".");
                m.Labels.Add(ver);
                m.Files.Add(file);
                m.SourceFile = Field(form, "source_file", m.SourceFile);
                return new Dictionary<string, object> { { "id", m.Id }, { "version", ver } };
            }
            if (path == "share" && post) return Share(form);
            throw new Refused(404, "No such page.");
        }

        Dictionary<string, object> Share(Dictionary<string, string> form)
        {
            Find(Field(form, "project_id"));
            int sent = 0;
            if (form.ContainsKey("group_id"))
            {
                object[] groups = Account.ContainsKey("groups") ? (object[])Account["groups"] : new object[0];
                if (!groups.Cast<Dictionary<string, object>>().Any(g => Convert.ToString(g["id"]) == form["group_id"]))
                    throw new Refused(400, "There's no such group.");
            }
            if (form.ContainsKey("recips_b64"))
            {
                object[] people = (object[])json.DeserializeObject(Encoding.UTF8.GetString(Convert.FromBase64String(form["recips_b64"])));
                if (people.Cast<Dictionary<string, object>>().Any(p => !Convert.ToString(p["email"]).Contains("@")))
                    throw new Refused(400, "One of the addresses isn't an email address.");
                sent = people.Length;
            }
            double days = Double.Parse(Field(form, "p_days", "0"), System.Globalization.CultureInfo.InvariantCulture);
            string url = "/s/" + Token(12);
            form["url"] = url;
            Shares.Add(form);
            return new Dictionary<string, object> { { "url", url }, { "expires_hours", (long)Math.Round(days * 24) },
                { "pass_set", Field(form, "p_pass").Length > 0 }, { "sent_count", sent } };
        }

        Model Find(string id)
        {
            Model m = Models.Find(x => x.Id.ToString() == id);
            if (m == null) throw new Refused(404, "There's no such model on ELVEZA.com.");
            return m;
        }

        Dictionary<string, object> Describe(Model m)
        {
            string last = m.Labels.Last();
            int n;
            return new Dictionary<string, object> { { "id", m.Id }, { "name", m.Name }, { "version", last },
                { "suggest", (Int32.TryParse(last, out n) ? n + 1 : m.Labels.Count + 1).ToString() },
                { "folder_name", m.FolderId == 0 ? "" : Folders[m.FolderId] } };
        }

        string Str(string name) { return Account.ContainsKey(name) ? Convert.ToString(Account[name]) : ""; }

        static string Field(Dictionary<string, string> form, string name, string missing = "")
        {
            string v;
            return form.TryGetValue(name, out v) ? v : missing;
        }

        static string B64(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        static string Token(int n)
        {
            byte[] b = new byte[n];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return B64(b);
        }

        // ---- request bodies: url-encoded or multipart forms ----

        static byte[] ReadBody(HttpListenerRequest rq, Dictionary<string, string> form)
        {
            MemoryStream ms = new MemoryStream();
            rq.InputStream.CopyTo(ms);
            byte[] body = ms.ToArray();
            string ct = rq.ContentType ?? "";
            if (ct.StartsWith("application/x-www-form-urlencoded"))
                foreach (string pair in Encoding.UTF8.GetString(body).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0) form[Unescape(pair.Substring(0, eq))] = Unescape(pair.Substring(eq + 1));
                }
            if (!ct.StartsWith("multipart/form-data")) return null;
            byte[] mark = Encoding.ASCII.GetBytes("\r\n--" + ct.Substring(ct.IndexOf("boundary=") + 9).Trim('"'));
            byte[] file = null;
            // Each part starts after a boundary line; the leading CRLF is added so all marks look alike.
            byte[] all = new byte[] { 13, 10 }.Concat(body).ToArray();
            int at = IndexOf(all, mark, 0);
            while (at >= 0 && at + mark.Length + 2 <= all.Length && all[at + mark.Length] != '-')
            {
                int head = at + mark.Length + 2, blank = IndexOf(all, new byte[] { 13, 10, 13, 10 }, head), next = IndexOf(all, mark, blank);
                if (blank < 0 || next < 0) break;
                string headers = Encoding.UTF8.GetString(all, head, blank - head);
                byte[] data = all.Skip(blank + 4).Take(next - blank - 4).ToArray();
                if (headers.Contains("filename=")) file = data;
                else form[Regex.Match(headers, "\\bname=\"([^\"]*)\"").Groups[1].Value] = Encoding.UTF8.GetString(data);
                at = next;
            }
            return file;
        }

        static string Unescape(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }

        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = Math.Max(0, from); i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
