/*
 * Tests sharing chosen on SendForm. Fill sets the share section's mode and its three text boxes.
 * Send opens a fresh copy of the sample part, fills the form and clicks the given button, then
 * answers the dialogs that follow. One test drives a ShareSection built on its own to check what
 * Validate refuses and what it returns. The others check the share record the local site received
 * and the done text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ElvezaStandIn;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace QualaNo.Desktop.Tests
{
    // Sharing while sending: the section on SendForm and the share upload after the save.
    public class ShareTests
    {
        /// <summary>Picks the mode and fills the section's boxes: recipients, days, password.</summary>
        static ShareSection Fill(Control form, ShareMode mode, string people = "", string days = "", string pass = "")
        {
            // Works on a form that holds a section or on a section passed in directly. The combo
            // index is the enum value, so ShareMode's order must match the combo's items. The
            // boxes are taken in control order as recipients, days and password.
            ShareSection s = Person.All(form).OfType<ShareSection>().FirstOrDefault() ?? (ShareSection)form;
            Person.All(s).OfType<SfvCombo>().First().SelectedIndex = (int)mode;
            SfvTextBox[] boxes = Person.All(s).OfType<SfvTextBox>().ToArray();
            boxes[0].Text = people; boxes[1].Text = days; boxes[2].Text = pass;
            return s;
        }

        static Person Send(Site site, Action<SendForm> fill, string button, params Func<Form, bool>[] then)
        {
            Person p = new Person(new[] { Person.On<SendForm>("", f => { fill(f); Person.Click(f, button); }) }.Concat(then).ToArray());
            using (p) Env.Press(Env.Loaded(Env.Doc("Bracket.SLDPRT")), "Send to ModelDrop.example");
            return p;
        }

        [Fact]
        public void SendsAndSharesWithAnyoneWhoHasTheLink()
        {
            Site site = Env.Fresh();
            Env.Connect();
            Person p = Send(site, f => { Fill(f, ShareMode.Everyone, days: "2"); Person.Find<CheckBox>(f, "Measure").Checked = false; },
                "Send and create link", Person.On<DoneForm>("", f => Person.Click(f, "Done")));

            Dictionary<string, string> share = site.Shares.Single();
            Assert.Equal(site.Models.Single().Id.ToString(), share["project_id"]);
            // Except drops "file" from the expected names, so the share record must hold exactly
            // these four keys, compared in sorted order.
            Assert.Equal(new[] { "file", "p_days", "p_measure", "project_id", "url" }.Except(new[] { "file" }), share.Keys.OrderBy(k => k));
            Assert.Equal("0", share["p_measure"]);
            Assert.Equal("2", share["p_days"]);
            // The done text joins the site's base address with the returned relative url, then
            // states who has access, that the Measure box was unchecked, and the days.
            Assert.Contains(Env.Base + share["url"] + " Anyone with this link can open it. They can't measure. The link lasts 2 days.", p.Seen[1]);
        }

        [Fact]
        public void RefusesWhatItCantShare()
        {
            Site site = Env.Fresh();
            string key = Env.Connect();
            ShareSection s = new ShareSection(key, null);
            int grew = 0;
            // The handler records the height after each mode change; picking People must grow it
            // past the starting 58.
            s.ModeChanged += delegate { grew = s.BodyHeight; };
            ShareChoice c;
            Assert.Equal(58, s.BodyHeight);

            Fill(s, ShareMode.People);
            Assert.True(grew > 58);
            Assert.Equal("Add the email address of at least one person.", s.Validate(out c));
            // Recipients split on \n or \r\n, and each line must be an address, alone or written
            // as Name <address>.
            Fill(s, ShareMode.People, "Ann Lee <ann@example.com>\nbob");
            Assert.Equal("\"bob\" isn't an email address.", s.Validate(out c));
            Fill(s, ShareMode.People, "Ann Lee <ann@example.com>\r\nbob@example.com", "-1");
            Assert.StartsWith("The link's life is a number of days", s.Validate(out c));
            Fill(s, ShareMode.People, "Ann Lee <ann@example.com>\r\nbob@example.com", "x");
            Assert.StartsWith("The link's life is a number of days", s.Validate(out c));
            // Days accept a fraction such as 1.5 but reject a negative number or a non-number; a
            // bare address maps to an empty name in People.
            Fill(s, ShareMode.People, "Ann Lee <ann@example.com>\r\nbob@example.com", "1.5", "pw");
            Assert.Null(s.Validate(out c));
            Assert.Equal(new[] { "ann@example.com:Ann Lee", "bob@example.com:" }, c.People.Select(kv => kv.Key + ":" + kv.Value));
            Assert.Equal(new object[] { 1.5, "pw" }, new object[] { c.Days, c.Password });

            Fill(s, ShareMode.Group);
            Assert.Null(s.Validate(out c));
            // Group mode picks the account's first group without more input and shows it with its
            // member count.
            Assert.Equal(new object[] { 7L, "Workshop" }, new object[] { c.GroupId, c.GroupName });
            Assert.Equal("Workshop (4 members)", Person.All(s).OfType<SfvCombo>().Last().Text);

            // No groups on the account: a name-only entry that can't be picked.
            site.Account["groups"] = new object[0];
            Fill(s = new ShareSection(key, null), ShareMode.Group);
            Assert.Equal("Pick a group to share with.", s.Validate(out c));
        }

        [Fact]
        public void EmailsPeopleAndSaysWhenAGroupShareFails()
        {
            Site site = Env.Fresh();
            Env.Connect();
            Person p = Send(site, f => Fill(f, ShareMode.People, "ann@example.com\nBob <bob@example.com>", pass: "pw"), "Send and email",
                Person.On<DoneForm>("", f => Person.Click(f, "Done")));
            Assert.Contains("Emailed a link to 2 people. They can do everything the site allows. It needs the password you set.", p.Seen[1]);
            Assert.Equal("pw", site.Shares.Single()["p_pass"]);

            // The group is gone from the account by the time the share goes up: the model stays saved.
            site.Account["match_by_file"] = false;
            // The groups are emptied after the section is filled but before the click, so the save
            // succeeds and only the share call fails.
            Send(site, f => { Fill(f, ShareMode.Group); site.Account["groups"] = new object[0]; }, "Send and share",
                Person.Answer("\"Bracket\" is saved, but sharing didn't work: There's no such group.", "OK"),
                Person.On<DoneForm>("is saved to your ELVEZA.com account", f => Person.Click(f, "Done")));
            Assert.Equal(2, site.Models.Count);
            Assert.Single(site.Shares);
        }
    }
}
