using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElvezaStandIn;
using SolidWorks.Interop.sldworks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QualaNo.Desktop.Tests
{
    // Plays the person at the screen: a Windows Forms timer answers each dialog in turn.
    // A step returns false while the dialog on top isn't the one it answers.
    internal sealed class Person : IDisposable
    {
        readonly Timer timer = new Timer { Interval = 100 };
        readonly Queue<Func<Form, bool>> steps;
        public readonly List<string> Seen = new List<string>();
        Form last;
        DateTime moved = DateTime.UtcNow;

        public Person(params Func<Form, bool>[] steps)
        {
            this.steps = new Queue<Func<Form, bool>>(steps);
            timer.Tick += delegate { Tick(); };
            timer.Start();
        }

        void Tick()
        {
            Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            if (top == null || top == last) { if ((DateTime.UtcNow - moved).TotalSeconds > 30) GiveUp(top); return; }
            if (steps.Count == 0 || !steps.Peek()(top)) { if ((DateTime.UtcNow - moved).TotalSeconds > 30) GiveUp(top); return; }
            steps.Dequeue();
            Seen.Add(Text(top));
            last = top;
            moved = DateTime.UtcNow;
        }

        void GiveUp(Form top)
        {
            Seen.Add("STUCK: " + (top == null ? "no dialog" : Text(top)));
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
            moved = DateTime.UtcNow;
        }

        public void Dispose()
        {
            timer.Dispose();
            Assert.True(steps.Count == 0 && !Seen.Any(s => s.StartsWith("STUCK")), "dialogs: " + String.Join(" | ", Seen) + "; steps left: " + steps.Count);
        }

        public static string Text(Control c)
        {
            return String.Join(" ", All(c).Where(x => x is Label || x is SfvTextBox).Select(x => x.Text));
        }

        public static IEnumerable<Control> All(Control c)
        {
            foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; }
        }

        public static T Find<T>(Form f, string text = null) where T : Control
        {
            return All(f).OfType<T>().First(x => text == null || x.Text == text);
        }

        /// <summary>Clicks a button after the tick returns, so a dialog it opens runs its own loop.</summary>
        public static void Click(Form f, string button)
        {
            Button b = Find<Button>(f, button);
            f.BeginInvoke((MethodInvoker)delegate { b.PerformClick(); });
        }

        /// <summary>A dialog of type T (a message or prompt: SfvForm itself) whose text holds
        /// what is given, answered by act.</summary>
        public static Func<Form, bool> On<T>(string holds, Action<T> act) where T : Form
        {
            return f => f.GetType() == typeof(T) && Text(f).Contains(holds) && Do(() => act((T)f));
        }

        public static Func<Form, bool> Answer(string holds, string button)
        {
            return On<SfvForm>(holds, f => Click(f, button));
        }

        static bool Do(Action a) { a(); return true; }
    }

    // The two stand-ins as a test uses them: a fresh site on a free port, and documents.
    internal static class Env
    {
        public static Site Site;
        public static string Base;

        /// <summary>A fresh site with the shipped account; this computer not connected.</summary>
        public static Site Fresh()
        {
            if (Site != null) Site.Stop();
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Site = new Site(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "account.json"));
            Site.Start();
            Base = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("QUALANO_SITE", Base);
            KeyStore.Clear();
            return Site;
        }

        /// <summary>Signs in the way the add-in does, without the dialogs, and keeps the key.</summary>
        public static string Connect()
        {
            string verifier = B64Url.Random(32), challenge;
            using (SHA256 sha = SHA256.Create()) challenge = B64Url.Encode(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            string code = Regex.Match(Redirect(Base + "/connect-app/allow?port=1&state=s&challenge=" + challenge), "code=([^&]+)").Groups[1].Value;
            Dictionary<string, object> r = Http.PostForm(SfvSite.Api("app/token"), new Dictionary<string, string> { { "code", code }, { "verifier", verifier } }, null);
            KeyStore.Save(Http.Str(r, "key"), "Ada Lovelace (ada)");
            return Http.Str(r, "key");
        }

        /// <summary>A copy of a sample document (or of text given) in a folder of its own.</summary>
        public static string Doc(string name, string text = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "qn-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string samples = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples");
            foreach (string f in Directory.GetFiles(samples)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            if (text != null) File.WriteAllText(Path.Combine(dir, name), text);
            return Path.Combine(dir, name);
        }

        public static SldWorks App(string doc, bool modified = false)
        {
            SldWorks app = new SldWorks();
            if (doc != null) app.Open(doc, modified);
            return app;
        }

        /// <summary>SolidWorks' stand-in with the add-in connected to it, as at start.</summary>
        public static SldWorks Loaded(string doc, bool modified = false)
        {
            SldWorks app = App(doc, modified);
            new Addin().ConnectToSW(app, 1);
            return app;
        }

        public static void Press(SldWorks app, string command)
        {
            app.Run(app.Commands.Groups[0].Items.Single(c => c.Name == command));
        }

        // ---- the browser ----

        public static string Get(string url)
        {
            using (WebClient w = new WebClient()) return w.DownloadString(url);
        }

        public static string Redirect(string url)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.AllowAutoRedirect = false;
            using (WebResponse res = r.GetResponse()) return res.Headers["Location"];
        }

        /// <summary>Opens the sign-in address, follows its link (allow or cancel) and returns the
        /// address the site sends the browser back to.</summary>
        public static string SignIn(string url, string link)
        {
            string href = WebUtility.HtmlDecode(Regex.Match(Get(url), "id=\"" + link + "\" href=\"([^\"]+)\"").Groups[1].Value);
            return href.StartsWith("/") ? Redirect(Base + href) : href;
        }

        /// <summary>The browser's part in the background, started from the clipboard's address.</summary>
        public static Task<string> Browse(Func<string, string> play)
        {
            string url = Clipboard.GetText();
            return Task.Run(() => play(url));
        }

        /// <summary>The page the add-in's listener answers, status included.</summary>
        public static string Fetch(string url)
        {
            try { return "200 " + Get(url); }
            catch (WebException ex) when (ex.Response != null)
            {
                using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream()))
                    return (int)((HttpWebResponse)ex.Response).StatusCode + " " + sr.ReadToEnd();
            }
        }
    }
}
