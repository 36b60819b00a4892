/*
 * Three dialogs built on SfvForm show the browser sign-in wait, the upload progress and the result
 * of a send. WaitForm and ProgressForm both use the inherited Done flag to tell a close caused by
 * CloseSafe (the work ended) from a close by the user. WaitForm turns a user close into Canceled.
 * ProgressForm refuses a user close. ProgressForm takes progress from another thread and posts
 * each update to the UI thread.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace QualaNo.Desktop
{
    // -- the dialogs of the sign-in and the send --

    // What the "Sent before" dialog leaves; Cancel first, as a closed dialog leaves it.
    internal enum ResendChoice { Cancel, NewVersion, NewModel }

    // Waits for the browser sign-in; Cancel (or closing the window) sets Canceled.
    internal class WaitForm : SfvForm
    {
        const int W = 440;
        /// <summary>
        /// Volatile so that a reader on another thread sees the UI thread's write without a lock.
        /// </summary>
        public volatile bool Canceled;

        public WaitForm(string title, string text) : base(title, W, 160, true)
        {
            Put(Lbl(text, false), 18, 12, W - 36, 90);
            SfvButton cancel = Put(new SfvButton("Cancel", false), W - 118, 110, 100, 32);
            cancel.DialogResult = DialogResult.Cancel;
            CancelButton = cancel;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close by the Cancel button, Escape or the window's close box counts as a cancel.
            if (!Done) Canceled = true;
            base.OnFormClosing(e);
        }
    }

    // Upload progress, fed from the upload thread; it closes only through CloseSafe.
    internal class ProgressForm : SfvForm
    {
        const int W = 440;
        /// <summary>
        /// SetProgress scales sent/total onto 0..1000, giving steps of a tenth of a percent.
        /// </summary>
        readonly ProgressBar bar = new ProgressBar { Maximum = 1000 };
        readonly Label line;

        public ProgressForm(string title, long totalBytes) : base(title, W, 96, true)
        {
            // With no close box, and OnFormClosing refusing every other close, only CloseSafe ends
            // this dialog.
            ControlBox = false;
            Put(bar, 18, 12, W - 36, 22);
            line = Put(Lbl("0.0 of " + Mb(totalBytes), true), 18, 44, W - 36, 20);
        }

        public void SetProgress(long sent, long total)
        {
            // Updates that arrive before the window exists are dropped, and a zero total would
            // divide by zero.
            if (!IsHandleCreated || total <= 0) return;
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    // For example, 5242880 of 20971520 bytes gives 250. Min clamps the value if
                    // sent ever passes total.
                    bar.Value = (int)Math.Min(1000, sent * 1000 / total);
                    line.Text = Mb(sent).Replace(" MB", "") + " of " + Mb(total);
                });
            }
            catch (InvalidOperationException) { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!Done) e.Cancel = true;
            base.OnFormClosing(e);
        }

        static string Mb(long b) { return (b / 1048576.0).ToString("0.0") + " MB"; }
    }

    // The result of a send: what was saved, a button to open it and, when shared, the link.
    internal class DoneForm : SfvForm
    {
        const int W = 480;

        public DoneForm(string savedLine, string flavor, string openUrl, string shareUrl, string shareLine)
            : base("Sent", W, shareUrl == null ? 144 : 254, true)
        {
            Put(Lbl(savedLine + "\r\nSent as " + flavor + ".", false), 18, 12, W - 36, 70);
            int y = 90;
            if (shareUrl != null)
            {
                SfvTextBox link = Put(new SfvTextBox(), 18, y, W - 146, 32);
                link.Text = shareUrl;
                link.Box.ReadOnly = true;
                SfvButton copy = Put(new SfvButton("Copy link", false), W - 118, y, 100, 32);
                copy.Click += delegate { Clipboard.SetText(shareUrl); copy.Text = "Copied"; };
                Put(Lbl(shareLine ?? "", true), 18, y + 40, W - 36, 62);
                y += 110;
            }
            SfvButton open = Put(new SfvButton("Open on ELVEZA.com", false), 18, y, 180, 32);
            open.Click += delegate
            {
                // If the browser can't be started, the address goes to the clipboard instead.
                try { Process.Start(openUrl); }
                catch (Exception) { Clipboard.SetText(openUrl); SfvMessage.Show(this, "Couldn't open the browser. The address is on the clipboard: paste it into your browser."); }
            };
            SfvButton done = Put(new SfvButton("Done", true), W - 118, y, 100, 32);
            done.DialogResult = DialogResult.OK;
            AcceptButton = done;
            // Done is both accept and cancel, so Enter and Escape both close with OK.
            CancelButton = done;
        }
    }
}
