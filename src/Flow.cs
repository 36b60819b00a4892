/*
 * Connects the desktop add-in to a web account and uploads the open CAD model there as a STEP
 * file. Connect runs a browser sign-in with a hashed code challenge, catches the redirect on a
 * loopback TCP listener on a worker thread, and trades the returned code for a key that is stored
 * locally. Send checks the active document, makes sure it is saved and has 3D bodies, and gets a
 * key, calling Connect when none works. It then reads the account's limits, exports to a temporary
 * folder and uploads on a worker thread behind a modal progress form. An optional share uploads
 * the same file again, and the temporary folder is removed at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace QualaNo.Desktop
{
    // The whole sign-in-and-send flow.
    internal static class Flow
    {
        /// <summary>
        /// Product name used in the user messages and browser page text; the web addresses are
        /// built elsewhere, not from this name.
        /// </summary>
        const string SiteName = "ELVEZA.com";

        /// <summary>
        /// Shared by the check on the open model and the check on the exported file, so both
        /// refusals read the same.
        /// </summary>
        const string NoBodyText =
            "There's no 3D body in this model yet. Extrude or add a solid, then send it.";

        /// <summary>Web sign-in: opens the browser, catches the redirect on a
        /// local port, and trades the code for a key. Returns true when this
        /// computer ends up connected. The user never sees a key.</summary>
        public static bool Connect(IWin32Window owner)
        {
            // The verifier stays on this computer until the token exchange at the end. The browser
            // only gets its SHA-256 hash, base64url-encoded as the challenge, with method S256.
            string verifier = B64Url.Random(32);
            string challenge;
            using (SHA256 sha = SHA256.Create())
                challenge = B64Url.Encode(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            // This random state goes out in the URL and must come back unchanged on the callback;
            // requests carrying any other state get a 400 and are ignored.
            string state = B64Url.Random(24);

            // Port 0 lets the OS pick a free loopback port. The chosen port is read back and put
            // into the sign-in URL so the site knows where to redirect.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;

            string url = SfvSite.Base() + "/connect-app/?client=desktop&port=" + port
                       + "&state=" + state + "&challenge=" + challenge + "&method=S256"
                       + "&device=" + Uri.EscapeDataString(Environment.MachineName);

            // Written by the listener thread and read here after the wait dialog closes; the loop
            // stops as soon as either is set.
            string code = null, error = null;
            WaitForm wait = new WaitForm("Connect account",
                "Your browser is opening " + SiteName + ".\r\n\r\n"
                + "Sign in if it asks, then click Allow. This window closes by itself when you're done.");

            // The listener loop runs on this thread so the wait dialog can stay modal on the UI
            // thread.
            Thread t = new Thread(delegate()
            {
                try
                {
                    // Ten-minute cap. If it passes with nothing set, code stays null and the
                    // caller reports that the browser didn't come back in time.
                    DateTime maxWait = DateTime.UtcNow.AddMinutes(10);
                    while (DateTime.UtcNow < maxWait && code == null && error == null && !wait.Canceled)
                    {
                        // Polling Pending with short sleeps, instead of a blocking accept, lets
                        // the loop notice both the deadline and a Cancel click.
                        if (!listener.Pending()) { Thread.Sleep(150); continue; }
                        using (TcpClient c = listener.AcceptTcpClient())
                        {
                            try
                            {
                                // Keeps one silent client from holding up the loop; a read timeout
                                // surfaces as the IOException caught below.
                                c.ReceiveTimeout = 5000;
                                NetworkStream ns = c.GetStream();
                                StreamReader sr = new StreamReader(ns, Encoding.ASCII);
                                // Only the HTTP request line is read, e.g. "GET
                                // /callback?state=..&code=.. HTTP/1.1". Its second space-separated
                                // part is the path with the query.
                                string first = sr.ReadLine() ?? "";
                                string[] parts = first.Split(' ');
                                string path = parts.Length > 1 ? parts[1] : "";
                                Dictionary<string, string> q = Query(path);
                                // Any other path, or a missing or mismatched state, gets a 400
                                // page while the loop keeps waiting for the real callback.
                                if (!path.StartsWith("/callback") || !q.ContainsKey("state") || q["state"] != state)
                                {
                                    Reply(ns, Page("This link isn't for this computer", "You can close this tab."), 400);
                                    continue;
                                }
                                // An error parameter wins over a code. A callback with neither
                                // sets error to "bad", which ends the loop with no code.
                                if (q.ContainsKey("error")) { error = "canceled"; Reply(ns, Page("Not connected", "You clicked Cancel, so nothing was connected. You can close this tab."), 200); }
                                else if (q.ContainsKey("code")) { code = q["code"]; Reply(ns, Page("Connected", "You can close this tab and go back to your CAD program."), 200); }
                                else { error = "bad"; Reply(ns, Page("Something went wrong", "Go back to your CAD program and try Connect account again."), 200); }
                            }
                            // A client that sends nothing in time or drops mid-request is skipped, so the
                            // loop keeps listening for the real callback.
                            catch (IOException) { }
                        }
                    }
                }
                catch (Exception ex) { error = ex.Message; }
                finally
                {
                    // Stopping the listener frees the port. Closing the wait dialog is what makes
                    // ShowDialog below return on success, error or timeout.
                    try { listener.Stop(); } catch { }
                    wait.CloseSafe();
                }
            });
            // Background, so a listener still waiting can't keep the process alive.
            t.IsBackground = true;
            t.Start();

            // Starting the URL as a process hands it to the default browser. If that throws, the
            // address goes on the clipboard and the listener still waits.
            try { Process.Start(url); }
            catch
            {
                Clipboard.SetText(url);
                SfvMessage.Show(owner, "Couldn't open the browser. The address is on the clipboard: paste it into your browser.", MsgKind.Warning);
            }

            // Blocks until the worker closes the dialog or the user cancels.
            wait.ShowDialog(owner);
            // On cancel the listener is stopped here too, so the worker's loop exits on its next
            // check.
            if (wait.Canceled) { try { listener.Stop(); } catch { } return false; }

            // Gives the worker up to two seconds to finish its finally block before code and error
            // are read.
            t.Join(2000);

            if (code == null)
            {
                // A Cancel on the site was already explained in the browser, so it gets no second
                // message. Other outcomes, including a timeout with error still null, get a
                // warning.
                if (error != "canceled")
                    SfvMessage.Show(owner, "Not connected. " + (error == null ? "The browser didn't come back in time." : "") + " Try Connect account again.", MsgKind.Warning);
                return false;
            }

            // Sending the verifier lets the server check that its SHA-256 matches the challenge
            // sent earlier, tying the code to this run.
            Dictionary<string, string> body = new Dictionary<string, string>();
            body["code"] = code;
            body["verifier"] = verifier;
            Dictionary<string, object> res = Http.PostForm(SfvSite.Api("app/token"), body, null);
            string key = Http.Str(res, "key");
            // A failed exchange throws instead of returning false. Send calls Connect without
            // catching this, so the exception passes on from there as well.
            if (!Http.IsKey(key)) throw new Exception(SiteName + " didn't send back a connection key.");

            // Saved with the key. It is shown later as the signed-in account in the disconnect
            // prompt and the send dialog.
            string who = Http.Str(res, "display_name") + " (" + Http.Str(res, "handle") + ")";
            KeyStore.Save(key, who);
            SfvMessage.Show(owner, "Connected to " + SiteName + " as " + who + ".\r\n\r\nClick Send to " + SiteName + " to upload the open model.", MsgKind.Info);
            return true;
        }

        /// <summary>
        /// Splits the text after the first '?' into a map; e.g. "/callback?state=ab&amp;code=x%2Fy"
        /// gives state "ab" and code "x/y". Pairs without '=' or with an empty name are dropped,
        /// and a repeated name keeps its last value. In values, '+' becomes a space before
        /// percent-decoding.
        /// </summary>
        static Dictionary<string, string> Query(string path)
        {
            Dictionary<string, string> q = new Dictionary<string, string>();
            int i = path.IndexOf('?');
            if (i < 0) return q;
            foreach (string pair in path.Substring(i + 1).Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) q[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return q;
        }

        /// <summary>
        /// Builds the small page the browser shows after the redirect. Styles are inline, so the
        /// loopback server never has to answer a second request.
        /// </summary>
        static string Page(string title, string text)
        {
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + title + "</title>"
                 + "<style>body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;background:#0f1115;color:#e8edf2;font-family:system-ui,sans-serif}div{background:#161a20;border:1px solid #2a3440;border-radius:14px;padding:26px;max-width:420px}h1{font-size:19px;margin:0 0 8px}p{color:#aab3bf;margin:0}</style></head><body><div><h1>"
                 + title + "</h1><p>" + text + "</p></div></body></html>";
        }

        /// <summary>
        /// Writes a complete HTTP/1.1 response: headers in ASCII and the body in UTF-8, with its
        /// byte count as Content-Length. Connection: close matches the client being disposed right
        /// after. Any status other than 200 is labeled Bad Request.
        /// </summary>
        static void Reply(NetworkStream ns, string html, int status)
        {
            byte[] body = Encoding.UTF8.GetBytes(html);
            string headers = "HTTP/1.1 " + status + (status == 200 ? " OK" : " Bad Request") + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
            byte[] h = Encoding.ASCII.GetBytes(headers);
            ns.Write(h, 0, h.Length);
            ns.Write(body, 0, body.Length);
            ns.Flush();
        }

        /// <summary>
        /// Only the key stored on this computer is removed; as the prompt says, the account's
        /// record of the connected app stays.
        /// </summary>
        public static void Disconnect(IWin32Window owner)
        {
            string who;
            string key = KeyStore.Load(out who);
            // A null key is taken to mean this computer has no connection.
            if (key == null) { SfvMessage.Show(owner, "This computer isn't connected to a ELVEZA.com account."); return; }
            if (SfvMessage.Show(owner, "Disconnect " + who + " from this computer?\r\n\r\nTo remove the connection on the website as well, open your account page: Settings, Connected apps.",
                    MsgKind.Question, MsgButtons.OKCancel, "Disconnect", "Cancel") != DialogResult.OK) return;
            KeyStore.Clear();
            SfvMessage.Show(owner, "Disconnected.");
        }

        /// <summary>
        /// Local checks come before any network call, so a model that would be refused never
        /// triggers a sign-in.
        /// </summary>
        public static void Send(ISldWorks sw, IWin32Window owner)
        {
            IModelDoc2 doc = sw.ActiveDoc as IModelDoc2;
            if (doc == null) { SfvMessage.Show(owner, "Open a part or assembly first."); return; }

            // Only parts and assemblies go on. Everything else, drawings included, is refused.
            int type = doc.GetType();
            if (type != (int)swDocumentTypes_e.swDocPART && type != (int)swDocumentTypes_e.swDocASSEMBLY)
            { SfvMessage.Show(owner, "Only parts and assemblies can be sent. Open the part or assembly this drawing shows."); return; }

            // Checks the model in memory before asking to save it.
            if (!Has3D(doc, type)) { SfvMessage.Show(owner, NoBodyText, MsgKind.Warning); return; }
            // A saved path is needed later for the resend lookup, the sent map and the source_file
            // field.
            if (!EnsureSaved(doc, owner)) return;

            string who;
            string key = KeyStore.Load(out who);
            // With no stored key, Connect runs and the key it saved is read back. Returning
            // silently relies on Connect having already told the user why it failed.
            if (key == null)
            {
                if (!Connect(owner)) return;
                key = KeyStore.Load(out who);
                if (key == null) return;
            }

            Dictionary<string, object> me;
            // A 401 means the stored key no longer works. It is cleared and the user may reconnect
            // once; the second request is not caught, so another failure goes up to the caller.
            try { me = Http.GetJson(SfvSite.Api("app/me"), key); }
            catch (SiteException ex) when (ex.Status == 401)
            {
                KeyStore.Clear();
                if (SfvMessage.Show(owner, ex.Message + "\r\n\r\nConnect now?", MsgKind.Warning, MsgButtons.YesNo, "Connect", "Not now") != DialogResult.Yes) return;
                if (!Connect(owner)) return;
                key = KeyStore.Load(out who);
                me = Http.GetJson(SfvSite.Api("app/me"), key);
            }
            // Refuses only when the response has "confirmed" and it is not boolean true; a
            // response without the field lets the send go on.
            if (me.ContainsKey("confirmed") && !((me["confirmed"] is bool) && (bool)me["confirmed"]))
            { SfvMessage.Show(owner, "Your " + SiteName + " email address isn't confirmed yet, so uploads are refused. Confirm it from your account page, then try again.", MsgKind.Warning); return; }

            string handle = Http.Str(me, "handle");
            string path = doc.GetPathName();

            // Already sent from this path? Offer a new version of it.
            ExistingModel target = null;
            // Earlier uploads are looked up by key, handle, file path and cleaned title. When any
            // match, the user chooses in the resend dialog.
            List<ExistingModel> found = ExistingModel.FindAll(key, handle, path, CleanTitle(doc.GetTitle()), me);
            if (found.Count > 0)
            {
                ResendForm re = new ResendForm(found);
                if (re.ShowDialog(owner) != DialogResult.OK || re.Choice == ResendChoice.Cancel) return;
                // Any choice other than NewVersion leaves target null, which makes the rest of
                // Send create a new model.
                if (re.Choice == ResendChoice.NewVersion) target = re.Target;
            }

            SendForm form = new SendForm(CleanTitle(doc.GetTitle()), who, key, me, target);
            if (form.ShowDialog(owner) != DialogResult.OK) return;
            string name = form.ChosenName;
            long folderId = form.ChosenFolderId;
            // Only new models update the remembered folder; a new version stays in its model's
            // folder.
            if (target == null) Prefs.SetLastFolder(folderId); // remembered so the next send opens here

            // A fresh GUID subfolder under the temp path keeps each send's files apart. The outer
            // finally deletes it with everything exported into it.
            string dir = Path.Combine(Path.GetTempPath(), "QualaNo", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string flavor;
                string step = Export(sw, doc, dir, out flavor);
                // Second check, on the exported file itself, in case the model check let through
                // something the export doesn't carry.
                if (!StepHas3D(step))
                {
                    Log.Write("export has no 3D geometry, refused (" + flavor + ")");
                    SfvMessage.Show(owner, NoBodyText, MsgKind.Warning);
                    return;
                }

                long size = new FileInfo(step).Length;
                long maxUp = Http.Num(me, "max_upload_bytes");
                long quota = Http.Num(me, "quota_bytes");
                long used = Http.Num(me, "used_bytes");
                // A limit of zero or less from the server counts as no limit.
                if (maxUp > 0 && size > maxUp)
                { SfvMessage.Show(owner, TooBigText(size, maxUp, Http.Str(me, "plan")), MsgKind.Warning); return; }
                // E.g. quota 1000 MB, used 900 MB and a 150 MB file: 1050 > 1000, so it is refused
                // with 100.0 MB free. Math.Max keeps an over-quota account from showing a negative
                // figure.
                if (quota > 0 && used + size > quota)
                { SfvMessage.Show(owner, "Not enough storage left: this model is " + Mb(size) + " and you have " + Mb(Math.Max(0, quota - used)) + " free.", MsgKind.Warning); return; }

                Dictionary<string, string> fields = new Dictionary<string, string>();
                string upUrl;
                // New models go to the projects endpoint with name and folder. A new version goes
                // to that model's version endpoint with only the chosen label.
                if (target == null)
                {
                    fields["name"] = name;
                    fields["folder_id"] = folderId.ToString();
                    fields["source_file"] = Path.GetFileName(path);
                    upUrl = SfvSite.Api("projects");
                }
                else
                {
                    fields["ver"] = form.ChosenVersion;
                    fields["source_file"] = Path.GetFileName(path);
                    upUrl = SfvSite.Api("projects/" + target.Id + "/version");
                }

                Dictionary<string, object> result = null;
                Exception failure = null;
                // The form's total is the file size; the upload callback reports bytes sent and
                // the total from the worker thread.
                ProgressForm prog = new ProgressForm((target == null ? "Sending \"" : "Sending a new version of \"") + name + "\" to " + SiteName, size);
                Thread t = new Thread(delegate()
                {
                    // The uploaded name is the chosen name made file-safe plus ".step", whichever
                    // STEP flavor was produced.
                    try { result = Http.Upload(upUrl, key, fields, step, SafeFile(name) + ".step", delegate(long s, long total) { prog.SetProgress(s, total); }); }
                    catch (Exception ex) { failure = ex; }
                    finally { prog.CloseSafe(); }
                });
                t.IsBackground = true;
                t.Start();
                // The worker's finally closes the form, so ShowDialog returns on success and on
                // failure. Join then makes result and failure safe to read.
                prog.ShowDialog(owner);
                t.Join();

                if (failure != null)
                {
                    SiteException se = failure as SiteException;
                    // For a new version, a 409 is treated as a label clash and answered with a
                    // message; every other failure is rethrown to the caller.
                    if (target != null && se != null && se.Status == 409)
                    { SfvMessage.Show(owner, se.Message + "\r\n\r\nSend again and pick a different label.", MsgKind.Warning); return; }
                    throw failure;
                }

                long id = Http.Num(result, "id");
                // A missing or non-positive id is treated as a failed save, even when the upload
                // returned without error.
                if (id <= 0) throw new Exception(SiteName + " didn't confirm the save.");

                string openUrl = SfvSite.Base() + "/?open=" + id;
                string savedLine;
                if (target == null)
                {
                    // Records under this handle which model id this file path went to.
                    SentMap.Set(handle, path, id);
                    savedLine = "\"" + name + "\" is saved to your " + SiteName + " account in " + form.ChosenFolderName + ".";
                    Log.Write("sent '" + name + "' as model " + id + " to folder " + folderId + " (" + flavor + ", " + size + " bytes)");
                }
                else
                {
                    string version = Http.Str(result, "version");
                    // Falls back to the label the user picked when the response has no version
                    // text.
                    if (version.Length == 0) version = form.ChosenVersion;
                    SentMap.Set(handle, path, id);
                    savedLine = "\"" + name + "\" in " + form.ChosenFolderName + " is now version " + version + ". Version " + target.Version + " is kept in its history.";
                    Log.Write("sent '" + name + "' as version " + version + " of model " + id + " (" + flavor + ", " + size + " bytes)");
                }

                string shareUrl = null, shareLine = null;
                ShareChoice sc = form.ChosenShare;
                // Sharing runs only after the model is saved, so a share failure leaves the saved
                // model in place and only warns.
                if (sc != null && sc.Mode != ShareMode.None)
                {
                    Dictionary<string, object> sr = null;
                    Exception sfail = null;
                    ProgressForm sp = new ProgressForm("Sharing \"" + name + "\"", size);
                    Thread t2 = new Thread(delegate()
                    {
                        // Sharing uploads the same exported ElveZa again, with the fields that
                        // the share choice builds for this id.
                        try { sr = Http.Upload(SfvSite.Api("share"), key, sc.Fields(id), step, SafeFile(name) + ".step", delegate(long s, long total) { sp.SetProgress(s, total); }); }
                        catch (Exception ex) { sfail = ex; }
                        finally { sp.CloseSafe(); }
                    });
                    t2.IsBackground = true;
                    t2.Start();
                    sp.ShowDialog(owner);
                    t2.Join();

                    if (sfail != null)
                    {
                        Log.Write("share of model " + id + " failed: " + sfail.Message);
                        SfvMessage.Show(owner, "\"" + name + "\" is saved, but sharing didn't work: " + sfail.Message + "\r\n\r\nYou can share it from the website instead.", MsgKind.Warning);
                    }
                    else
                    {
                        shareUrl = Http.Str(sr, "url");
                        // A site-relative address is made absolute with the site base.
                        if (shareUrl.StartsWith("/")) shareUrl = SfvSite.Base() + shareUrl;
                        shareLine = ShareLine(sc, sr);
                        Log.Write("shared model " + id + " (" + sc.Mode + ")");
                    }
                }

                // Shown last, with the link to open the model and, when sharing worked, the share
                // link and summary.
                new DoneForm(savedLine, flavor, openUrl, shareUrl, shareLine).ShowDialog(owner);
            }
            finally
            {
                // Cleanup errors are swallowed so they can't replace the outcome above.
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        // --- geometry checks ---

        static bool Has3D(IModelDoc2 doc, int type)
        {
            // A part passes when it has its own solid or sheet bodies. An assembly passes when any
            // component that is neither suppressed nor hidden is lightweight or has such a body.
            // Any API error lets the send go on, with the STEP check after export as the backstop.
            try
            {
                if (type == (int)swDocumentTypes_e.swDocPART) return PartHas3D((IPartDoc)doc);

                // The false argument asks for components at every level, not just the top level,
                // so parts inside sub-assemblies are checked too.
                object[] comps = ((IAssemblyDoc)doc).GetComponents(false) as object[];
                if (comps == null) return false;
                foreach (object co in comps)
                {
                    Component2 c = co as Component2;
                    if (c == null) continue;
                    int sup = c.GetSuppression2();
                    if (sup == (int)swComponentSuppressionState_e.swComponentSuppressed) continue;
                    if (c.Visible == (int)swComponentVisibilityState_e.swComponentHidden) continue;

                    // A lightweight component counts as geometry without
                    // loading its bodies.
                    if (sup == (int)swComponentSuppressionState_e.swComponentLightweight ||
                        sup == (int)swComponentSuppressionState_e.swComponentFullyLightweight)
                        return true;

                    // Receives body details this check has no use for.
                    object ignore;
                    object[] solids = c.GetBodies3((int)swBodyType_e.swSolidBody, out ignore) as object[];
                    if (solids != null && solids.Length > 0) return true;
                    object[] sheets = c.GetBodies3((int)swBodyType_e.swSheetBody, out ignore) as object[];
                    if (sheets != null && sheets.Length > 0) return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Write("3D body check failed, allowing: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Solid bodies are checked first, then sheet bodies. The false argument counts hidden
        /// bodies as well as visible ones.
        /// </summary>
        static bool PartHas3D(IPartDoc part)
        {
            object[] solids = part.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[];
            if (solids != null && solids.Length > 0) return true;
            object[] sheets = part.GetBodies2((int)swBodyType_e.swSheetBody, false) as object[];
            return sheets != null && sheets.Length > 0;
        }

        // Backstop: looks for real boundary-representation geometry in the
        // produced file.
        static readonly string[] GeomTokens = { "MANIFOLD_SOLID_BREP", "BREP_WITH_VOIDS", "SHELL_BASED_SURFACE_MODEL", "ADVANCED_FACE" };

        /// <summary>
        /// Scans the STEP text line by line and returns at the first line holding any of the entity
        /// names above. A file with none of them is refused; a read error lets the send go on.
        /// </summary>
        static bool StepHas3D(string path)
        {
            try
            {
                using (StreamReader sr = new StreamReader(path, Encoding.ASCII))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                        foreach (string tok in GeomTokens)
                            if (line.IndexOf(tok, StringComparison.Ordinal) >= 0) return true;
                    return false;
                }
            }
            catch (Exception ex) { Log.Write("STEP content check failed, allowing: " + ex.Message); return true; }
        }

        // --- save + export ---

        static bool EnsureSaved(IModelDoc2 doc, IWin32Window owner)
        {
            // An empty path means the document has never been saved to disk.
            if (String.IsNullOrEmpty(doc.GetPathName()))
            {
                SfvMessage.Show(owner, "Save this model first (File, Save), then click Send to " + SiteName + " again.\r\n\r\nYou can give it a different public name in the next step.");
                return false;
            }
            // GetSaveFlag is true while there are unsaved changes, so a clean document passes
            // without a prompt.
            if (!doc.GetSaveFlag()) return true;

            if (SfvMessage.Show(owner, "This model has unsaved changes. Save them and send?", MsgKind.Question, MsgButtons.OKCancel, "Save and send", "Cancel") != DialogResult.OK)
                return false;
            int err = 0, warn = 0;
            bool ok = doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref err, ref warn);
            // A document that is still marked as changed after a reported success also counts as a
            // failure.
            if (!ok || doc.GetSaveFlag())
            { SfvMessage.Show(owner, "The model couldn't be saved (error code " + err + "). Save it yourself, then try again.", MsgKind.Warning); return false; }
            return true;
        }

        // AP242 is tried first. If that publish fails, the model is saved as
        // AP214 instead.
        static string Export(ISldWorks sw, IModelDoc2 doc, string dir, out string flavor)
        {
            // The two flavors use different file names in the same folder, so a partial AP242 file
            // can't be taken for the AP214 one.
            string ap242 = Path.Combine(dir, "model.stp");
            int rc = -1;
            try { rc = doc.Extension.PublishSTEP242File(ap242); }
            catch (Exception ex) { Log.Write("AP242 publish threw: " + ex.Message); }
            // Success needs a zero return and a non-empty file at the expected path.
            if (rc == 0 && File.Exists(ap242) && new FileInfo(ap242).Length > 0)
            { flavor = "STEP AP242"; return ap242; }

            Log.Write("AP242 publish returned " + rc + ", falling back to AP214");

            string path = Path.Combine(dir, "model.step");
            int pref = (int)swUserPreferenceIntegerValue_e.swStepAP;
            // The user's STEP protocol preference is saved, set to 214 for this export, and
            // restored in the finally even when the save throws.
            int saved = sw.GetUserPreferenceIntegerValue(pref);
            try
            {
                sw.SetUserPreferenceIntegerValue(pref, 214);
                int e = 0, w = 0;
                // Saved silently as a copy, so the open document keeps its path.
                bool ok = doc.Extension.SaveAs(path, 0, (int)swSaveAsOptions_e.swSaveAsOptions_Copy |
                                                          (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                                               null, ref e, ref w);
                // This exception leaves Export and Send, after Send's finally removes the
                // temporary folder.
                if (!ok || !File.Exists(path) || new FileInfo(path).Length == 0)
                    throw new Exception("The STEP export didn't produce a file (error code " + e + ").");
            }
            finally { sw.SetUserPreferenceIntegerValue(pref, saved); }
            flavor = "STEP AP214";
            return path;
        }

        // --- messages ---

        static string ShareLine(ShareChoice sc, Dictionary<string, object> r)
        {
            string perms = PermText(sc);
            long hours = Http.Num(r, "expires_hours");
            // E.g. 36 hours reads "36 hours"; 84 hours is 3.5 days, rounded to 4. 60 hours is 2.5,
            // which Math.Round rounds to even, giving "2 days". Zero or less adds nothing.
            string life = hours <= 0 ? "" : (hours < 48 ? " The link lasts " + hours + " hours." : " The link lasts " + Math.Round(hours / 24.0) + " days.");
            // The flag is read as text and counts as set for "True", "true" or "1".
            string pass = (Http.Str(r, "pass_set") == "True" || Http.Str(r, "pass_set") == "true" || Http.Str(r, "pass_set") == "1") ? " It needs the password you set." : "";

            if (sc.Mode == ShareMode.People)
            {
                long n = Http.Num(r, "sent_count");
                // The server's count is used when it is positive, otherwise the number of chosen
                // people. A count of one names the first chosen person.
                if (n <= 0) n = sc.People.Count;
                return "Emailed a link to " + (n == 1 ? sc.People[0].Key : n + " people") + ". " + perms + life + pass;
            }
            if (sc.Mode == ShareMode.Group) return "Shared with the group \"" + sc.GroupName + "\". " + perms + life + pass;
            // Any mode other than People or Group is taken as a link share.
            return "Anyone with this link can open it. " + perms + life + pass;
        }

        /// <summary>
        /// Lists what the share forbids; e.g. download and comment turned off give "They can't
        /// download or re-share, comment."
        /// </summary>
        static string PermText(ShareChoice sc)
        {
            List<string> blocked = new List<string>();
            if (!sc.Download) blocked.Add("download or re-share");
            if (!sc.Measure) blocked.Add("measure");
            if (!sc.Attach) blocked.Add("see attachments");
            if (!sc.Comment) blocked.Add("comment");
            if (blocked.Count == 0) return "They can do everything the site allows.";
            return "They can't " + String.Join(", ", blocked.ToArray()) + ".";
        }

        static string CleanTitle(string t)
        {
            if (String.IsNullOrEmpty(t)) return "Model";
            // E.g. " Bracket.SLDPRT *" becomes "Bracket.SLDPRT" here, and the loop below strips
            // the extension to leave "Bracket".
            t = t.Trim().TrimEnd('*').Trim();
            foreach (string x in new string[] { ".SLDPRT", ".SLDASM", ".sldprt", ".sldasm" })
                if (t.EndsWith(x, StringComparison.OrdinalIgnoreCase)) t = t.Substring(0, t.Length - x.Length);
            // A title that ends up empty falls back to "Model".
            return t.Length == 0 ? "Model" : t;
        }

        static string SafeFile(string s)
        {
            // Each character the file system rejects becomes '_', and the result is cut to 100
            // characters before ".step" is added.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Length > 100 ? s.Substring(0, 100) : s;
        }

        /// <summary>
        /// Uses binary megabytes; e.g. 1572864 bytes / 1048576 = 1.5, shown as "1.5 MB".
        /// </summary>
        static string Mb(long b) { return (b / 1048576.0).ToString("0.0") + " MB"; }

        internal static string TooBigText(long size, long maxUp, string plan)
        {
            string msg = "This model's ElveZa is " + Mb(size) + ". Your plan accepts files up to " + Mb(maxUp) + ", so it was not sent.";
            // Only the "free" plan gets the upgrade hint; any other plan is told this is the
            // largest upload the site takes.
            if (plan == "free") return msg + " A Pro plan accepts larger files: see Billing on your " + SiteName + " account.";
            return msg + " That is the largest upload " + SiteName + " takes. Try a lighter version of the part (fewer small details, or one body at a time).";
        }
    }
}
