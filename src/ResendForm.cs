/*
 * Decides whether a send should update a model already on the site and, if so, which one. SentMap
 * keeps, in the current user's registry, the model id that each handle and file path was recorded
 * under. ExistingModel.FindAll asks the site for models matching the file name and title. When the
 * account's match_by_file flag isn't true, it falls back to Find, which checks only the remembered
 * id. ResendForm shows the resulting list, and once it closes with OK, Choice and Target hold the
 * user's answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace QualaNo.Desktop
{
    // -- resend choice: remember what was sent ----------------------------
    // This PC remembers which ELVEZA.com model a file was sent as (registry,
    // per handle + path). Sending it again can update that same model as its
    // next version instead of making a copy. Send asks: new version, or a new
    // model, and lets you pick which one when several match.
    internal static class SentMap
    {
        const string KeyPath = @"Software\QualaNo\Desktop\Sent";

        /// <summary>
        /// Both parts are lowercased, the path is trimmed and null reads as empty, so case
        /// differences share one entry: handle "Dev" with path " C:\Parts\Gear.X " gives
        /// "dev|c:\parts\gear.x".
        /// </summary>
        static string Name(string handle, string docPath)
        {
            return (handle ?? "").ToLowerInvariant() + "|" +
                   (docPath ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Gives 0 when the path is empty, the key or value is missing, or reading or converting
        /// fails; callers treat 0 as nothing remembered.
        /// </summary>
        public static long Get(string handle, string docPath)
        {
            if (String.IsNullOrEmpty(docPath)) return 0;
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath))
                {
                    object v = k == null ? null : k.GetValue(Name(handle, docPath));
                    return v == null ? 0 : Convert.ToInt64(v);
                }
            }
            catch { return 0; }
        }

        public static void Set(string handle, string docPath, long id)
        {
            // Empty paths and ids of 0 or less are never stored; a failed write is only logged, so
            // the send still goes on.
            if (String.IsNullOrEmpty(docPath) || id <= 0) return;
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath))
                    k.SetValue(Name(handle, docPath), id.ToString());
            }
            catch (Exception ex)
            {
                Log.Write("couldn't remember the sent model: " + ex.Message);
            }
        }

        public static void Forget(string handle, string docPath)
        {
            try
            {
                // The false argument makes a missing value no error; any other failure is
                // swallowed and the entry stays.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath, true))
                    if (k != null) k.DeleteValue(Name(handle, docPath), false);
            }
            catch { }
        }
    }

    // One model already holding this file, as offered by the resend choice.
    internal class ExistingModel
    {
        public long Id;
        public string Name;
        public string Version;
        public string Suggest;     // version label this send would take
        public string FolderName;  // where it lives, for the messages

        public override string ToString()
        {
            return "\"" + Name + "\" (version " + Version + ") in " + FolderName;
        }

        /// <summary>
        /// An empty folder name means the top level and reads that way in messages.
        /// </summary>
        static ExistingModel FromJson(Dictionary<string, object> r)
        {
            var m = new ExistingModel();
            m.Id = Http.Num(r, "id");
            m.Name = Http.Str(r, "name");
            m.Version = Http.Str(r, "version");
            m.Suggest = Http.Str(r, "suggest");
            string f = Http.Str(r, "folder_name");
            m.FolderName = f.Length == 0 ? "your top-level models" : "the folder \"" + f + "\"";
            return m;
        }

        // All the models that may already hold this part: the ones the site
        // matches by file name and title, with the one this PC remembered for
        // the same path moved to the front.
        public static List<ExistingModel> FindAll(string key, string handle, string docPath,
            string title, Dictionary<string, object> me)
        {
            var list = new List<ExistingModel>();
            // Only a true boolean under match_by_file enables the site-side match; otherwise Find
            // gives a list of zero or one.
            bool byFile = me.ContainsKey("match_by_file") &&
                          me["match_by_file"] is bool && (bool)me["match_by_file"];
            if (!byFile) { var one = Find(key, handle, docPath, me); if (one != null) list.Add(one); return list; }
            try
            {
                string q = SfvSite.Api("app/matches") +
                    "?file=" + Uri.EscapeDataString(Path.GetFileName(docPath ?? "")) +
                    "&title=" + Uri.EscapeDataString(title ?? "");
                var resp = Http.GetJson(q, key);
                var arr = resp.ContainsKey("matches") ? resp["matches"] as System.Collections.IEnumerable : null;
                if (arr != null)
                    foreach (var o in arr)
                    {
                        var r = o as Dictionary<string, object>;
                        // Non-dictionary entries and ids of 0 or less are skipped; a failed
                        // request is logged and leaves the list empty rather than stopping the
                        // send.
                        if (r != null && Http.Num(r, "id") > 0) list.Add(FromJson(r));
                    }
            }
            catch (Exception ex) { Log.Write("couldn't look up earlier sends of this file: " + ex.Message); }
            // The remembered model moves to the front because ResendForm preselects the first
            // entry; the loop starts at 1 since index 0 needs no move, and a remembered id the
            // site didn't list changes nothing.
            long remembered = SentMap.Get(handle, docPath);
            if (remembered > 0)
                for (int i = 1; i < list.Count; i++)
                    if (list[i].Id == remembered) { var m = list[i]; list.RemoveAt(i); list.Insert(0, m); break; }
            return list;
        }

        public static ExistingModel Find(string key, string handle, string docPath,
            Dictionary<string, object> me)
        {
            // Needs a true version_upload flag and a remembered id; otherwise null, and the send
            // makes a new model.
            bool on = me.ContainsKey("version_upload") &&
                      me["version_upload"] is bool && (bool)me["version_upload"];
            if (!on) return null;
            long id = SentMap.Get(handle, docPath);
            if (id <= 0) return null;

            try
            {
                var p = Http.GetJson(SfvSite.Api("app/project/" + id), key);
                // A reply carrying a different id is treated as no match.
                if (Http.Num(p, "id") != id) return null;
                var m = new ExistingModel();
                m.Id = id;
                m.Name = Http.Str(p, "name");
                m.Version = Http.Str(p, "version");
                m.Suggest = Http.Str(p, "suggest");
                string f = Http.Str(p, "folder_name");
                m.FolderName = f.Length == 0 ? "your top-level models" : "the folder \"" + f + "\"";
                return m;
            }
            catch (SiteException se)
            {
                // A 404 drops the mapping so later sends stop asking for that model; other
                // failures keep it for another try.
                if (se.Status == 404) { SentMap.Forget(handle, docPath); Log.Write("model " + id + " is gone; this send makes a new one"); }
                else Log.Write("couldn't look up model " + id + ": " + se.Message);
                return null;
            }
            catch (Exception ex)
            {
                Log.Write("couldn't look up model " + id + ": " + ex.Message);
                return null;
            }
        }
    }

    // "Sent before" with actual choices, now that more than one model can hold
    // a file: three buttons and, for several models, a picker.
    internal class ResendForm : SfvForm
    {
        const int W = 520;
        public ResendChoice Choice;
        public ExistingModel Target;

        /// <summary>
        /// ms must hold at least one model, since ms[0] is read unconditionally; the form is taller
        /// when a picker is needed.
        /// </summary>
        public ResendForm(List<ExistingModel> ms)
            : base("Sent before", W, ms.Count > 1 ? 306 : 262, true)
        {
            // h repeats the base height so Cancel lands 18 above the bottom: 262 - 18 - 32 = 212,
            // or 256 with the picker.
            int h = ms.Count > 1 ? 306 : 262, y = 16;
            Target = ms[0];
            SfvCombo pick = null;
            if (ms.Count == 1)
            {
                Put(Lbl("You sent this file before. It's on ELVEZA.com as " + ms[0] + ".", false), 18, y, W - 36, 44);
                y += 52;
            }
            else
            {
                Put(Lbl("You sent this file before. It's on ELVEZA.com " + ms.Count +
                        " times. Pick the one to update:", false), 18, y, W - 36, 40);
                pick = Put(new SfvCombo(), 18, y + 42, W - 36, 30);
                foreach (var m in ms) pick.Items.Add(m);
                pick.SelectedIndex = 0; y += 84;
            }

            var newv = Put(new SfvButton("Upload as a new version", true), 18, y, W - 36, 34);
            newv.Click += delegate {
                // Target starts as ms[0] and only the new-version button reads the picker, so
                // after choosing a separate model Target still names the first model.
                if (pick != null && pick.SelectedItem is ExistingModel) Target = (ExistingModel)pick.SelectedItem;
                Choice = ResendChoice.NewVersion;
                DialogResult = DialogResult.OK; Close();
            };
            Put(Lbl("Same link and discussion; share links show the new geometry. The old version stays in its history with its own notes and measurements.", true), 18, y + 38, W - 36, 36);
            var apart = Put(new SfvButton("Save as a separate new model", false), 18, y + 82, W - 36, 34);
            apart.Click += delegate { Choice = ResendChoice.NewModel; DialogResult = DialogResult.OK; Close(); };

            var cancel = Put(new SfvButton("Cancel", false), W - 118, h - 18 - 32, 100, 32);
            // Cancel closes through DialogResult alone and leaves Choice at its default; Enter
            // presses the new-version button, Escape presses Cancel.
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = newv;
            CancelButton = cancel;
        }
    }
}
