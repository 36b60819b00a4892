/*
 * Tests how the add-in registers with SolidWorks, loads into it and enables its buttons. One test
 * registers and unregisters through Regasm and reads the registry keys back. Another loads and
 * unloads through LoadAddins and UnloadAddins; it checks the command group, the tabs, and how
 * saved command ids decide whether a tab is kept. The last connects the add-in directly and checks
 * which buttons are enabled for each document type. Registry keys written by one test stay for the
 * next, so each test that loads sets the keys it relies on first.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace QualaNo.Desktop.Tests
{
    // Register, load and enable, as the SolidWorks stand-in drives the add-in.
    public class AddinTests
    {
        const string Guid = "{6F1E2B7A-3C5D-4E8F-9A21-5B7C0D4E3F16}";
        /// <summary>
        /// The add-in's own key goes under the machine hive and its load-at-start flag under the
        /// user hive; both paths end in the same class id.
        /// </summary>
        const string Addins = @"SOFTWARE\SolidWorks\Addins\" + Guid, Startup = @"Software\SolidWorks\AddInsStartup\" + Guid;
        static readonly string Dll = typeof(Addin).Assembly.Location;

        [Fact]
        public void RegisterWritesTheKeysAndUnregisterRemovesThem()
        {
            // The second argument false registers; the later call with true unregisters.
            SldWorks.Regasm(Dll, false);
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Addins))
            {
                Assert.Equal(1, k.GetValue(null));
                Assert.Equal("ModelDrop.example", k.GetValue("Title"));
                Assert.StartsWith("Send the open model", (string)k.GetValue("Description"));
            }
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Startup)) Assert.Equal(1, k.GetValue(null));

            // One key already gone: unregistering still removes the other.
            Registry.CurrentUser.DeleteSubKeyTree(Startup);
            SldWorks.Regasm(Dll, true);
            Assert.Null(Registry.LocalMachine.OpenSubKey(Addins));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Startup));
        }

        [Fact]
        public void LoadsWithItsGroupAndTabsAndKeepsOrRebuildsTheTab()
        {
            SldWorks.Regasm(Dll, false);
            // Drops any saved ids from earlier runs, so the first load has nothing to compare the
            // group against; false keeps DeleteValue quiet when the value is absent.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\SolidWorks\CommandGroups")) k.DeleteValue("5716", false);
            SldWorks app = Env.App(Env.Doc("Bracket.SLDPRT"));
            // This tab for part documents has a different title, and the load must remove it, as
            // the DoesNotContain check below shows.
            CommandTab old = app.Commands.AddCommandTab(1, "QualaNo");
            app.LoadAddins();

            CommandGroup g = app.Commands.Groups.Single();
            Assert.Equal(5716, g.UserID);
            Assert.Equal(new[] { "OnSend", "OnConnect", "OnDisconnect" }, g.Items.Select(c => c.Callback));
            Assert.Equal(new[] { "EnableModel", "EnableAlways", "EnableAlways" }, g.Items.Select(c => c.EnableMethod));
            Assert.Equal(6, ((string[])g.IconList).Count(File.Exists));
            Assert.DoesNotContain(old, app.Commands.Tabs);
            // There is one tab per document type, 1 then 2, and each holds a single box with every
            // item id in order.
            Assert.Equal(new[] { 1, 2 }, app.Commands.Tabs.Select(t => t.DocType));
            foreach (CommandTab t in app.Commands.Tabs)
                Assert.Equal(g.Items.Select(c => c.Id), t.Boxes.Single().Ids);

            // Closing removes the group; the next start keeps the tab while the saved ids match.
            CommandTab tab = app.Commands.Tabs[0];
            app.UnloadAddins();
            Assert.Empty(app.Commands.Groups);
            app.LoadAddins();
            Assert.Same(tab, app.Commands.Tabs[0]);

            // Saved ids that differ: the tab is rebuilt.
            app.UnloadAddins();
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\SolidWorks\CommandGroups")) k.SetValue("5716", "0,1");
            app.LoadAddins();
            // Doc type 1's tab is a new object while the count stays at two, so the old tab was
            // replaced rather than added to.
            Assert.NotSame(tab, app.Commands.GetCommandTab(1, "ModelDrop.example"));
            Assert.Equal(2, app.Commands.Tabs.Count);
            app.UnloadAddins();

            // Not set to load at start: not loaded.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Startup)) k.SetValue(null, 0, RegistryValueKind.DWord);
            SldWorks off = Env.App(null);
            off.LoadAddins();
            Assert.Empty(off.Addins);
        }

        [Fact]
        public void SendIsEnabledOnlyForPartsAndAssemblies()
        {
            // Fresh clears the stored key, and the Disconnect click below relies on that for its
            // not-connected notice. ConnectToSW is called directly, so whatever startup flag the
            // registry holds doesn't matter here.
            Env.Fresh();
            SldWorks app = Env.App(null);
            new Addin().ConnectToSW(app, 1);
            CommandItem send = app.Commands.Groups[0].Items[0];
            Assert.False(app.Enabled(send));
            app.Open(Env.Doc("Bracket.SLDPRT"), false);
            Assert.True(app.Enabled(send));
            app.Open(Env.Doc("Frame.SLDASM"), false);
            Assert.True(app.Enabled(send));
            app.Open(Env.Doc("Sheet.SLDDRW", "drawing"), false);
            Assert.False(app.Enabled(send));
            // After the Send button, every button uses the always-enabled method, so each one must
            // report enabled even with a drawing open.
            Assert.True(app.Buttons().Skip(1).All(app.Enabled));

            // A click calls the callback the add-in registered.
            using (new Person(Person.Answer("isn't connected", "OK")))
                app.Run(app.Buttons().Single(c => c.Name == "Disconnect"));
        }
    }
}
