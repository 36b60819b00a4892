/*
 * Tests connecting and disconnecting through the add-in's buttons against a local site started for
 * each test. Connect presses the button and waits for the dialog saying the address is on the
 * clipboard; at that point it starts a background task that plays the browser with that address.
 * The task's result is what the browser received, status included. Each Person block must answer
 * every listed dialog and no other, so a missing or extra dialog fails the test when the block
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace QualaNo.Desktop.Tests
{
    // Connect account and Disconnect, from the add-in's buttons, against the site stand-in.
    public class ConnectTests
    {
        static string Listener(string signIn, string path)
        {
            return "http://127.0.0.1:" + Regex.Match(signIn, "port=(\\d+)").Groups[1].Value + path;
        }

        /// <summary>Presses Connect account; the person plays the browser with play once the
        /// address is on the clipboard, then answers the rest.</summary>
        static Task<string> Connect(SldWorks app, Func<string, string> play, params Func<Form, bool>[] then)
        {
            // Set inside the first step, so it stays null until the clipboard dialog is answered;
            // the end of the Person block asserts that this happened.
            Task<string> browser = null;
            List<Func<Form, bool>> steps = new List<Func<Form, bool>> {
                Person.On<SfvForm>("address is on the clipboard", f => { browser = Env.Browse(play); Person.Click(f, "OK"); }) };
            steps.AddRange(then);
            using (new Person(steps.ToArray())) Env.Press(app, "Connect account");
            return browser;
        }

        [Fact]
        public void ConnectSignsInThroughTheBrowserAndKeepsTheKey()
        {
            Env.Fresh();
            Task<string> browser = Connect(Env.Loaded(null), u => Env.Fetch(Env.SignIn(u, "allow")),
                Person.Answer("Connected to ELVEZA.com as Ada Lovelace (ada).", "OK"));
            Assert.StartsWith("200", browser.Result);
            Assert.Contains("<h1>Connected</h1>", browser.Result);
            // The kept key is checked against the site itself: its account endpoint must accept
            // the key and return the account's handle.
            string who, key = KeyStore.Load(out who);
            Assert.Equal("Ada Lovelace (ada)", who);
            Assert.Equal("ada", Http.Str(Http.GetJson(SfvSite.Api("app/me"), key), "handle"));
        }

        [Fact]
        public void DisconnectAsksThenForgetsTheKey()
        {
            Env.Fresh();
            Env.Connect();
            SldWorks app = Env.Loaded(null);
            string who;
            using (new Person(Person.Answer("Disconnect Ada Lovelace (ada) from this computer?", "Cancel"))) Env.Press(app, "Disconnect");
            Assert.NotNull(KeyStore.Load(out who));
            using (new Person(Person.Answer("Disconnect Ada Lovelace (ada) from this computer?", "Disconnect"), Person.Answer("Disconnected.", "OK")))
                Env.Press(app, "Disconnect");
            Assert.Null(KeyStore.Load(out who));
            // With no key left, Disconnect only shows the not-connected notice.
            using (new Person(Person.Answer("This computer isn't connected", "OK"))) Env.Press(app, "Disconnect");
        }

        [Fact]
        public void SignInThatFailsLeavesTheComputerUnconnected()
        {
            Env.Fresh();
            SldWorks app = Env.Loaded(null);
            string who;

            // Cancel on the site: no warning follows.
            Task<string> b = Connect(app, u => Env.Fetch(Env.SignIn(u, "cancel")));
            Assert.Contains("Not connected", b.Result);
            Assert.Null(KeyStore.Load(out who));

            // A client that sends nothing is dropped after its timeout; a wrong path or state gets
            // the 400 page; the listener keeps waiting through both.
            b = Connect(app, u =>
            {
                Uri l = new Uri(Listener(u, "/"));
                // This idle connection stays open through all three fetches, so the listener has
                // to answer them while it sits unserved.
                using (new TcpClient(l.Host, l.Port))
                    return Env.Fetch(Listener(u, "/callback?state=forged&code=x")) + Env.Fetch(Listener(u, "/favicon.ico"))
                         + Env.Fetch(Env.SignIn(u, "allow"));
            }, Person.Answer("Connected to ELVEZA.com", "OK"));
            // The forged state and the unknown path each get a 400 page before the real callback
            // gets 200.
            Assert.Matches("^400 .*isn't for this computer.*400 .*isn't for this computer.*200 .*Connected", b.Result);
            Assert.NotNull(KeyStore.Load(out who));
            // Cleared so that the next sign-in starts from an unconnected computer.
            KeyStore.Clear();

            // A code traded with a wrong verifier is refused, and is no good after that either.
            b = Connect(app, u =>
            {
                string back = Env.SignIn(u, "allow");
                string code = Regex.Match(back, "code=([^&]+)").Groups[1].Value;
                // The code is traded here first with the wrong verifier; fetching back afterwards
                // hands that same code to the add-in, whose own trade then fails.
                try { Http.PostForm(SfvSite.Api("app/token"), new Dictionary<string, string> { { "code", code }, { "verifier", "wrong" } }, null); return "traded"; }
                catch (SiteException ex) { return ex.Status + " " + Env.Fetch(back); }
            }, Person.Answer("sign-in code isn't valid", "OK"));
            // The 400 comes from the site's refusal and the 200 from the listener, which answers
            // the browser even though the add-in's trade of the code fails.
            Assert.StartsWith("400 200", b.Result);
            Assert.Null(KeyStore.Load(out who));

            // Cancel in the wait dialog stops the listener.
            string url = null;
            using (new Person(Person.On<SfvForm>("clipboard", f => { url = Clipboard.GetText(); Person.Click(f, "OK"); }),
                              Person.On<WaitForm>("", f => Person.Click(f, "Cancel"))))
                Env.Press(app, "Connect account");
            // After Cancel nothing accepts connections on the listener's port, so connecting
            // throws.
            Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.1", int.Parse(Regex.Match(url, "port=(\\d+)").Groups[1].Value)));
            Assert.Null(KeyStore.Load(out who));
        }
    }
}
