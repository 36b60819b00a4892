// Stand-in for the SolidWorks program: SldWorks.exe [--modified] [--no-ap242] [document],
// or SldWorks.exe /regasm|/unregasm <dll> in place of "regasm /codebase".
using System;
using System.Drawing;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace SolidWorksStandIn
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 2 && (args[0] == "/regasm" || args[0] == "/unregasm"))
            {
                SldWorks.Regasm(args[1], args[0] == "/unregasm");
                return 0;
            }
            SldWorks app = new SldWorks();
            bool modified = false;
            string doc = null;
            foreach (string a in args)
                if (a == "--modified") modified = true;
                else if (a == "--no-ap242") app.NoAp242 = true;
                else doc = a;
            if (doc != null) app.Open(doc, modified);
            MainWindow w = new MainWindow(app);
            app.Window = w;
            app.LoadAddins();
            w.ShowButtons();
            Application.Run(w);
            return 0;
        }
    }

    /// <summary>The host window: the command tab for the open document's type.</summary>
    class MainWindow : Form
    {
        readonly SldWorks app;
        readonly FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(6) };
        readonly Timer refresh = new Timer { Interval = 500 };

        public MainWindow(SldWorks app)
        {
            this.app = app;
            Text = "SolidWorks (stand-in)" + (app.Doc == null ? "" : " - " + app.Doc.GetTitle());
            ClientSize = new Size(720, 240);
            Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = app.Doc == null ? "No document open" : app.Doc.GetPathName() });
            Controls.Add(bar);
            refresh.Tick += delegate { foreach (Button b in bar.Controls) b.Enabled = app.Enabled((CommandItem)b.Tag); };
            FormClosed += delegate { refresh.Stop(); app.UnloadAddins(); };
        }

        public void ShowButtons()
        {
            foreach (CommandItem c in app.Buttons())
            {
                Button b = new Button { Text = c.Name, Tag = c, AutoSize = true, Height = 32 };
                new ToolTip().SetToolTip(b, c.Hint);
                b.Click += delegate { app.Run(c); };
                b.Enabled = app.Enabled(c);
                bar.Controls.Add(b);
            }
            refresh.Start();
        }
    }
}
