/*
 * Gives the dialogs a small shared kit of DPI scale, fonts, colours, a base form, styled controls,
 * a message box and placeholder icons. Callers lay out controls in design units at 96 DPI.
 * SfvForm.Put adds the 46-unit title band and multiplies by Ui.Scale, so every control lands below
 * the painted title. SfvForm also lets a worker thread close a dialog through CloseSafe, even
 * before the dialog is shown, and reports that close to subclasses through Done. SfvMessage builds
 * its modal box from the same form and button classes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace QualaNo.Desktop
{
    // -- the kit: sizes, fonts, colours and the few controls the dialogs use --

    internal static class Ui
    {
        /// <summary>Screen DPI over 96; design units are multiplied by it.</summary>
        public static readonly float Scale = ReadScale();
        public static readonly Font Body = new Font("Segoe UI", 9.5f);
        public static readonly Font BodyBold = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        public static readonly Font Title = new Font("Segoe UI", 12f, FontStyle.Bold);

        /// <summary>
        /// For example, at 144 DPI Scale is 1.5, so S(46) = 69 and S(18) = 27.
        /// </summary>
        public static int S(int v) { return (int)Math.Round(v * Scale); }

        static float ReadScale()
        {
            // A Graphics for the null window handle measures the screen. The scale is read once,
            // when the class is first used, and falls back to 1 when reading fails or gives 0.
            try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX > 0 ? g.DpiX / 96f : 1f; }
            catch { return 1f; }
        }
    }

    // The site's colours (see Flow.Page).
    internal static class Pal
    {
        public static readonly Color Back = ColorTranslator.FromHtml("#0f1115");
        public static readonly Color Card = ColorTranslator.FromHtml("#161a20");
        public static readonly Color Border = ColorTranslator.FromHtml("#2a3440");
        public static readonly Color Text = ColorTranslator.FromHtml("#e8edf2");
        public static readonly Color Muted = ColorTranslator.FromHtml("#aab3bf");
        public static readonly Color Accent = ColorTranslator.FromHtml("#3b82f6");
    }

    // A dialog with its title drawn in a 46-unit band above the body.
    internal class SfvForm : Form
    {
        /// <summary>
        /// Kept so SetBodyHeight can set the client width again.
        /// </summary>
        readonly int w;
        /// <summary>
        /// Volatile because CloseSafe may run on a worker thread while OnShown reads the flag on
        /// the UI thread.
        /// </summary>
        volatile bool closing;

        public SfvForm(string title, int w, int h, bool dialog)
        {
            this.w = w;
            Text = title;
            Font = Ui.Body;
            BackColor = Pal.Back;
            ForeColor = Pal.Text;
            FormBorderStyle = dialog ? FormBorderStyle.FixedDialog : FormBorderStyle.Sizable;
            MaximizeBox = MinimizeBox = false;
            // A dialog gets a fixed border and no taskbar button, while other windows can be
            // resized and show in the taskbar.
            ShowInTaskbar = !dialog;
            StartPosition = FormStartPosition.CenterParent;
            SetBodyHeight(h);
        }

        /// <summary>Scales and places a control at body coordinates.</summary>
        public T Put<T>(T c, int x, int y, int w, int h) where T : Control
        {
            // The y offset moves the body's origin below the title band. For example, Put(c, 18,
            // 12, ...) at Scale 1 lands at (18, 58).
            c.SetBounds(Ui.S(x), Ui.S(46 + y), Ui.S(w), Ui.S(h));
            Controls.Add(c);
            return c;
        }

        protected Label Lbl(string text, bool muted)
        {
            return new Label { Text = text, ForeColor = muted ? Pal.Muted : Pal.Text, BackColor = Color.Transparent };
        }

        /// <summary>
        /// For example, a 440 by 160 body gives a 440 by 206 client area at 96 DPI.
        /// </summary>
        public void SetBodyHeight(int h) { ClientSize = new Size(Ui.S(w), Ui.S(46 + h)); }

        /// <summary>Closes from any thread, also when called before the dialog is shown.</summary>
        public void CloseSafe()
        {
            // The flag is set first. If the handle doesn't exist yet, OnShown sees it and closes
            // the form as soon as it appears.
            closing = true;
            // BeginInvoke runs Close on the UI thread. The exception is swallowed when the handle
            // goes away between the check and the call.
            try { if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate { Close(); }); }
            catch (InvalidOperationException) { }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Covers work that finished before ShowDialog put the window up, when BeginInvoke
            // could not be used yet.
            if (closing) Close();
        }

        /// <summary>True once CloseSafe ran: the form closes because the work is done.</summary>
        protected bool Done { get { return closing; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The window caption is painted again inside the band. EndEllipsis cuts a title too
            // long for the width.
            TextRenderer.DrawText(e.Graphics, Text, Ui.Title, new Rectangle(Ui.S(18), 0, ClientSize.Width - Ui.S(36), Ui.S(46)),
                Pal.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    internal class SfvButton : Button
    {
        public SfvButton(string text, bool primary)
        {
            Text = text;
            FlatStyle = FlatStyle.Flat;
            Font = primary ? Ui.BodyBold : Ui.Body;
            BackColor = primary ? Pal.Accent : Pal.Card;
            ForeColor = Pal.Text;
            FlatAppearance.BorderColor = primary ? Pal.Accent : Pal.Border;
        }
    }

    // A text box with the kit's border; Box is the TextBox inside.
    internal class SfvTextBox : Panel
    {
        /// <summary>
        /// The inner box has no border of its own. The panel's padding and OnPaint draw the kit's
        /// border around it.
        /// </summary>
        public readonly TextBox Box = new TextBox { BorderStyle = BorderStyle.None, Dock = DockStyle.Fill };

        public SfvTextBox()
        {
            BackColor = Pal.Card;
            Box.BackColor = Pal.Card;
            Box.ForeColor = Pal.Text;
            Padding = new Padding(Ui.S(8), Ui.S(7), Ui.S(8), Ui.S(4));
            Controls.Add(Box);
        }

        /// <summary>
        /// Reading or setting Text on the panel goes to the inner box, so callers treat it like a
        /// text box.
        /// </summary>
        public override string Text { get { return Box.Text; } set { Box.Text = value; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Width - 1 and Height - 1 because DrawRectangle also covers the right and bottom edge
            // pixels.
            using (Pen p = new Pen(Pal.Border)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    internal class SfvCombo : ComboBox
    {
        public SfvCombo()
        {
            // DropDownList lets the user pick only from the listed items, with no typing.
            DropDownStyle = ComboBoxStyle.DropDownList;
            FlatStyle = FlatStyle.Flat;
            BackColor = Pal.Card;
            ForeColor = Pal.Text;
        }
    }

    internal enum MsgKind { Info, Warning, Error, Question }
    internal enum MsgButtons { OK, OKCancel, YesNo }

    internal static class SfvMessage
    {
        public static DialogResult Show(IWin32Window owner, string text) { return Show(owner, text, MsgKind.Info); }

        public static DialogResult Show(IWin32Window owner, string text, MsgKind kind)
        {
            return Show(owner, text, kind, MsgButtons.OK, null, null);
        }

        /// <summary>A modal message; returns OK/Cancel (or Yes/No). okText and cancelText label the
        /// buttons when given.</summary>
        public static DialogResult Show(IWin32Window owner, string text, MsgKind kind, MsgButtons buttons, string okText, string cancelText)
        {
            const int W = 440;
            string title = kind == MsgKind.Error ? "Something went wrong" : kind == MsgKind.Warning ? "Please check"
                         : kind == MsgKind.Question ? "Please confirm" : "ELVEZA.com";
            // Measures the wrapped text in pixels at the scaled width, divides by Scale to get
            // design units and adds an 8-unit margin. For example, 57 px at Scale 1.5 gives 38 + 8
            // = 46, and a body of 126.
            int textH = (int)(TextRenderer.MeasureText(text, Ui.Body, new Size(Ui.S(W - 36), 0), TextFormatFlags.WordBreak).Height / Ui.Scale) + 8;
            using (SfvForm f = new SfvForm(title, W, textH + 80, true))
            {
                f.Put(new Label { Text = text, ForeColor = Pal.Text }, 18, 12, W - 36, textH);
                bool two = buttons != MsgButtons.OK;
                // With two buttons the first is 118 wide at W - 246, so it ends at 312, ten units
                // before the second at 322.
                SfvButton ok = f.Put(new SfvButton(okText ?? (buttons == MsgButtons.YesNo ? "Yes" : "OK"), true), two ? W - 246 : W - 118, textH + 30, two ? 118 : 100, 32);
                ok.DialogResult = buttons == MsgButtons.YesNo ? DialogResult.Yes : DialogResult.OK;
                f.AcceptButton = ok;
                if (two)
                {
                    SfvButton no = f.Put(new SfvButton(cancelText ?? (buttons == MsgButtons.YesNo ? "No" : "Cancel"), false), W - 118, textH + 30, 100, 32);
                    no.DialogResult = buttons == MsgButtons.YesNo ? DialogResult.No : DialogResult.Cancel;
                    f.CancelButton = no;
                }
                else f.CancelButton = ok;
                DialogResult r = f.ShowDialog(owner);
                // A window closed without a button counts as the negative answer.
                if (two && r != ok.DialogResult) return buttons == MsgButtons.YesNo ? DialogResult.No : DialogResult.Cancel;
                // With one button, any way of closing, including the close box, reports OK.
                return two ? r : ok.DialogResult;
            }
        }
    }

    // Blank placeholder button art: one strip per size SolidWorks asks for.
    internal static class Icons
    {
        static readonly int[] Sizes = { 20, 32, 40, 64, 96, 128 };

        /// <summary>
        /// count is the number of images in the strip. Each strip is size × count pixels wide and
        /// size pixels high, so count 3 at size 20 writes icons3_20.png at 60 by 20.
        /// </summary>
        public static string[] Build(int count)
        {
            string[] paths = new string[Sizes.Length];
            for (int i = 0; i < Sizes.Length; i++)
            {
                paths[i] = Path.Combine(Paths.Data(), "icons" + count + "_" + Sizes[i] + ".png");
                // A file that already exists is reused as it is. Only missing sizes are drawn.
                if (File.Exists(paths[i])) continue;
                using (Bitmap b = new Bitmap(Sizes[i] * count, Sizes[i])) b.Save(paths[i], ImageFormat.Png);
            }
            return paths;
        }
    }
}
