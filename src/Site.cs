/*
 * Talks to the site's JSON API and keeps the account key. SfvSite builds the URLs, with an
 * environment override for the base. Http opens each request with a bearer key and sends an empty,
 * url-encoded or multipart body. It parses the reply into a dictionary and turns an HTTP error
 * reply into a SiteException that carries the site's own error text. Str and Num read reply values
 * with defaults instead of failing. KeyStore keeps the key and the account name in the data
 * folder, encrypted for the current Windows user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace QualaNo.Desktop
{
    // -- the site client: where ELVEZA.com is, its JSON calls and the kept key --

    internal static class SfvSite
    {
        /// <summary>https://elveza.com, unless the QUALANO_SITE setting points elsewhere.</summary>
        public static string Base()
        {
            string s = Environment.GetEnvironmentVariable("QUALANO_SITE");
            // Trailing slashes are trimmed so Api gives "…/api/groups", not "…//api/groups".
            return String.IsNullOrEmpty(s) ? "https://elveza.com" : s.TrimEnd('/');
        }

        public static string Api(string path) { return Base() + "/api/" + path; }
    }

    // A non-2xx reply: its status and the site's own error text.
    internal class SiteException : Exception
    {
        public readonly int Status;
        public SiteException(int status, string message) : base(message) { Status = status; }
    }

    internal static class Http
    {
        /// <summary>
        /// Letters, digits and . _ ~ + / -, then optional '=' padding, the shapes of base64 and
        /// base64url tokens.
        /// </summary>
        static readonly Regex KeyForm = new Regex("^[A-Za-z0-9._~+/-]+=*$");

        public static Dictionary<string, object> GetJson(string url, string key)
        {
            return Send(Open("GET", url, key));
        }

        public static Dictionary<string, object> PostForm(string url, Dictionary<string, string> fields, string key)
        {
            HttpWebRequest r = Open("POST", url, key);
            StringBuilder b = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in fields)
                b.Append(b.Length == 0 ? "" : "&").Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
            byte[] body = Encoding.UTF8.GetBytes(b.ToString());
            r.ContentType = "application/x-www-form-urlencoded";
            r.ContentLength = body.Length;
            using (Stream s = r.GetRequestStream()) s.Write(body, 0, body.Length);
            return Send(r);
        }

        /// <summary>multipart/form-data with the file in the part "file"; progress gets the file
        /// bytes written so far and the file's size.</summary>
        public static Dictionary<string, object> Upload(string url, string key, Dictionary<string, string> fields,
            string filePath, string fileName, Action<long, long> progress)
        {
            // A random boundary keeps the file's bytes from holding the boundary by chance.
            string boundary = "----QualaNo" + Guid.NewGuid().ToString("N");
            StringBuilder head = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in fields)
                head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + kv.Key + "\"\r\n\r\n" + kv.Value + "\r\n");
            // Quotes in the file name become apostrophes so the quoted filename in the header
            // stays closed.
            head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + fileName.Replace("\"", "'")
                      + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            byte[] pre = Encoding.UTF8.GetBytes(head.ToString());
            byte[] post = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

            using (FileStream fs = File.OpenRead(filePath))
            {
                long total = fs.Length, sent = 0;
                HttpWebRequest r = Open("POST", url, key);
                r.ContentType = "multipart/form-data; boundary=" + boundary;
                // With write buffering off, the exact length must be known before the stream
                // opens: headers, file and closing boundary.
                r.ContentLength = pre.Length + total + post.Length;
                // Unbuffered, so progress follows what really goes out.
                r.AllowWriteStreamBuffering = false;
                // Thirty minutes, in milliseconds.
                r.Timeout = 30 * 60 * 1000;
                using (Stream s = r.GetRequestStream())
                {
                    s.Write(pre, 0, pre.Length);
                    byte[] buf = new byte[64 * 1024];
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                    {
                        s.Write(buf, 0, n);
                        sent += n;
                        // Called on the uploading thread after each 64 KB chunk. A 204800-byte
                        // file reports 65536, 131072, 196608 and 204800.
                        if (progress != null) progress(sent, total);
                    }
                    s.Write(post, 0, post.Length);
                }
                return Send(r);
            }
        }

        static HttpWebRequest Open(string method, string url, string key)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = method;
            r.Accept = "application/json";
            r.UserAgent = "QualaNo.Desktop/" + Addin.Version;
            // Without a key the request goes out with no Authorization header.
            if (key != null) r.Headers[HttpRequestHeader.Authorization] = "Bearer " + key;
            return r;
        }

        static Dictionary<string, object> Send(HttpWebRequest r)
        {
            try
            {
                // Only successful replies reach Parse here. Status codes that HttpWebRequest
                // treats as errors raise WebException.
                using (HttpWebResponse res = (HttpWebResponse)r.GetResponse())
                    return Parse(Read(res));
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                HttpWebResponse res = (HttpWebResponse)ex.Response;
                string text = Read(res);
                string error = "";
                // A body that isn't a JSON object leaves error empty, and the message becomes, for
                // example, "… answered 502 Bad Gateway.".
                try { error = Str(Parse(text), "error"); } catch (ArgumentException) { }
                throw new SiteException((int)res.StatusCode, error.Length > 0 ? error : "ELVEZA.com answered " + (int)res.StatusCode + " " + res.StatusDescription + ".");
            }
        }

        static string Read(HttpWebResponse res)
        {
            using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
        }

        static Dictionary<string, object> Parse(string json)
        {
            // MaxJsonLength is raised from the serializer's default limit. A top-level array or
            // scalar isn't a dictionary and is refused.
            Dictionary<string, object> d = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>;
            if (d == null) throw new ArgumentException("ELVEZA.com sent an answer this add-in can't read.");
            return d;
        }

        /// <summary>The value as text, "" when missing.</summary>
        public static string Str(Dictionary<string, object> d, string name)
        {
            object v;
            if (d == null || !d.TryGetValue(name, out v) || v == null) return "";
            // Invariant formatting, so 1.5 gives "1.5" whatever the user's culture.
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>The value as a whole number, 0 when missing or not a number.</summary>
        public static long Num(Dictionary<string, object> d, string name)
        {
            object v;
            if (d == null || !d.TryGetValue(name, out v)) return 0;
            // The serializer gives numbers as int, long or decimal. Convert rounds fractions to
            // the nearest even number, so 2.5 gives 2. Numbers sent as strings give 0.
            if (v is int || v is long || v is decimal || v is double) return Convert.ToInt64(v, CultureInfo.InvariantCulture);
            return 0;
        }

        /// <summary>The connection key's form: non-empty, token characters only.</summary>
        public static bool IsKey(string s) { return !String.IsNullOrEmpty(s) && KeyForm.IsMatch(s); }
    }

    internal static class B64Url
    {
        public static string Encode(byte[] b)
        {
            // Base64url without padding: '+' and '/' become '-' and '_' and the trailing '=' are
            // dropped.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>n cryptographically random bytes, encoded.</summary>
        public static string Random(int n)
        {
            // n bytes become about 4n/3 characters, so 32 bytes give 43.
            byte[] b = new byte[n];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Encode(b);
        }
    }

    // The connection key, readable by this Windows user only.
    internal static class KeyStore
    {
        static string File() { return Path.Combine(Paths.Data(), "key.dat"); }

        public static void Save(string key, string who)
        {
            // Key and name are joined by a newline. Load splits at the first newline, so the key
            // must contain none, as IsKey's pattern ensures.
            byte[] plain = Encoding.UTF8.GetBytes(key + "\n" + who);
            // Encrypted for the current Windows user, with no extra entropy.
            System.IO.File.WriteAllBytes(File(), ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
        }

        /// <summary>The key, or null when this computer isn't connected.</summary>
        public static string Load(out string who)
        {
            who = null;
            try
            {
                if (!System.IO.File.Exists(File())) return null;
                string s = Encoding.UTF8.GetString(ProtectedData.Unprotect(System.IO.File.ReadAllBytes(File()), null, DataProtectionScope.CurrentUser));
                int nl = s.IndexOf('\n');
                // No newline, or an empty key before it, counts as not connected.
                if (nl <= 0) return null;
                // The name is everything after the first newline, so it may contain newlines
                // itself.
                who = s.Substring(nl + 1);
                return s.Substring(0, nl);
            }
            catch (CryptographicException ex) { Log.Write("kept key unreadable: " + ex.Message); return null; }
        }

        public static void Clear()
        {
            // Deleting a missing file is not an error. An IOException, such as a file in use, is
            // ignored.
            try { System.IO.File.Delete(File()); } catch (IOException) { }
        }
    }
}
