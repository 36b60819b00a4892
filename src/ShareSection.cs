/*
 * Builds the Share panel that SendForm hosts. The panel turns a mode pick and its fields into a
 * ShareChoice. The mode combo's index is cast straight to ShareMode, so ModeNames and the enum
 * must stay in the same order. Each mode change runs ShowFieldsForMode, which shows that mode's
 * fields, moves the shared options below them and resizes the panel. It then raises ModeChanged so
 * the host can fit the new BodyHeight. Validate fills the choice and remembers the refused control
 * for FocusFirst.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace QualaNo.Desktop
{
    /// <summary>
    /// The order must match ModeNames, because Mode casts the combo's SelectedIndex to this enum.
    /// </summary>
    internal enum ShareMode { None, Everyone, People, Group }

    // -- sharing while sending: who gets the model, what they may do, how long --
    // Shown by SendForm when the account can share. Its height follows the mode.
    internal class ShareSection : Panel
    {
        /// <summary>
        /// W is the panel width and Col the left edge of the second column, both in design units.
        /// </summary>
        const int W = 484, Col = 242;
        static readonly string[] ModeNames = { "Don't share", "Anyone with the link", "People, by email", "A group" };
        readonly string key;
        readonly SfvCombo mode = new SfvCombo();
        readonly Label peopleLbl, groupLbl, daysLbl, passLbl;
        readonly SfvTextBox people = new SfvTextBox(), days = new SfvTextBox(), pass = new SfvTextBox();
        readonly SfvCombo group = new SfvCombo();
        readonly CheckBox download = Check("Download or re-share"), measure = Check("Measure"),
                          attach = Check("See attachments"), comment = Check("Comment");
        /// <summary>
        /// Set on the first load, even a failed one, so the group list is fetched at most once per
        /// section.
        /// </summary>
        bool groupsLoaded;
        /// <summary>
        /// The control that Validate last refused, or null when it passed.
        /// </summary>
        Control bad;

        /// <summary>
        /// Raised after the fields are rearranged, so a handler that reads BodyHeight gets the new
        /// height.
        /// </summary>
        public event EventHandler ModeChanged;

        /// <summary>share is the account's share settings from app/me; SendForm reads its
        /// "enabled" before making this section.</summary>
        public ShareSection(string key, Dictionary<string, object> share)
        {
            this.key = key;
            BackColor = Pal.Back;
            // Unlike SfvForm.Put, this Add places controls relative to the panel with no
            // title-band offset.
            Add(new Label { Text = "Share", ForeColor = Pal.Text, Font = Ui.BodyBold }, 0, 0, W, 20);
            Add(mode, 0, 22, 260, 30);
            mode.Items.AddRange(ModeNames);
            // Set before the handler is attached at the end of the constructor, so no ModeChanged
            // fires while the panel is being built.
            mode.SelectedIndex = 0;
            peopleLbl = Add(new Label { Text = "One email a line, like Ann <ann@example.com>", ForeColor = Pal.Muted }, 0, 58, W, 20);
            people.Box.Multiline = true;
            people.Box.ScrollBars = ScrollBars.Vertical;
            Add(people, 0, 80, W, 64);
            // The group fields sit where the people fields do. ShowFieldsForMode shows only one of
            // the two sets at a time.
            groupLbl = Add(new Label { Text = "Group", ForeColor = Pal.Muted }, 0, 58, W, 20);
            Add(group, 0, 80, 300, 30);
            // The check boxes get their size from Check and their place from ShowFieldsForMode.
            Controls.AddRange(new Control[] { download, measure, attach, comment });
            // The y of 0 here is only a start: Place moves these rows under the mode's fields.
            daysLbl = Add(new Label { Text = "Lasts (days; empty = never)", ForeColor = Pal.Muted }, 0, 0, Col - 12, 20);
            passLbl = Add(new Label { Text = "Password (optional)", ForeColor = Pal.Muted }, Col, 0, W - Col, 20);
            Add(days, 0, 0, Col - 12, 32);
            pass.Box.UseSystemPasswordChar = true;
            Add(pass, Col, 0, W - Col, 32);
            mode.SelectedIndexChanged += delegate { ShowFieldsForMode(); if (ModeChanged != null) ModeChanged(this, EventArgs.Empty); };
            // Lays out the starting None mode directly, because setting SelectedIndex above ran
            // before the handler existed.
            ShowFieldsForMode();
        }

        public ShareMode Mode { get { return (ShareMode)mode.SelectedIndex; } }

        /// <summary>Design units: 58 with sharing off, more for each mode's fields.</summary>
        public int BodyHeight { get { return Mode == ShareMode.None ? 58 : OptionsTop() + 116; } }

        /// <summary>
        /// Options start below the people box (80 + 64 + 8), below the group combo (80 + 30 + 8),
        /// or right under the mode combo.
        /// </summary>
        int OptionsTop() { return Mode == ShareMode.People ? 152 : Mode == ShareMode.Group ? 118 : 58; }

        /// <summary>
        /// All permissions start checked.
        /// </summary>
        static CheckBox Check(string text) { return new CheckBox { Text = text, Checked = true, ForeColor = Pal.Text, Size = new System.Drawing.Size(Ui.S(Col - 12), Ui.S(24)) }; }

        T Add<T>(T c, int x, int y, int w, int h) where T : Control
        {
            c.SetBounds(Ui.S(x), Ui.S(y), Ui.S(w), Ui.S(h));
            Controls.Add(c);
            return c;
        }

        void Place(Control c, int x, int y) { c.Location = new System.Drawing.Point(Ui.S(x), Ui.S(y)); }

        void ShowFieldsForMode()
        {
            ShareMode m = Mode;
            peopleLbl.Visible = people.Visible = m == ShareMode.People;
            groupLbl.Visible = group.Visible = m == ShareMode.Group;
            foreach (Control c in new Control[] { download, measure, attach, comment, daysLbl, passLbl, days, pass })
                c.Visible = m != ShareMode.None;
            // Runs on the UI thread at the first switch to Group, so the panel waits for the
            // site's reply.
            if (m == ShareMode.Group && !groupsLoaded) LoadGroups();
            int top = OptionsTop();
            Place(download, 0, top); Place(measure, Col, top);
            Place(attach, 0, top + 26); Place(comment, Col, top + 26);
            Place(daysLbl, 0, top + 56); Place(passLbl, Col, top + 56);
            // Rows: checks at top and top + 26, labels at + 56, boxes at + 78. The boxes end at +
            // 110, inside BodyHeight's + 116.
            Place(days, 0, top + 78); Place(pass, Col, top + 78);
            Height = Ui.S(BodyHeight);
        }

        void LoadGroups()
        {
            groupsLoaded = true;
            group.Items.Clear();
            try
            {
                Dictionary<string, object> r = Http.GetJson(SfvSite.Api("groups"), key);
                // The serializer gives JSON arrays as object arrays. A missing or non-array
                // "groups" leaves the list empty.
                System.Collections.IEnumerable arr = r.ContainsKey("groups") ? r["groups"] as System.Collections.IEnumerable : null;
                if (arr != null)
                    foreach (object o in arr)
                    {
                        Dictionary<string, object> g = o as Dictionary<string, object>;
                        // Entries without a positive id are skipped.
                        if (g != null && Http.Num(g, "id") > 0)
                            group.Items.Add(new GroupItem { Id = Http.Num(g, "id"), Name = Http.Str(g, "name"), Members = Http.Num(g, "members") });
                    }
            }
            catch (Exception ex) { Log.Write("group list failed: " + ex.Message); }
            // A name-only entry says why there is nothing to pick.
            if (group.Items.Count == 0) group.Items.Add(new GroupItem { Id = 0, Name = "No groups yet: make one on ELVEZA.com" });
            // Picks either the first real group or the placeholder with Id 0, which Validate
            // refuses.
            group.SelectedIndex = 0;
        }

        /// <summary>Null when the choice can be sent, else the message to show.</summary>
        public string Validate(out ShareChoice choice)
        {
            // The choice always carries Mode, even when a message is returned.
            choice = new ShareChoice { Mode = Mode };
            bad = null;
            if (Mode == ShareMode.None) return null;
            if (Mode == ShareMode.People)
            {
                // Lines and semicolon lists both split here. Trim removes the \r that a CRLF
                // leaves behind.
                foreach (string raw in people.Text.Split('\n', ';'))
                {
                    string s = raw.Trim();
                    if (s.Length == 0) continue;
                    string name = "", email = s;
                    int lt = s.LastIndexOf('<');
                    if (lt >= 0 && s.EndsWith(">"))
                    {
                        name = s.Substring(0, lt).Trim().Trim('"');
                        email = s.Substring(lt + 1, s.Length - lt - 2).Trim();
                    }
                    // The only check is an '@' somewhere. The first bad entry stops validation.
                    if (email.IndexOf('@') < 0) { bad = people.Box; return "\"" + s + "\" isn't an email address."; }
                    // Key is the email, Value the name, which may be empty.
                    choice.People.Add(new KeyValuePair<string, string>(email, name));
                }
                if (choice.People.Count == 0) { bad = people.Box; return "Add the email address of at least one person."; }
            }
            if (Mode == ShareMode.Group)
            {
                GroupItem g = group.SelectedItem as GroupItem;
                if (g == null || g.Id <= 0) { bad = group; return "Pick a group to share with."; }
                choice.GroupId = g.Id;
                choice.GroupName = g.Name;
            }
            string d = days.Text.Trim();
            // Parsed with the invariant culture, so "1.5" passes and "1,5" or "-1" is refused. An
            // empty field skips parsing.
            if (d.Length > 0 && !(Double.TryParse(d, NumberStyles.Float, CultureInfo.InvariantCulture, out choice.Days) && choice.Days >= 0))
            { bad = days.Box; return "The link's life is a number of days, 0 or more (empty or 0: it never ends)."; }
            choice.Download = download.Checked;
            choice.Measure = measure.Checked;
            choice.Attach = attach.Checked;
            choice.Comment = comment.Checked;
            // The password is taken as typed, without trimming.
            choice.Password = pass.Text;
            return null;
        }

        /// <summary>Puts the cursor on the field Validate refused.</summary>
        public void FocusFirst() { (bad ?? mode).Focus(); }
    }
}
