/*
 * Declares the contracts between a host application and its parts: ICustomUI supplies the
 * branding, forms, languages and PIN pad defaults of an edition, and ISmartPlugIn describes a
 * plug-in. A plug-in is initialized with a SmartCard and a VersionInformation, contributes tree
 * nodes and tool strip items, and reports changes through its three events. Those events carry
 * control codes, while NotifyData and NotifyImages describe a message to show.
 */
using System;
using System.Windows.Forms;
using libSmartCard;
using libSmartCard.UI;

namespace libInterface
{
    /// <summary>
    /// setVersionInformation hands over the shared settings object; updateLanguage switches the
    /// language of the returned forms.
    /// </summary>
    public interface ICustomUI
    {
        string Title { get; }
        string TitleNotifier { get; }
        string HelpDocument { get; }
        VersionType Versiontype { get; }
        int MajorVersion { get; }
        int MinorVersion { get; }
        Languages preferredLanguage { get; }
        Languages[] supportedLanguages { get; }
        bool PinPadDefaultUse { get; set; }
        bool PinPadCanEdit { get; }
        bool useAccessControl { get; }
        Form getInfoForm();
        Form getNotifierInfoForm();
        Form getSupportInfoForm();
        Form getStartForm();
        Form getAGBForm();
        System.Windows.Forms.UserControl getStartScreen();
        void setVersionInformation(VersionInformation v);
        void updateLanguage(Languages l);
    }

    /// <summary>
    /// Ranking, Name and the version fields describe the plug-in; DisabledNode and TopNode are its
    /// two tree entries.
    /// </summary>
    public interface ISmartPlugIn
    {
        String Name { get; }
        String Text { get; }
        String Description { get; }
        int Ranking { get; }
        int MajorVersion { get; }
        int MinorVersion { get; }
        string VersionString { get; }
        Languages Language { get; set; }
        bool Initialized { get; }
        bool NeedsElevatedRights { get; }
        bool RunsElevated { get; }
        bool UseAccessControl { get; }
        int MinLibMajorVersion { get; } 
        int MinLibMinorVersion { get; }
        String Documentation { get; }
        ToolStripItem[] Items { get; }
        TreeNode DisabledNode { get; }
        TreeNode TopNode { get; }
        void DeActivate();
        /// <summary>
        /// Receives the card and the shared version settings; the result tells whether setup
        /// succeeded, which Initialized then reports.
        /// </summary>
        bool Initialize(SmartCard s, VersionInformation v);
        void updateLanguage();
        bool NodeSelected(TreeNode t);
        void RefreshData();
        /// <summary>
        /// The throw methods raise the matching event below for a given sender, so callers can
        /// route events through the plug-in.
        /// </summary>
        void throwUserControlChanged(object sender, UserControlChangedArgs uca);
        void throwGlobalCardControl(object sender, GlobalCardControlArgs gca);
        void throwShowNotify(object sender, NotifyShowEventArgs e);
        void GlobalCardControlEvent(GlobalCardControlArgs args);
        event EventHandler<UserControlChangedArgs>? UserControlChanged;
        event EventHandler<GlobalCardControlArgs> GlobalCardControl;
        event EventHandler<NotifyShowEventArgs> ShowNotify;
    }
 
    public enum VersionType
    {
        Standard = 10,
        Professional = 20,
        Developer = 30
    }

    /// <summary>
    /// Codes are grouped by tens: 0 to 1 card state, 10 to 14 PIN, 20 to 21 plug-ins, 40 to 45 busy
    /// indicators, then 50 and 60; each Start code has an End partner one higher.
    /// </summary>
    public enum ControlCode
    {
        CardRemoved = 0,
        CardStatusChanged = 1,
        PinEntered = 10,
        PinChange = 11,
        PinLocked = 12,
        PinUnlocked = 13,
        PinWrongTry = 14,
        ReloadPlugIn = 20,
        PlugInStateChanged = 21,
        ProgressStart = 40,
        ProgressEnd = 41,
        PinPadStart = 42,
        PinPadEnd = 43,
        WaitCursorStart = 44,
        WaitCursorEnd = 45,
        PKCS15Installed = 50,
        ReloadCard = 60
   }
    /// <summary>
    /// The numeric values do not follow the order of declaration: Ok is 0 and Error is 3.
    /// </summary>
    public enum NotifyImages
    {
        Error = 3,
        Info = 1,
        Ok = 0,
        Warning = 2
    }
    /// <summary>
    /// Message holds several lines under one Header; the unit of Duration is not fixed here.
    /// </summary>
    public struct NotifyData
    {
        public String Header;
        public String[] Message;
        public NotifyImages Image;
        public int Duration;
    }
}
