/*
 * Tests the Send command end to end. Each Press opens the add-in's send flow with a scripted list
 * of dialog answers. The assertions then read what the local site stored, what the add-in
 * remembers per account and file, and its log. SentOnce sends the sample part once, which makes
 * later presses meet the resend choice. The shared steps at the top answer SendForm and DoneForm
 * without looking at their text. Seen holds each answered dialog's text in order, so Seen[n] is
 * the dialog answered n+1th.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElvezaStandIn;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace QualaNo.Desktop.Tests
{
    // Send, from the add-in's button, through both stand-ins.
    public class SendTests
    {
        const string Send = "Send to ModelDrop.example";
        static readonly Func<Form, bool> SendIt = Person.On<SendForm>("", f => Person.Click(f, "Send"));
        static readonly Func<Form, bool> Close = Person.On<DoneForm>("", f => Person.Click(f, "Done"));
        static readonly Func<Form, bool> Cancel = Person.On<SendForm>("", f => Person.Click(f, "Cancel"));

        static string Log() { return File.ReadAllText(Path.Combine(Paths.Data(), "addin.log")); }

        /// <summary>
        /// The Person is disposed before returning, so any unanswered step or stuck dialog fails
        /// here; the caller gets it back only to read Seen.
        /// </summary>
        static Person Press(SldWorks app, params Func<Form, bool>[] steps)
        {
            Person p = new Person(steps);
            using (p) Env.Press(app, Send);
            return p;
        }

        /// <summary>
        /// Types the label into the first text box of SendForm before clicking, so the add-in
        /// checks that label.
        /// </summary>
        static Func<Form, bool> Version(string label, string button = "Send new version")
        {
            return Person.On<SendForm>("", f => { Person.Find<SfvTextBox>(f).Text = label; Person.Click(f, button); });
        }

        [Fact]
        public void SendsANewModelToANewFolder()
        {
            Site site = Env.Fresh();
            Env.Connect();
            string doc = Env.Doc("Bracket.SLDPRT");
            string folder = null;
            Person p = Press(Env.Loaded(doc),
                Person.On<SendForm>("Bracket", f => Person.Click(f, "New folder...")),
                Person.On<SfvForm>("Folder name", f => { Person.Find<SfvTextBox>(f).Text = "Parts"; Person.Click(f, "Create"); }),
                Person.On<SendForm>("", f => { folder = Person.Find<SfvCombo>(f).Text; Person.Click(f, "Send"); }),
                Close);

            Model m = site.Models.Single();
            Assert.Equal("Parts", folder);
            Assert.Equal(new object[] { "Bracket", "Parts", "Bracket.SLDPRT" }, new object[] { m.Name, site.Folders[m.FolderId], m.SourceFile });
            Assert.Equal(File.ReadAllBytes(doc), m.Files[0]);
            // The send is remembered per account handle and document path, and its folder becomes
            // the default for the next send.
            Assert.Equal(m.Id, SentMap.Get("ada", doc));
            Assert.Equal(m.FolderId, Prefs.LastFolder());
            // Seen[3] is the fourth dialog answered: the part's SendForm, the folder prompt,
            // SendForm again, then DoneForm.
            Assert.Contains("\"Bracket\" is saved to your ELVEZA.com account in the folder \"Parts\".\r\nSent as STEP AP242.", p.Seen[3]);
            Assert.Contains("sent 'Bracket' as model " + m.Id + " to folder " + m.FolderId + " (STEP AP242", Log());

            // An assembly, with AP242 failing: AP214, and the user's STEP setting comes back.
            SldWorks app = Env.Loaded(Env.Doc("Frame.SLDASM"));
            app.NoAp242 = true;
            // SendIt takes the preselected folder, which is why this done text names the same
            // folder as the first send.
            p = Press(app, SendIt, Close);
            Assert.Contains("\"Frame\" is saved to your ELVEZA.com account in the folder \"Parts\".\r\nSent as STEP AP214.", p.Seen[1]);
            Assert.Equal(m.Files[0], site.Models[1].Files[0]);
            // Preference 1 must read 203 after the send, so whatever the export changed has been
            // put back.
            Assert.Equal(203, app.GetUserPreferenceIntegerValue(1));
        }

        /// <summary>The sample part, sent once as a new model from a connected computer.</summary>
        static SldWorks SentOnce(out Site site, out string doc)
        {
            site = Env.Fresh();
            Env.Connect();
            SldWorks app = Env.Loaded(doc = Env.Doc("Bracket.SLDPRT"));
            Press(app, SendIt, Close);
            return app;
        }

        [Fact]
        public void SendsANewVersionOfAModelSentBefore()
        {
            Site site;
            string doc;
            SldWorks app = SentOnce(out site, out doc);
            // The first send was labelled 1, so offering 1 again brings the current-version notice
            // and SendForm returns for another label; Seen[4] is the DoneForm after rev-B.
            Person p = Press(app,
                Person.On<ResendForm>("\"Bracket\" (version 1) in your top-level models", f => Person.Click(f, "Upload as a new version")),
                Version("1"),
                Person.Answer("Version 1 is the current one", "OK"),
                Version("rev-B"),
                Close);
            Model m = site.Models.Single();
            Assert.Equal(new[] { "1", "rev-B" }, m.Labels);
            Assert.Contains("\"Bracket\" in your top-level models is now version rev-B. Version 1 is kept in its history.", p.Seen[4]);
            Assert.Contains("sent 'Bracket' as version rev-B of model " + m.Id, Log());
        }

        [Fact]
        public void ResendChoices()
        {
            Site site;
            string doc;
            SldWorks app = SentOnce(out site, out doc);

            // A label the model already has: the site's 409.
            Press(app, Person.On<ResendForm>("", f => Person.Click(f, "Upload as a new version")), Version("2"), Close);
            // Version 2 was added just before, so 1 and 2 both exist; a repeated 1 is refused by
            // the site and leaves the labels unchanged.
            Press(app, Person.On<ResendForm>("", f => Person.Click(f, "Upload as a new version")), Version("1"),
                Person.Answer("already has a version 1.\r\n\r\nSend again and pick a different label.", "OK"));
            Assert.Equal(new[] { "1", "2" }, site.Models[0].Labels);

            // A separate new model; the file now remembers that one.
            Press(app, Person.On<ResendForm>("", f => Person.Click(f, "Save as a separate new model")), SendIt, Close);
            Assert.Equal(2, site.Models.Count);
            Assert.Equal(site.Models[1].Id, SentMap.Get("ada", doc));

            // Both match: the picker lists the remembered one first; Cancel stops.
            long first = 0;
            // The resend text counts the 2 matching models, and item 0 of its combo must be the
            // remembered one.
            Press(app, Person.On<ResendForm>("2 times", f => { first = ((ExistingModel)Person.Find<SfvCombo>(f).Items[0]).Id; Person.Click(f, "Cancel"); }));
            Assert.Equal(site.Models[1].Id, first);
            Assert.Equal(2, site.Models.Count);

            // Without file matching, the remembered model is looked up; gone from the site, it is forgotten.
            site.Account["match_by_file"] = false;
            // With file matching off and the remembered model removed, the press goes straight to
            // SendForm, where Cancel ends it; by then the add-in has dropped the remembered id to
            // 0.
            site.Models.RemoveAt(1);
            Press(app, Cancel);
            Assert.Equal(0, SentMap.Get("ada", doc));
            Assert.Contains("is gone; this send makes a new one", Log());
        }

        [Fact]
        public void RefusesWhatItCantSend()
        {
            Env.Fresh();
            Env.Connect();
            const string noBody = "There's no 3D body in this model yet.";
            Press(Env.Loaded(null), Person.Answer("Open a part or assembly first.", "OK"));
            Press(Env.Loaded(Env.Doc("Sheet.SLDDRW", "drawing")), Person.Answer("Only parts and assemblies can be sent.", "OK"));
            // A part whose text holds only a point counts as having no body; so does an assembly
            // whose only component is suppressed and hidden.
            Press(Env.Loaded(Env.Doc("Plate.SLDPRT", "ISO-10303-21;\nDATA;\n#1=CARTESIAN_POINT('',(0.,0.,0.));\nENDSEC;\n")), Person.Answer(noBody, "OK"));
            Press(Env.Loaded(Env.Doc("Hidden.SLDASM", "Bracket.SLDPRT suppressed\nBracket.SLDPRT hidden\n")), Person.Answer(noBody, "OK"));

            // A lightweight component counts, but the export holds no geometry.
            string asm = Env.Doc("Light.SLDASM", "Plate.SLDPRT lightweight\n");
            // The referenced part holds no geometry. The body check passes on the lightweight
            // component, but the export made after Send is empty.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(asm), "Plate.SLDPRT"), "ISO-10303-21;\nENDSEC;\n");
            Press(Env.Loaded(asm), SendIt, Person.Answer(noBody, "OK"));
            Assert.Contains("export has no 3D geometry, refused (STEP AP242)", Log());
            Assert.Empty(Env.Site.Models);
        }

        [Fact]
        public void SavesFirst()
        {
            Site site = Env.Fresh();
            Env.Connect();
            SldWorks app = Env.Loaded(null);
            // A document built from text has no file path, so the add-in asks for a save first.
            app.Doc = new ModelDoc(app, 1, File.ReadAllText(Env.Doc("Bracket.SLDPRT")));
            Press(app, Person.Answer("Save this model first (File, Save)", "OK"));

            const string unsaved = "This model has unsaved changes. Save them and send?";
            string doc = Env.Doc("Bracket.SLDPRT");
            app = Env.Loaded(doc, true);
            // Cancel leaves the document modified; Save and send clears the flag before SendForm,
            // where Cancel stops the send.
            Press(app, Person.Answer(unsaved, "Cancel"));
            Assert.True(app.Doc.Changed);
            Press(app, Person.Answer(unsaved, "Save and send"), Cancel);
            Assert.False(app.Doc.Changed);

            app = Env.Loaded(doc, true);
            // Deleting the document's folder after opening it makes the save fail, and the
            // reported error code is 1.
            Directory.Delete(Path.GetDirectoryName(doc), true);
            Press(app, Person.Answer(unsaved, "Save and send"), Person.Answer("The model couldn't be saved (error code 1).", "OK"));
            Assert.Empty(site.Models);
        }

        [Fact]
        public void ChecksTheAccount()
        {
            Site site = Env.Fresh();
            SldWorks app = Env.Loaded(Env.Doc("Bracket.SLDPRT"));
            string who;

            // A key the site no longer takes is cleared; Connect is offered.
            KeyStore.Save("ended", "Ada Lovelace (ada)");
            Press(app, Person.Answer("connection to ELVEZA.com has ended.\r\n\r\nConnect now?", "Not now"));
            Assert.Null(KeyStore.Load(out who));
            KeyStore.Save("ended", "Ada Lovelace (ada)");
            Press(app, Person.Answer("Connect now?", "Connect"),
                Person.On<SfvForm>("clipboard", f => { Env.Browse(u => Env.Fetch(Env.SignIn(u, "allow"))); Person.Click(f, "OK"); }),
                Person.Answer("Connected to ELVEZA.com as Ada Lovelace (ada).", "OK"), Cancel);
            Assert.NotEqual("ended", KeyStore.Load(out who));

            site.Account["confirmed"] = false;
            Press(app, Person.Answer("email address isn't confirmed yet", "OK"));
            site.Account["confirmed"] = true;

            site.Account["max_upload_bytes"] = 100;
            // Sizes show in MB with one decimal, so a 100-byte limit, about 0.0001 MB, reads 0.0;
            // once the plan is pro the message says no larger upload exists.
            Press(app, SendIt, Person.Answer("Your plan accepts files up to 0.0 MB, so it was not sent. A Pro plan accepts larger files", "OK"));
            site.Account["plan"] = "pro";
            Press(app, SendIt, Person.Answer("That is the largest upload ELVEZA.com takes.", "OK"));

            // With max_upload_bytes at 0 the check reached is the storage one: a 10 MiB quota with
            // 100 bytes free.
            site.Account["max_upload_bytes"] = 0;
            site.Account["quota_bytes"] = 1048576 * 10;
            site.Account["used_bytes"] = 1048576 * 10 - 100;
            Press(app, SendIt, Person.Answer("Not enough storage left: this model is 0.0 MB and you have 0.0 MB free.", "OK"));
            Assert.Empty(site.Models);
        }
    }
}
