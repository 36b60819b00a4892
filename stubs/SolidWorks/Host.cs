// Stand-in for the SolidWorks application (a CAD system is not rebuilt here): it opens
// documents from plain files, keeps the add-ins' command groups and tabs, registers add-ins
// as "regasm /codebase" would, loads them as SolidWorks does at start and shows their tab.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace SolidWorks.Interop.sldworks
{
    public class SldWorks : ISldWorks
    {
        public readonly CommandManager Commands = new CommandManager();
        public readonly List<ISwAddin> Addins = new List<ISwAddin>();
        public object Callbacks;
        public ModelDoc Doc;
        public Form Window;
        public bool NoAp242;
        readonly Dictionary<int, int> prefs = new Dictionary<int, int> { { (int)swUserPreferenceIntegerValue_e.swStepAP, 203 } };

        public bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie) { Callbacks = AddinCallbacks; return true; }
        public ICommandManager GetCommandManager(int Cookie) { return Commands; }
        public object ActiveDoc { get { return Doc; } }
        public object Frame() { return Window == null ? null : new Frame(Window); }
        public int GetUserPreferenceIntegerValue(int p) { return prefs.TryGetValue(p, out int v) ? v : 0; }
        public bool SetUserPreferenceIntegerValue(int p, int v) { prefs[p] = v; return true; }

        public ModelDoc Open(string path, bool modified)
        {
            Doc = new ModelDoc(this, Path.GetFullPath(path));
            Doc.Changed = modified;
            return Doc;
        }

        /// <summary>Creates and connects every add-in registered and set to load at start.</summary>
        public void LoadAddins()
        {
            using (RegistryKey all = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolidWorks\Addins"))
            {
                if (all == null) return;
                foreach (string guid in all.GetSubKeyNames())
                {
                    using (RegistryKey on = Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks\AddInsStartup\" + guid))
                        if (on == null || Convert.ToInt32(on.GetValue(null, 0)) != 1) continue;
                    using (RegistryKey srv = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + guid + @"\InprocServer32"))
                    {
                        if (srv == null) { Console.Error.WriteLine("add-in " + guid + " has no class registered"); continue; }
                        // The add-in is loaded from the CodeBase file and built by reflection;
                        // SolidWorks creates it through COM from the registered CLSID, so no other
                        // InprocServer32 value is read here.
                        Assembly a = Assembly.LoadFrom(new Uri((string)srv.GetValue("CodeBase")).LocalPath);
                        ISwAddin addin = (ISwAddin)Activator.CreateInstance(a.GetType((string)srv.GetValue("Class"), true));
                        Addins.Add(addin);
                        addin.ConnectToSW(this, Addins.Count);
                    }
                }
            }
        }

        public void UnloadAddins()
        {
            foreach (ISwAddin a in Addins) a.DisconnectFromSW();
            Addins.Clear();
        }

        /// <summary>The buttons shown: the tab for the open document's type, else the menu items.</summary>
        public List<CommandItem> Buttons()
        {
            int type = Doc == null ? 0 : Doc.GetType();
            List<CommandItem> list = new List<CommandItem>();
            foreach (CommandTab t in Commands.Tabs.Where(t => t.DocType == type))
                foreach (CommandTabBox b in t.Boxes)
                    list.AddRange(b.Ids.Select(Commands.Find).Where(c => c != null));
            if (list.Count == 0)
                foreach (CommandGroup g in Commands.Groups.Where(g => g.HasMenu)) list.AddRange(g.Items);
            return list;
        }

        /// <summary>
        /// Only a return of exactly 1 counts as enabled here; SolidWorks reads 0 to 3 as deselected
        /// or selected, disabled or enabled, so an item whose enable method returns 3 shows enabled
        /// there but disabled here.
        /// </summary>
        public bool Enabled(CommandItem c) { return Convert.ToInt32(Call(c.EnableMethod)) == 1; }
        public void Run(CommandItem c) { Call(c.Callback); }

        object Call(string method)
        {
            try { return Callbacks.GetType().GetMethod(method).Invoke(Callbacks, null); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>What "regasm /codebase" does: the CLSID keys of each COM-visible class, then its
        /// register function; or, to unregister, the unregister function, then the keys.</summary>
        public static void Regasm(string dll, bool unregister)
        {
            Assembly a = Assembly.LoadFrom(Path.GetFullPath(dll));
            foreach (Type t in a.GetTypes())
            {
                ComVisibleAttribute cv = t.GetCustomAttribute<ComVisibleAttribute>();
                GuidAttribute guid = t.GetCustomAttribute<GuidAttribute>();
                // Unlike regasm, a type needs its own ComVisible(true) and Guid attributes here:
                // an assembly-level ComVisible is not consulted, and no GUID is generated for a
                // type without one.
                if (cv == null || !cv.Value || guid == null) continue;
                string clsid = @"CLSID\{" + guid.Value.ToUpperInvariant() + "}";
                // regasm also writes ThreadingModel, RuntimeVersion and a ProgId key; only these
                // four values are written here.
                if (!unregister)
                    using (RegistryKey k = Registry.ClassesRoot.CreateSubKey(clsid + @"\InprocServer32"))
                    {
                        k.SetValue(null, "mscoree.dll");
                        k.SetValue("Class", t.FullName);
                        k.SetValue("Assembly", a.FullName);
                        k.SetValue("CodeBase", new Uri(a.Location).AbsoluteUri);
                    }
                Type mark = unregister ? typeof(ComUnregisterFunctionAttribute) : typeof(ComRegisterFunctionAttribute);
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.IsDefined(mark, false)) m.Invoke(null, new object[] { t });
                if (unregister) Registry.ClassesRoot.DeleteSubKeyTree(clsid, false);
                Console.WriteLine((unregister ? "unregistered " : "registered ") + t.FullName + " {" + guid.Value + "}");
            }
        }
    }

    public class Frame : IFrame
    {
        readonly Form f;
        public Frame(Form form) { f = form; }
        public long GetHWndx64() { return f.Handle.ToInt64(); }
    }

    // ---- command manager ----

    public class CommandManager : ICommandManager
    {
        /// <summary>Where the ids of an activated group are kept for the next start.</summary>
        const string Saved = @"Software\SolidWorks\CommandGroups";
        public readonly List<CommandGroup> Groups = new List<CommandGroup>();
        public readonly List<CommandTab> Tabs = new List<CommandTab>();

        public bool GetGroupDataFromRegistry(int UserID, out object IdList)
        {
            IdList = null;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Saved))
            {
                string v = k == null ? null : k.GetValue(UserID.ToString()) as string;
                if (v == null) return false;
                IdList = v.Length == 0 ? new int[0] : v.Split(',').Select(int.Parse).ToArray();
                return true;
            }
        }

        internal void SaveGroupData(CommandGroup g)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Saved))
                k.SetValue(g.UserID.ToString(), String.Join(",", g.Items.Select(c => c.UserID)));
        }

        public ICommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position, bool IgnorePreviousVersion, ref int Errors)
        {
            RemoveCommandGroup2(UserID, true);
            CommandGroup g = new CommandGroup(this, UserID, Title);
            Groups.Add(g);
            Errors = 0;
            return g;
        }

        public bool RemoveCommandGroup2(int UserID, bool RuntimeOnly) { return Groups.RemoveAll(g => g.UserID == UserID) > 0; }
        public CommandTab GetCommandTab(int DocType, string Name) { return Tabs.Find(t => t.DocType == DocType && t.Name == Name); }

        public CommandTab AddCommandTab(int DocType, string Name)
        {
            CommandTab t = new CommandTab { DocType = DocType, Name = Name };
            Tabs.Add(t);
            return t;
        }

        public bool RemoveCommandTab(CommandTab Tab) { return Tabs.Remove(Tab); }

        public CommandItem Find(int id)
        {
            return Groups.Where(g => g.Active).SelectMany(g => g.Items).FirstOrDefault(c => c.Id == id);
        }
    }

    public class CommandItem
    {
        public string Name, Hint, Callback, EnableMethod;
        public int UserID, Id;
    }

    public class CommandGroup : ICommandGroup
    {
        readonly CommandManager mgr;
        public readonly int UserID;
        public readonly string Title;
        public readonly List<CommandItem> Items = new List<CommandItem>();
        public bool Active;
        public object IconList { get; set; }
        public object MainIconList { get; set; }
        public bool HasToolbar { get; set; }
        public bool HasMenu { get; set; }

        public CommandGroup(CommandManager m, int id, string title) { mgr = m; UserID = id; Title = title; }

        public int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption)
        {
            Items.Add(new CommandItem { Name = Name, Hint = HintString, Callback = CallbackFunction, EnableMethod = EnableMethod, UserID = UserID });
            return Items.Count - 1;
        }

        /// <summary>Assigns the command ids (the same for the same group and item on every start)
        /// and keeps the items' user ids for the next start.</summary>
        public bool Activate()
        {
            for (int i = 0; i < Items.Count; i++) Items[i].Id = UserID * 100 + i + 1;
            Active = true;
            mgr.SaveGroupData(this);
            return true;
        }

        public int get_CommandID(int Index) { return Active ? Items[Index].Id : -1; }
    }

    public class CommandTab
    {
        public int DocType;
        public string Name;
        public readonly List<CommandTabBox> Boxes = new List<CommandTabBox>();

        public CommandTabBox AddCommandTabBox()
        {
            CommandTabBox b = new CommandTabBox();
            Boxes.Add(b);
            return b;
        }
    }

    public class CommandTabBox
    {
        public readonly List<int> Ids = new List<int>();
        /// <summary>
        /// TextType is ignored; SolidWorks uses it to choose whether each button's text is shown.
        /// </summary>
        public bool AddCommands(object CommandIDs, object TextType) { Ids.AddRange((int[])CommandIDs); return true; }
    }

    // ---- documents ----

    /// <summary>A part file holds STEP text; an assembly file lists its part files, one a line,
    /// optionally followed by suppressed, lightweight or hidden; a .SLDDRW file is a drawing.</summary>
    public class ModelDoc : IModelDoc2, IPartDoc, IAssemblyDoc
    {
        readonly SldWorks app;
        readonly int type;
        readonly string path, text;
        public bool Changed;
        public readonly List<Component2> Components = new List<Component2>();

        public ModelDoc(SldWorks app, string path)
        {
            this.app = app;
            this.path = path;
            string ext = Path.GetExtension(path).ToUpperInvariant();
            type = ext == ".SLDPRT" ? 1 : ext == ".SLDASM" ? 2 : ext == ".SLDDRW" ? 3 : 0;
            if (type == 0) throw new ArgumentException("Not a part, assembly or drawing: " + path);
            text = File.ReadAllText(path);
            if (type == 2)
                foreach (string line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
                {
                    string[] w = line.Split(' ');
                    string file = Path.Combine(Path.GetDirectoryName(path), w[0]);
                    Components.Add(new Component2(new ModelDoc(app, file), w.Length > 1 ? w[1] : ""));
                }
        }

        /// <summary>A new document, never saved: it has no path yet.</summary>
        public ModelDoc(SldWorks app, int type, string text) { this.app = app; this.type = type; this.text = text; path = ""; }

        public new int GetType() { return type; }
        public string GetPathName() { return path; }
        /// <summary>
        /// An unsaved document gets an empty title here, where SolidWorks names it like Part1, and
        /// the extension is always kept, where SolidWorks may drop it depending on the Windows
        /// setting for showing extensions.
        /// </summary>
        public string GetTitle() { return Path.GetFileName(path); }
        public bool GetSaveFlag() { return Changed; }
        public ModelDocExtension Extension { get { return new ModelDocExtension(this); } }

        public bool Save3(int Options, ref int Errors, ref int Warnings)
        {
            try { File.WriteAllText(path, text); Changed = false; return true; }
            catch (Exception) { Errors = 1; return false; }
        }

        public object GetBodies2(int BodyType, bool BVisibleOnly)
        {
            string entity = BodyType == (int)swBodyType_e.swSolidBody ? "MANIFOLD_SOLID_BREP" : "SHELL_BASED_SURFACE_MODEL";
            // Bodies are the trimmed STEP lines that name the entity, returned as strings rather
            // than body objects, and BVisibleOnly is ignored.
            object[] bodies = text.Split('\n').Where(l => l.Contains(entity)).Select(l => (object)l.Trim()).ToArray();
            return bodies.Length == 0 ? null : bodies;
        }

        /// <summary>
        /// ToplevelOnly is ignored: only the listed components come back, while SolidWorks with
        /// false also returns the components inside subassemblies.
        /// </summary>
        public object GetComponents(bool ToplevelOnly) { return Components.Cast<object>().ToArray(); }

        /// <summary>What a STEP export writes: the part's text, or the unsuppressed components'.</summary>
        internal string StepText()
        {
            if (type == 1) return text;
            return String.Concat(Components.Where(c => c.GetSuppression2() != (int)swComponentSuppressionState_e.swComponentSuppressed).Select(c => c.Part.StepText()));
        }

        internal bool NoAp242 { get { return app.NoAp242; } }
    }

    public class ModelDocExtension
    {
        readonly ModelDoc doc;
        public ModelDocExtension(ModelDoc d) { doc = d; }

        /// <summary>0 when written; --no-ap242 makes it fail.</summary>
        public int PublishSTEP242File(string FileName)
        {
            if (doc.NoAp242) return 1;
            File.WriteAllText(FileName, doc.StepText());
            return 0;
        }

        public bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings)
        {
            // The STEP text is written whatever the extension of Name, where SolidWorks picks the
            // format from it; Version, Options and ExportData are ignored and Warnings is left
            // unchanged.
            try { File.WriteAllText(Name, doc.StepText()); return true; }
            catch (Exception) { Errors = 1; return false; }
        }
    }

    public class Component2
    {
        public readonly ModelDoc Part;
        readonly string state;
        public Component2(ModelDoc part, string state) { Part = part; this.state = state; }

        public int GetSuppression2()
        {
            return (int)(state == "suppressed" ? swComponentSuppressionState_e.swComponentSuppressed
                       : state == "lightweight" ? swComponentSuppressionState_e.swComponentLightweight
                       : swComponentSuppressionState_e.swComponentFullyResolved);
        }

        public int Visible { get { return (int)(state == "hidden" ? swComponentVisibilityState_e.swComponentHidden : swComponentVisibilityState_e.swComponentVisible); } }

        /// <summary>A lightweight component has no bodies loaded.</summary>
        public object GetBodies3(int BodyType, out object BodiesInfo)
        {
            BodiesInfo = null;
            return state == "lightweight" ? null : Part.GetBodies2(BodyType, false);
        }
    }
}
