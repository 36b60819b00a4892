// Stand-in for the SolidWorks interop assemblies (a CAD system is not rebuilt here):
// only the types and members the add-in calls, plus what this stand-in needs.
// The enum values are this stand-in's own, except the document types the add-in relies on.
using System;

namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}

namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocNONE = 0, swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }
    public enum swCommandItemType_e { swMenuItem = 1, swToolbarItem = 2 }
    public enum swCommandTabButtonTextDisplayStyle_e { swCommandTabButton_NoText = 0, swCommandTabButton_TextHorizontal = 1 }
    public enum swComponentSuppressionState_e { swComponentSuppressed = 0, swComponentLightweight = 1, swComponentFullyResolved = 2, swComponentResolved = 3, swComponentFullyLightweight = 4 }
    public enum swComponentVisibilityState_e { swComponentHidden = 0, swComponentVisible = 1 }
    public enum swBodyType_e { swSolidBody = 0, swSheetBody = 1 }
    public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1, swSaveAsOptions_Copy = 2 }
    public enum swUserPreferenceIntegerValue_e { swStepAP = 1 }
}

namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie);
        ICommandManager GetCommandManager(int Cookie);
        object ActiveDoc { get; }
        object Frame();
        int GetUserPreferenceIntegerValue(int UserPreferenceValue);
        bool SetUserPreferenceIntegerValue(int UserPreferenceValue, int Value);
    }

    public interface IFrame
    {
        long GetHWndx64();
    }

    public interface ICommandManager
    {
        bool GetGroupDataFromRegistry(int UserID, out object IdList);
        ICommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position, bool IgnorePreviousVersion, ref int Errors);
        bool RemoveCommandGroup2(int UserID, bool RuntimeOnly);
        CommandTab GetCommandTab(int DocType, string Name);
        CommandTab AddCommandTab(int DocType, string Name);
        bool RemoveCommandTab(CommandTab Tab);
    }

    public interface ICommandGroup
    {
        object IconList { get; set; }
        object MainIconList { get; set; }
        bool HasToolbar { get; set; }
        bool HasMenu { get; set; }
        int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption);
        bool Activate();
        int get_CommandID(int Index);
    }

    public interface IModelDoc2
    {
        int GetType();
        string GetPathName();
        string GetTitle();
        bool GetSaveFlag();
        bool Save3(int Options, ref int Errors, ref int Warnings);
        ModelDocExtension Extension { get; }
    }

    public interface IPartDoc
    {
        object GetBodies2(int BodyType, bool BVisibleOnly);
    }

    public interface IAssemblyDoc
    {
        object GetComponents(bool ToplevelOnly);
    }
}
