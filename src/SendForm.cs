/*
 * Collects what a send needs before it starts: a name and folder for a new model, or a new version
 * label when updating an existing one, plus optional sharing settings. Prefs supplies the folder
 * last used on this PC as the default. LoadFolders fills the folder list from the site, and
 * NewFolder creates a folder and reloads the list. After the dialog closes with OK, the Chosen
 * fields hold the result, and ShareChoice.Fields turns the sharing part into form fields once the
 * model's id is known.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QualaNo.Desktop
{
    // -- storage folders: remember where sends go -------------------------
    // The folder the last model went to becomes this PC's default for the
    // next send.
    internal static class Prefs
    {
        const string KeyPath = @"Software\QualaNo\Desktop";

        /// <summary>
        /// Gives 0 when nothing is stored or reading fails; 0 is also the top-level entry's id, so
        /// LoadFolders then selects the top level.
        /// </summary>
        public static long LastFolder()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath))
                {
                    object v = k == null ? null : k.GetValue("LastFolder");
                    return v == null ? 0 : Convert.ToInt64(v);
                }
            }
            catch { return 0; }
        }

        public static void SetLastFolder(long id)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath))
                    k.SetValue("LastFolder", id.ToString());
            }
            catch { }
        }
    }

    internal class FolderItem
    {
        public long Id;
        public string Name;
        public FolderItem(long id, string name) { Id = id; Name = name; }
        public override string ToString() { return Name; }
    }

    // Part open in SolidWorks - ask where the model goes.
    internal class SendForm : SfvForm
    {
        const string TopName = "My models (top level)";
        const int W = 520, ShareTop = 150;
        readonly SfvTextBox nameBox = new SfvTextBox();
        readonly SfvTextBox verBox = new SfvTextBox();
        readonly ExistingModel target;   // non-null = update this model instead
        public string ChosenVersion;     // ...under this version label
        readonly SfvCombo folderBox = new SfvCombo();
        readonly string key;
        readonly ShareSection share;     // null when the account can't share
        readonly SfvButton send, cancel;

        public string ChosenName;
        public long ChosenFolderId;
        public string ChosenFolderName;
        public ShareChoice ChosenShare;

        public SendForm(string defaultName, string account, string key,
                        Dictionary<string, object> me)
            : this(defaultName, account, key, me, null) {}

        public SendForm(string defaultName, string account, string key,
                        Dictionary<string, object> me, ExistingModel target)
            : base(target == null ? "Send to ELVEZA.com" : "Send a new version", W, 236, true)
        {
            this.key = key;
            this.target = target;

            // Free space shows in whole megabytes only when a positive quota comes back: a quota
            // of 104857600 with 52428800 used gives "50 MB free".
            long quota = Http.Num(me, "quota_bytes");
            long used = Http.Num(me, "used_bytes");
            Put(Lbl("Account: " + account +
                    (quota > 0
                        ? "   (" + ((quota - used) / 1048576.0).ToString("0") + " MB free)"
                        : ""), true), 18, 14, W - 36, 20);

            // A new model asks for a name and folder; a new version shows the target and asks only
            // for a label, prefilled with the site's suggestion.
            if (target == null)
            {
                Put(Lbl("Name on ELVEZA.com", false), 18, 42, W - 36, 20);
                nameBox.Text = defaultName;
                nameBox.Box.MaxLength = 160;
                Put(nameBox, 18, 64, W - 36, 32);

                Put(Lbl("Folder", false), 18, 106, W - 36, 20);
                Put(folderBox, 18, 128, 358, 30);
                var addBtn = Put(new SfvButton("New folder...", false), 386, 127, 116, 30);
                addBtn.Click += delegate { NewFolder(); };
            }
            else
            {
                Put(Lbl("Updating \"" + target.Name + "\" in " + target.FolderName +
                        ". It's version " + target.Version + " now.", false), 18, 42, W - 36, 40);
                Put(Lbl("New version label (a number like 3, or your own, like rev-B)", false), 18, 88, W - 36, 20);
                verBox.Text = target.Suggest;
                verBox.Box.MaxLength = 32;
                Put(verBox, 18, 110, 220, 32);
            }

            var s = me.ContainsKey("share") ? me["share"] as Dictionary<string, object> : null;
            // The share section appears only when the account's share data is a dictionary with
            // enabled set to true; each mode change resizes the form.
            if (s != null && s.ContainsKey("enabled") && s["enabled"] is bool && (bool)s["enabled"])
            {
                share = Put(new ShareSection(key, s), 18, ShareTop + 12, W - 36, 58);
                share.ModeChanged += delegate { Relayout(); };
            }

            // Placed at 0,0 because Relayout positions both buttons; Relayout reads send, so it
            // may run only after both exist.
            send = Put(new SfvButton("Send", true), 0, 0, 100, 32);
            send.Click += delegate { Accept(); };
            cancel = Put(new SfvButton("Cancel", false), 0, 0, 100, 32);
            cancel.DialogResult = DialogResult.Cancel;

            AcceptButton = send; CancelButton = cancel;
            Relayout();
            if (target == null)
            {
                // The folder list is fetched synchronously while the form is built, preselecting
                // the folder last used.
                LoadFolders(Prefs.LastFolder());
                Shown += delegate { nameBox.Box.Focus(); nameBox.Box.SelectAll(); };
            }
            else Shown += delegate { verBox.Box.Focus(); verBox.Box.SelectAll(); };
        }

        void Relayout()
        {
            // Without a share section the body stays 236 high; if BodyHeight is 58, it is 150 + 12
            // + 58 + 20 + 32 + 18 = 290, leaving room for the buttons below.
            int bodyH = share == null ? 236 : ShareTop + 12 + share.BodyHeight + 20 + 32 + 18;
            var mode = share == null ? ShareMode.None : share.Mode;
            string go = target == null ? "Send" : "Send new version";
            // People adds email, Everyone adds a link, None stays plain, and any other mode, such
            // as Group, reads as share.
            send.Text = mode == ShareMode.People ? go + " and email"
                      : mode == ShareMode.Everyone ? go + " and create link"
                      : mode == ShareMode.None ? go : go + " and share";
            // The button grows to fit its text: the measured width is turned back into unscaled
            // units and padded by 32, but never drops below 100.
            int bw = Math.Max(100, (int)(TextRenderer.MeasureText(send.Text, Ui.BodyBold).Width / Ui.Scale) + 32);
            int by = bodyH - 18 - 32;
            // The extra 46 offsets the body coordinates for the form's title band, as SfvForm.Put
            // does. The Send button sits 10 left of Cancel.
            send.SetBounds(Ui.S(W - 128 - bw), Ui.S(46 + by), Ui.S(bw), Ui.S(32));
            cancel.SetBounds(Ui.S(W - 118), Ui.S(46 + by), Ui.S(100), Ui.S(32));
            int oldH = this.Height;
            SetBodyHeight(bodyH);
            if (IsHandleCreated && this.Height != oldH)
            {
                // keep the window on the screen
                Rectangle wa = Screen.FromControl(this).WorkingArea;
                // Clamps the top inside the working area: with an area from 0 to 1040 and a height
                // of 700, a top of 500 moves to 340; a window taller than the area is pinned to
                // its top.
                int y0 = Math.Max(wa.Top, Math.Min(CurrentTop(), wa.Bottom - this.Height));
                Location = new Point(Location.X, y0);
            }
            Invalidate();
        }

        int CurrentTop() { return Location.Y; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The divider sits at body coordinate ShareTop, 12 above the share section, and is
            // drawn only when that section exists.
            if (share != null)
                using (var p = new Pen(Pal.Border))
                    e.Graphics.DrawLine(p, Ui.S(18), Ui.S(ShareTop + 46),
                                            ClientSize.Width - Ui.S(18), Ui.S(ShareTop + 46));
        }

        void LoadFolders(long select)
        {
            folderBox.Items.Clear();
            // The top-level entry with id 0 goes in first, so the list is never empty even if the
            // request fails; entries that aren't dictionaries are skipped.
            folderBox.Items.Add(new FolderItem(0, TopName));
            try
            {
                var r = Http.GetJson(SfvSite.Api("folders"), key);
                var arr = r.ContainsKey("folders") ? r["folders"] as System.Collections.IEnumerable : null;
                if (arr != null)
                    foreach (var o in arr)
                    {
                        var f = o as Dictionary<string, object>;
                        if (f != null)
                            folderBox.Items.Add(new FolderItem(Http.Num(f, "id"), Http.Str(f, "name")));
                    }
            }
            catch (Exception ex) { Log.Write("folder list failed: " + ex.Message); }

            // Falls back to the top level when no entry has the requested id, for example when the
            // remembered folder is no longer listed.
            folderBox.SelectedIndex = 0;
            for (int i = 0; i < folderBox.Items.Count; i++)
                if (((FolderItem)folderBox.Items[i]).Id == select)
                { folderBox.SelectedIndex = i; return; }
        }

        void NewFolder()
        {
            string name = Prompt("New folder", "Folder name");
            if (String.IsNullOrEmpty(name)) return;
            try
            {
                var f = Http.PostForm(SfvSite.Api("folders"),
                    new Dictionary<string, string> { { "name", name } }, key);
                long id = Http.Num(f, "id");
                // A reply without a positive id counts as failure; on success the list is reloaded
                // from the site with the new folder selected, and on any error a warning shows
                // while the form stays open.
                if (id <= 0) throw new Exception("ELVEZA.com didn't create the folder.");
                LoadFolders(id);
            }
            catch (Exception ex)
            {
                SfvMessage.Show(this, ex.Message, MsgKind.Warning);
            }
        }

        void Accept()
        {
            // For a new version the name comes from the target, so only a new model's name box is
            // checked.
            string name = target == null ? nameBox.Text.Trim() : target.Name;
            if (name.Length == 0)
            {
                SfvMessage.Show(this, "Give the model a name.");
                nameBox.Box.Focus(); return;
            }
            if (target != null)
            {
                string ver = verBox.Text.Trim();
                if (ver.Length == 0)
                {
                    SfvMessage.Show(this, "Give this version a number or label.");
                    verBox.Box.Focus(); return;
                }
                // The comparison is exact and made after trimming, so " 3 " against current
                // version 3 is refused while "rev-B" passes.
                if (ver == target.Version)
                {
                    SfvMessage.Show(this, "Version " + ver + " is the current one. Give the new version a different label.");
                    verBox.Box.Focus(); return;
                }
                ChosenVersion = ver;
            }
            if (share != null)
            {
                ShareChoice choice;
                // Validate returns a message to show, or null when the settings are usable;
                // ChosenShare stays null without a share section.
                string why = share.Validate(out choice);
                if (why != null) { SfvMessage.Show(this, why, MsgKind.Warning); share.FocusFirst(); return; }
                ChosenShare = choice;
            }
            ChosenName = name;
            // ChosenFolderId is set only for a new model; for a new version it stays 0 and the
            // folder text comes from the target.
            if (target == null)
            {
                var f = folderBox.SelectedItem as FolderItem;
                ChosenFolderId = f == null ? 0 : f.Id;
                ChosenFolderName = f == null || f.Id == 0 ? "your top-level models" : "the folder \"" + f.Name + "\"";
            }
            else ChosenFolderName = target.FolderName;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Shows a small modal dialog and returns the trimmed text on Create, or null on Cancel or
        /// close; the using block disposes it either way.
        /// </summary>
        string Prompt(string title, string label)
        {
            using (var f = new SfvForm(title, 400, 140, true))
            {
                f.Put(Lbl(label, false), 18, 16, 364, 20);
                var box = f.Put(new SfvTextBox(), 18, 38, 364, 32);
                box.Box.MaxLength = 120;
                var ok = f.Put(new SfvButton("Create", true), 172, 90, 100, 32);
                ok.DialogResult = DialogResult.OK;
                var no = f.Put(new SfvButton("Cancel", false), 282, 90, 100, 32);
                no.DialogResult = DialogResult.Cancel;
                f.AcceptButton = ok; f.CancelButton = no;
                f.Shown += delegate { box.Box.Focus(); };
                return f.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
            }
        }
    }

    internal class ShareChoice
    {
        public ShareMode Mode;
        public double Days;           // 0 = never expires
        /// <summary>
        /// The defaults allow every permission, with no expiry and no password.
        /// </summary>
        public bool Download = true, Measure = true, Attach = true, Comment = true;
        public string Password = "";
        public List<KeyValuePair<string, string>> People = new List<KeyValuePair<string, string>>();
        public long GroupId;
        public string GroupName = "";

        // the form fields for sharing the model just sent
        public Dictionary<string, string> Fields(long projectId)
        {
            var f = new Dictionary<string, string>();
            f["project_id"] = projectId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Only permissions switched off are sent, each as "0"; turning off download also turns
            // off resharing.
            if (!Download) { f["p_download"] = "0"; f["p_reshare"] = "0"; }
            if (!Measure) f["p_measure"] = "0";
            if (!Attach) f["p_attach"] = "0";
            if (!Comment) f["p_comment"] = "0";
            // Days goes out with up to three decimals in invariant form, so 7 gives "7" and 1.5
            // gives "1.5"; 0 or less leaves it out.
            if (Days > 0) f["p_days"] = Days.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            if (Password.Length > 0) f["p_pass"] = Password;
            // Recipients become a JSON array of objects with email and name keys, which is UTF-8
            // encoded and then Base64, all in one field.
            if (Mode == ShareMode.People)
            {
                var arr = new List<Dictionary<string, string>>();
                foreach (var kv in People)
                    arr.Add(new Dictionary<string, string> { { "email", kv.Key }, { "name", kv.Value } });
                var j = new JavaScriptSerializer().Serialize(arr);
                f["recips_b64"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(j));
            }
            // Group mode adds the group id; Everyone adds nothing beyond the common fields.
            if (Mode == ShareMode.Group) f["group_id"] = GroupId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return f;
        }
    }

    internal class GroupItem
    {
        public long Id;
        public string Name;
        public long Members;
        public override string ToString()
        {
            // Id 0 shows the bare name; other groups add their member count, singular for one:
            // "Design (1 member)", "Design (4 members)".
            return Id == 0 ? Name
                : Name + " (" + Members + (Members == 1 ? " member)" : " members)");
        }
    }
}
