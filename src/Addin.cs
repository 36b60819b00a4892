/*
 * Registers a SolidWorks add-in under machine and user registry keys. When SolidWorks calls
 * ConnectToSW, it keeps the application and command manager, builds a command group of three
 * buttons and places them on a tab for parts and for assemblies. SolidWorks then calls the public
 * Enable and On methods by the names passed to AddCommandItem2. Each On method runs a Flow call
 * inside Guard, which logs and shows any exception instead of letting it reach SolidWorks.
 * DisconnectFromSW removes the group and releases the COM references taken in ConnectToSW, so the
 * commands only work between those two calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace QualaNo.Desktop
{
    /// <summary>
    /// SolidWorks add-in. Loads once with SolidWorks; draws the "ModelDrop.example"
    /// command tab and runs the Send/Connect/Disconnect flow.
    /// </summary>
    [ComVisible(true)]
    [ProgId("QualaNo.DesktopAddin")]
    [Guid("6F1E2B7A-3C5D-4E8F-9A21-5B7C0D4E3F16")]
    public class Addin : ISwAddin
    {
        /// <summary>
        /// Same value as the class Guid attribute, written in braces, because the registry keys
        /// below are named by it.
        /// </summary>
        private const string AddinGuid = "{6F1E2B7A-3C5D-4E8F-9A21-5B7C0D4E3F16}";

        private const string Title = "ModelDrop.example";
        /// <summary>
        /// Only used to find and remove a tab with this name from part and assembly documents in
        /// AddCommands.
        /// </summary>
        private const string OldTitle = "QualaNo";
        private const string Description = "Send the open model to your ModelDrop.example account in one click.";
        /// <summary>
        /// One id is used to create the group, to read its saved command ids back from the
        /// registry, and to remove it in DisconnectFromSW.
        /// </summary>
        private const int GroupId = 5716;

        /// <summary>
        /// These user ids also index cmdIds, so they must stay 0, 1 and 2 in that order.
        /// </summary>
        private const int CmdSend = 0;
        private const int CmdConnect = 1;
        private const int CmdDisconnect = 2;

        /// <summary>Add-in version.</summary>
        public const string Version = "0.7.3";

        /// <summary>
        /// Set in ConnectToSW and cleared in DisconnectFromSW, so EnableModel and Owner can find it
        /// null.
        /// </summary>
        private ISldWorks sw;
        private ICommandManager cmdMgr;
        private int cookie;

        /// <summary>Command IDs for each button, as assigned by SolidWorks.</summary>
        private readonly int[] cmdIds = new int[3];

        public Addin()
        {
            Log.Write($"Addin {Version} constructed");
        }

        // ---- registration ----

        /// <summary>
        /// Registers the add-in under HKLM and marks it to load at startup
        /// for the current user.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            using (var hklm = Registry.LocalMachine.CreateSubKey(
                @"SOFTWARE\SolidWorks\Addins\" + AddinGuid))
            {
                hklm.SetValue(null, 1, RegistryValueKind.DWord);
                hklm.SetValue("Description", Description);
                hklm.SetValue("Title", Title);
            }
            using (var cu = Registry.CurrentUser.CreateSubKey(
                @"Software\SolidWorks\AddInsStartup\" + AddinGuid))
            {
                cu.SetValue(null, 1, RegistryValueKind.DWord);
            }
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            // With false, DeleteSubKeyTree does not throw for a missing key; the catch also
            // swallows other failures such as missing rights, so the second key is still tried.
            try { Registry.LocalMachine.DeleteSubKeyTree(
                @"SOFTWARE\SolidWorks\Addins\" + AddinGuid, false); }
            catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(
                @"Software\SolidWorks\AddInsStartup\" + AddinGuid, false); }
            catch { }
        }

        // ---- SolidWorks lifecycle ----

        /// <summary>Called by SolidWorks. Returning true keeps the add-in loaded.</summary>
        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            Log.Write($"ConnectToSW called, cookie {Cookie}");
            sw = (ISldWorks)ThisSW;
            cookie = Cookie;
            // Callbacks named as strings in AddCommandItem2 are resolved on the object registered
            // here.
            sw.SetAddinCallbackInfo2(0, this, cookie);

            cmdMgr = sw.GetCommandManager(cookie);
            try
            {
                AddCommands();
            }
            catch (Exception ex)
            {
                // Keep the add-in loaded even if the commands could not be added.
                Log.Write($"AddCommands failed: {ex}");
            }
            return true;
        }

        public bool DisconnectFromSW()
        {
            // Each step has its own try, so a null cmdMgr or a failed removal still lets the later
            // releases run.
            try { cmdMgr.RemoveCommandGroup2(GroupId, true); } catch { }
            try { Marshal.ReleaseComObject(cmdMgr); } catch { }
            cmdMgr = null;
            try { Marshal.ReleaseComObject(sw); } catch { }
            sw = null;
            // Forces collection and finalization so the released COM wrappers are freed while
            // SolidWorks unloads the add-in.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return true;
        }

        // ---- commands ----

        private void AddCommands()
        {
            var icons = Icons.Build(3);
            var mainIcons = Icons.Build(1);

            int errors = 0;
            bool idsChanged = false;

            // idsChanged becomes true when saved ids exist but differ. For example, saved {0,1}
            // against {0,1,2} fails on length. CreateCommandGroup2 is then told to ignore saved
            // data, and the existing tabs are rebuilt.
            if (cmdMgr.GetGroupDataFromRegistry(GroupId, out object data))
            {
                int[] saved = (int[])data;
                idsChanged = !CompareIds(saved, new[] { CmdSend, CmdConnect, CmdDisconnect });
            }

            ICommandGroup g = cmdMgr.CreateCommandGroup2(
                GroupId, Title, Description, "", -1, idsChanged, ref errors);
            g.IconList = icons;
            g.MainIconList = mainIcons;

            int flags = (int)(
                swCommandItemType_e.swMenuItem |
                swCommandItemType_e.swToolbarItem);

            // Callback names come from nameof, so renaming OnSend or EnableModel keeps the string
            // in step.
            int send = g.AddCommandItem2("Send to ModelDrop.example", -1,
                "Save the open model as STEP and upload it to your ModelDrop.example account",
                "Send to ModelDrop.example", CmdSend, nameof(OnSend), nameof(EnableModel), CmdSend, flags);
            int connect = g.AddCommandItem2("Connect account", -1,
                "Connect this computer to your ModelDrop.example account",
                "Connect account", CmdConnect, nameof(OnConnect), nameof(EnableAlways), CmdConnect, flags);
            int disconnect = g.AddCommandItem2("Disconnect", -1,
                "Forget the ModelDrop.example account on this computer",
                "Disconnect", CmdDisconnect, nameof(OnDisconnect), nameof(EnableAlways), CmdDisconnect, flags);

            g.HasToolbar = true;
            g.HasMenu = true;
            g.Activate();

            // get_CommandID turns each item index into the command id SolidWorks assigned. The tab
            // boxes below need these ids, not CmdSend and the other user ids.
            cmdIds[CmdSend] = g.get_CommandID(send);
            cmdIds[CmdConnect] = g.get_CommandID(connect);
            cmdIds[CmdDisconnect] = g.get_CommandID(disconnect);

            // One tab per document type. Replace any tab left by an older
            // install rather than adding a second one under the same name.
            int[] docTypes = {
                (int)swDocumentTypes_e.swDocPART,
                (int)swDocumentTypes_e.swDocASSEMBLY
            };

            foreach (int doc in docTypes)
            {
                try
                {
                    // A failed lookup or removal of the old tab is ignored so the current tab is
                    // still built.
                    var oldTab = cmdMgr.GetCommandTab(doc, OldTitle);
                    if (oldTab != null) cmdMgr.RemoveCommandTab(oldTab);
                }
                catch { }

                CommandTab tab = cmdMgr.GetCommandTab(doc, Title);
                // An existing tab is kept unless the ids changed. In that case it is rebuilt so
                // its buttons come from the current cmdIds.
                if (tab != null && idsChanged)
                {
                    cmdMgr.RemoveCommandTab(tab);
                    tab = null;
                }
                if (tab == null)
                {
                    tab = cmdMgr.AddCommandTab(doc, Title);
                    CommandTabBox box = tab.AddCommandTabBox();
                    // There is one style per entry of cmdIds, so both arrays must stay the same
                    // length.
                    int[] textStyles = {
                        (int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextHorizontal,
                        (int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextHorizontal,
                        (int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextHorizontal,
                    };
                    box.AddCommands(cmdIds, textStyles);
                }
            }
        }

        /// <summary>Compares two id lists element by element.</summary>
        private static bool CompareIds(int[] a, int[] b)
        {
            // A null saved list or a different length counts as a mismatch; b is always a
            // three-element literal here.
            if (a == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        // ---- callbacks ----

        /// <summary>Always enabled.</summary>
        public int EnableAlways()
        {
            // 1 = enabled
            return 1;
        }

        /// <summary>Send needs an open part or assembly.</summary>
        public int EnableModel()
        {
            // There is no document when sw is not connected or ActiveDoc is null, and then Send is
            // disabled.
            IModelDoc2 doc = sw != null ? (IModelDoc2)sw.ActiveDoc : null;
            // 0 = disabled, 1 = enabled
            if (doc is null) return 0;
            // Only parts and assemblies enable Send; drawings and any other type return 0.
            switch ((swDocumentTypes_e)doc.GetType())
            {
                case swDocumentTypes_e.swDocPART:
                case swDocumentTypes_e.swDocASSEMBLY:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>Connect account.</summary>
        public void OnConnect()
        {
            // Owner() runs inside the lambda, so a failure while resolving it is also caught by
            // Guard.
            Guard(() => Flow.Connect(Owner()));
        }

        /// <summary>Disconnect — forget the account on this machine.</summary>
        public void OnDisconnect()
        {
            Guard(() => Flow.Disconnect(Owner()));
        }

        /// <summary>Send to ModelDrop.example.</summary>
        public void OnSend()
        {
            Guard(() => Flow.Send(sw, Owner()));
        }

        /// <summary>SolidWorks's own window, used as the owner of dialogs.</summary>
        private IWin32Window Owner()
        {
            try
            {
                // The 64-bit handle comes back as a long and is wrapped in an IntPtr. Any failure,
                // including a null sw, falls through to the null owner.
                IntPtr h = new IntPtr(((IFrame)sw.Frame()).GetHWndx64());
                return new WindowWrapper(h);
            }
            catch
            {
                // A null owner still works (dialogs centre on the screen).
                return null;
            }
        }

        /// <summary>
        /// Callbacks are entered from SolidWorks, so every exception stops here: the full text goes
        /// to the log, and only the message is shown, with no owner window.
        /// </summary>
        private static void Guard(Action a)
        {
            try { a(); }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                SfvMessage.Show(null, ex.Message, MsgKind.Error);
            }
        }
    }

    /// <summary>
    /// Adapts a raw window handle to IWin32Window so it can be the owner of WinForms dialogs.
    /// </summary>
    internal sealed class WindowWrapper : IWin32Window
    {
        private readonly IntPtr h;
        public WindowWrapper(IntPtr handle) { h = handle; }
        public IntPtr Handle => h;
    }
}
