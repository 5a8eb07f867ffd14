/*
 * Provides the shared base for smart-card plug-ins. The constructor stores display texts, ranking
 * and image key, then Initialize (through baseInit) attaches the card and version information,
 * checks the library version and, unless told otherwise, requires the card's TCOS flag.
 * NodeSelected and the tree-node helpers build the plug-in's tree entries and react to clicks on
 * them. The throw* helpers raise UserControlChanged, GlobalCardControl and ShowNotify so the host
 * can swap views, track progress or show notices. PlugInPin adds PIN state that PinEnterIfNeeded
 * sets after a login run on a pool task and that global card events set or clear. DeActivate drops
 * card, version and node state, so Initialize must run again before any card-dependent member is
 * used.
 */
using libSmartCard.Utility;
using libSmartCard.UI;
using libSmartCard.GDO;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using libSmartCard;

namespace libInterface
{
  /// <summary>
  /// Abstract base for plug-ins; derived classes supply the install, uninstall, compatibility and
  /// type checks, and inherit the event plumbing and node handling.
  /// </summary>
  public abstract class PlugInBase : ISmartPlugIn
  {
    public delegate void generateUCDelegate();
    public event EventHandler<UserControlChangedArgs> UserControlChanged;
    public event EventHandler<GlobalCardControlArgs> GlobalCardControl;

    public event EventHandler<NotifyShowEventArgs> ShowNotify;

    /// <summary>
    /// With the defaults MinLibMinor 0 and MinLibMajor 1, any library version 1.0 or higher passes
    /// baseInit unless a derived class raises them.
    /// </summary>
    protected int MinLibMinor;
    protected int MinLibMajor = 1;
    protected List<ToolStripItem> myItems = new List<ToolStripItem>();
    /// <summary>
    /// Kartenobjekt
    /// </summary>
    protected SmartCard myCard;
    /// <summary>
    /// Built by createStandardTopNode and exposed through TopNode only while a card is attached;
    /// myDisabledNode is built lazily by DisabledNode.
    /// </summary>
    protected TreeNode myTopNode;
    protected TreeNode myDisabledNode;
    /// <summary>
    /// Versionsinformationsobjekt
    /// </summary>
    public VersionInformation v;
    /// <summary>
    /// LanguageObject;
    /// </summary>
    protected mL myLanguage;
    /// <summary>
    /// Anzeigename des Plugins
    /// </summary>
    protected string name;

    protected string description;

    protected string docFile;

    protected string imageString;

    protected string inactive;
    protected int ranking;
    /// <summary>
    /// Flag für Initialisierungen
    /// </summary>
    protected bool initialized;

    protected bool needsElevated;

    protected bool runsElevated;

    protected bool useAccessControl;

    protected bool deleteable;

    /// <summary>
    /// Static, so one instance is shared by every plug-in; GetPinName and PinEnterIfNeeded read
    /// their PIN descriptions from it and throw if it was never assigned.
    /// </summary>
    public static GlobalPins myGlobals;

    /// <summary>
    /// Display durations handed to NotifyShowEventArgs; error notices stay twice as long as OK,
    /// info and warning notices.
    /// </summary>
    private const int OKDuration = 2500;

    private const int WarningDuration = 2500;
    private const int ErrorDuration = 5000;

    public bool isDeleteable()
    {
      return deleteable;
    }

    public abstract bool isCompatible();

    public abstract bool isInstalled();

    public abstract bool InstallApp();

    public abstract bool UnInstallApp();

    /// <summary>
    /// Reads the version of the assembly that holds the type returned by getType, so a derived
    /// plug-in reports its own assembly version rather than this library's.
    /// </summary>
    private int getVersion(bool major)
    {
      Assembly _thisAssembly = Assembly.GetAssembly(this.getType());
      if (major) return _thisAssembly.GetName().Version.Major;
      return _thisAssembly.GetName().Version.Minor;
    }

    public PlugInBase(string sName, string sDescription, string sDocFile, string sInactive, int iRanking, string image)
    {
      name = sName;
      description = sDescription;
      docFile = sDocFile;
      ranking = iRanking;
      imageString = image;
      inactive = sInactive;
      // Captured once at construction and not re-read later.
      runsElevated = Helper.IsProcessElevated;
    }

    /// <summary>
    /// Chains to the first constructor and only then sets myLanguage; without it Text, Description
    /// and Documentation return their raw strings.
    /// </summary>
    public PlugInBase(string sName, string sDescription, string sDocFile, string sInactive, int iRanking, string image, mL LanguageObject) : this(sName, sDescription, sDocFile, sInactive, iRanking, image)
    {
      myLanguage = LanguageObject;
    }

    public bool Initialized
    {
      get { return initialized; }
    }

    /// <summary>
    /// Liste der Items
    /// </summary>
    public ToolStripItem[] Items
    {
      // ToArray copies the list, so callers cannot add or remove items through the returned array.
      get { return myItems.ToArray(); }
    }

    /// <summary>
    /// der formatierte Versionsstring des Plugins
    /// </summary>
    public string VersionString
    {
      get
      {
        Assembly _thisAssembly = Assembly.GetAssembly(this.getType());
        return _thisAssembly.GetName().Version.Major + "." +
          _thisAssembly.GetName().Version.Minor + "." +
          _thisAssembly.GetName().Version.Build + "." +
          _thisAssembly.GetName().Version.Revision;
      }
    }
    public int MajorVersion
    {
      get { return getVersion(true); }
    }
    public int MinorVersion
    {
      get { return getVersion(false); }
    }

    public bool NeedsElevatedRights
    {
      get
      {
        return needsElevated;
      }
    }

    public bool UseAccessControl
    {
      get
      {
        return useAccessControl;
      }
    }

    public bool RunsElevated
    {
      get
      {
        return runsElevated;
      }
    }

    public int MinLibMajorVersion
    {
      get { return MinLibMajor; }
    }
    public int MinLibMinorVersion
    {
      get { return MinLibMinor; }
    }

    /// <summary>
    /// Returns Languages.invalid while no version information is attached, that is before
    /// Initialize or after DeActivate; the setter updates both the version object and myLanguage
    /// when present.
    /// </summary>
    public Languages Language
    {
      get
      {
        if (v != null) return v.Language;
        return Languages.invalid;
      }
      set
      {
        if (v != null)
        {
          v.Language = value;
        }
        if (myLanguage != null)
        {
          myLanguage.Language = value;
        }
      }
    }

    /// <summary>
    /// Plugin fragt den Namen ab;
    /// </summary>
    public string Name
    {
      get { return name; }
    }

    /// <summary>
    /// Plugin fragt den Anzeigeamen ab;
    /// </summary>
    public string Text
    {
      // The raw name is passed through myLanguage.getOrNot for display, while Name stays
      // untranslated because it is used as the tree node key.
      get
      {
        if (myLanguage != null)
        {
          return myLanguage.getOrNot(name);
        }
        return name;
      }
    }

    /// <summary>
    /// Plugin fragt den Titel ab;
    /// </summary>
    public string Description
    {
      get
      {
        if (myLanguage != null)
        {
          return myLanguage.getOrNot(description);
        }
        return description;
      }
    }

    public int Ranking
    {
      get { return ranking; }
    }


    public string Documentation
    {
      get
      {
        if (myLanguage != null)
        {
          return myLanguage.getOrNot(docFile);
        }
        return docFile;
      }
    }

    /// <summary>
    /// Builds a document view holding the description and the inactive text on separate lines and
    /// hands it to the host through UserControlChanged.
    /// </summary>
    protected void showDeactivated()
    {
      ucDocView doc = new ucDocView(Text + " Plugin", myLanguage);
      doc.setString("\n" + Description + "\n" + (myLanguage != null ? myLanguage.getOrNot(inactive) : inactive));
      throwUserControlChanged(this, new UserControlChangedArgs(doc));
    }

    protected void showMyHelp()
    {
      ucDocView doc;
      // The plug-in itself is passed to the view only when the process is elevated or the plug-in
      // is not installed.
      if (this.runsElevated || !this.isInstalled())
      {
        doc = new ucDocView(Text + " - Info", myLanguage, this);
      }
      else
      {
        doc = new ucDocView(Text + " - Info", myLanguage);

      }
      // v must already be set by baseInit; Documentation is appended to PathToDocumentation by
      // plain concatenation, so that path needs its own trailing separator.
      doc.LoadFile(v.PathToDocumentation + Documentation);
      throwUserControlChanged(this, new UserControlChangedArgs(doc));
    }

    /// <summary>
    /// Shows the same help view; NodeSelected calls it for compatible plug-ins that are not
    /// installed, so the view gets the plug-in passed in.
    /// </summary>
    protected void showInstaller()
    {
      this.showMyHelp();
    }

    /// <summary>
    /// The node's Name is the raw plug-in Name, which isDirectChild and NodeSelected match against.
    /// </summary>
    protected void createStandardTopNode()
    {
      myTopNode = new TreeNode(Text);
      myTopNode.ToolTipText = Description;
      myTopNode.Name = Name;
      myTopNode.SelectedImageKey = myTopNode.ImageKey = imageString;
    }

    /// <summary>
    /// Does nothing unless createStandardTopNode ran first; a node whose name is already present
    /// among the children is not added again.
    /// </summary>
    protected void addChildNode(string sText, string sName, string sImageKey)
    {
      if (myTopNode != null)
      {
        TreeNode newNode = new TreeNode(sText);
        newNode.Name = sName;
        newNode.SelectedImageKey = newNode.ImageKey = sImageKey;
        if (myTopNode.Nodes[sName] == null)
        {
          myTopNode.Nodes.Add(newNode);
        }
      }
    }

    /// <summary>
    /// False whenever no card is attached; otherwise true only when the parent's Name equals this
    /// plug-in's Name.
    /// </summary>
    protected bool isDirectChild(TreeNode t)
    {
      if (myCard == null) return false;
      return (t.Parent != null && t.Parent.Name == Name);
    }

    /// <summary>
    /// Both progress calls read myCard.Reader, so a card must be attached.
    /// </summary>
    public void ProgressStart()
    {
      throwGlobalCardControl(this, GlobalCardControlArgs.ProgressStart(Name, myCard.Reader));
    }

    /// <summary>
    /// The IAsyncResult parameter is not read; it gives the method the shape of an AsyncCallback.
    /// </summary>
    public void ProgressStop(IAsyncResult ar)
    {
      throwGlobalCardControl(this, GlobalCardControlArgs.ProgressStop(Name, myCard.Reader));
    }

    public virtual bool Initialize(SmartCard s, VersionInformation ver)
    {
      return Initialize(s, ver, false);
    }
    /// <summary>
    /// Fails when baseInit fails; otherwise the result is true with ignoreTCOS set and the card's
    /// TCOS flag without it.
    /// </summary>
    public virtual bool Initialize(SmartCard s, VersionInformation ver, bool ignoreTCOS)
    {
      bool rtrn = false;
      if (baseInit(s, ver))
      {
        rtrn = (ignoreTCOS) ? true : s.TCOS;
      }
      return rtrn;
    }

    public virtual string GetPinName(byte pinid, string aid)
    {
      string rtrn = "PIN";
      // Scans every entry, comparing AIDs case-insensitively and the id as a decimal string, and
      // keeps the last match; e.g. pinid 3 matches an ID of "3" but not "03", and without a match
      // "PIN" is returned.
      foreach (PinInfo info in myGlobals.Pins)
      {
        if (info.AID.ToLower() == aid.ToLower() && pinid.ToString() == info.ID)
        {
          rtrn = info.Name;
        }
      }
      return rtrn;
    }

    /// <summary>
    /// setzt das Kartenobjekt und die Versionsinformation
    /// </summary>
    /// <param name="s">Kartenobjet</param>
    /// <param name="ver">Versionsinformationsobjekt</param>
    /// <returns>Erfolg bzw Misserfolg</returns>
    protected bool baseInit(SmartCard s, VersionInformation ver)
    {
      // Wenn keine initialisierte Karte vorhanden ist, dann is exit auf freundliche Weise 
      if (s == null)
      {
        return false;
      }
      // Wenn die Versionsinformation null ist, dann is exit auf freundliche Weise 
      if (ver == null)
      {
        return false;
      }
      // Card and version are stored before the version check below, so they stay set even when it
      // fails; e.g. with MinLibMajor 1 and MinLibMinor 2, library 1.1 is rejected while 1.5 and
      // 2.0 pass.
      myCard = s;
      v = ver;
      if (myLanguage != null)
      {
        // Keeps the language lookup in step with the language of the attached version information.
        myLanguage.Language = v.Language;
      }
      // Check for min versions requirements; the minor version counts only within the same major
      if ((v.LibMajorVersion < MinLibMajor) ||
       (v.LibMajorVersion == MinLibMajor && v.LibMinorVersion < MinLibMinor))
      {
        // Version Error
        return false;
      }
      // Taken over only once the version check has passed.
      useAccessControl = v.UseAccessControl;
      return true;
    }

    public virtual bool NodeSelected(TreeNode t)
    {
      // Handles only level-1 nodes named like this plug-in and returns true for them; installed
      // and tagged "Disabled" shows the deactivated view, installed otherwise shows help,
      // compatible but not installed shows the installer, and the rest show help.
      if (t.Level == 1 && t.Name == Name)
      {
        if (isInstalled())
        {
          if ((string)t.Tag == "Disabled")
          {
            showDeactivated();
          }
          else
          {
            showMyHelp();
          }
        }
        else if (isCompatible())
        {
          showInstaller();
        }
        else
        {
          showMyHelp();
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// Re-reads the translated texts after a language change; the disabled node gets the translated
    /// Text here although it was created with the raw Name.
    /// </summary>
    public virtual void updateLanguage()
    {
      if (myTopNode != null)
      {
        myTopNode.Text = this.Text;
        myTopNode.ToolTipText = Description;
      }
      if (myDisabledNode != null)
      {
        myDisabledNode.Text = this.Text;
        myDisabledNode.ToolTipText = Description;
      }
    }

    /// <summary>
    /// Afterwards TopNode returns null, Language returns invalid and DisabledNode is rebuilt on its
    /// next access.
    /// </summary>
    public virtual void DeActivate()
    {
      this.myCard = null;
      myTopNode = null;
      v = null;
      myDisabledNode = null;
      initialized = false;
    }

    public virtual void RefreshData()
    {

    }

    /// <summary>
    /// Each raise helper checks for subscribers first, so raising with no handler attached does
    /// nothing.
    /// </summary>
    public void throwUserControlChanged(object sender, UserControlChangedArgs uca)
    {
      if (UserControlChanged != null)
      {
        UserControlChanged(sender, uca);
      }
    }

    public void throwGlobalCardControl(object sender, GlobalCardControlArgs gca)
    {
      if (GlobalCardControl != null)
      {
        GlobalCardControl(sender, gca);
      }
    }

    /// <summary>
    /// Wait-cursor start and stop go out through GlobalCardControl, not ShowNotify.
    /// </summary>
    public void throwWaitStart(object sender, string Message)
    {
      if (GlobalCardControl != null)
      {
        GlobalCardControl(sender, GlobalCardControlArgs.WaitCursorStart(Message));
      }
    }

    public void throwWaitStop(object sender, string Message)
    {
      if (GlobalCardControl != null)
      {
        GlobalCardControl(sender, GlobalCardControlArgs.WaitCursorStop(Message));
      }
    }

    public void throwShowNotify(object sender, NotifyShowEventArgs e)
    {
      if (ShowNotify != null)
      {
        ShowNotify(sender, e);
      }
    }

    /// <summary>
    /// The single-string overloads wrap the message in a one-element array; each kind fixes its own
    /// icon and duration.
    /// </summary>
    public void throwErrorNotify(object sender, string Message, string Header)
    {
      if (ShowNotify != null)
      {
        ShowNotify(sender, new NotifyShowEventArgs(Header, new string[] { Message }, NotifyImages.Error, ErrorDuration));
      }
    }

    public void throwErrorNotify(object sender, string[] Message, string Header)
    {
      if (ShowNotify != null)
      {
        ShowNotify(sender, new NotifyShowEventArgs(Header, Message, NotifyImages.Error, ErrorDuration));
      }
    }

    public void throwInfoNotify(object sender, string Message, string Header)
    {
      if (ShowNotify != null)
      {
        ShowNotify(sender, new NotifyShowEventArgs(Header, new string[] { Message }, NotifyImages.Info, OKDuration));
      }
    }
    public void throwInfoNotify(object sender, string[] Message, string Header)
    {
      if (ShowNotify != null)
      {
        ShowNotify(sender, new NotifyShowEventArgs(Header, Message, NotifyImages.Info, OKDuration));
      }
    }
    public void throwOKNotify(object sender, string[] Message, string Header)
    {
      if (ShowNotify != null)
      {
        ShowNotify(sender, new NotifyShowEventArgs(Header, Message, NotifyImages.Ok, OKDuration));
      }
    }
    public void throwOKNotify(object sender, string Message, string Header)
    {
      if (ShowNotify != null)
      {
        ShowNotify(sender, new NotifyShowEventArgs(Header, new string[] { Message }, NotifyImages.Ok, OKDuration));
      }
    }
    public void throwWarningNotify(object sender, string[] Message, string Header)
    {
      if (ShowNotify != null)
      {
        ShowNotify(sender, new NotifyShowEventArgs(Header, Message, NotifyImages.Warning, WarningDuration));
      }
    }
    public void throwWarningNotify(object sender, string Message, string Header)
    {
      if (ShowNotify != null)
      {
        ShowNotify(sender, new NotifyShowEventArgs(Header, new string[] { Message }, NotifyImages.Warning, WarningDuration));
      }
    }

    /// <summary>
    /// Asks the host, through GlobalCardControl, to reload this plug-in for the given node name.
    /// </summary>
    public void ReloadPlugin(string sNodeName)
    {
      throwGlobalCardControl(this, GlobalCardControlArgs.ReloadPlugInControlCode(this.Name, sNodeName));
    }

    /// <summary>
    /// Returns null while no card is attached, even if a top node was built earlier.
    /// </summary>
    public virtual TreeNode TopNode
    {
      get
      {
        if (myCard == null)
        {
          return null;
        }
        else
        {
          return myTopNode;
        }
      }
    }

    /// <summary>
    /// Created on first access with the raw Name, a gray color and the "Disabled" tag that
    /// NodeSelected checks for.
    /// </summary>
    public virtual TreeNode DisabledNode
    {
      get
      {
        if (myDisabledNode == null)
        {
          myDisabledNode = new TreeNode(Name);
          myDisabledNode.Name = Name;
          myDisabledNode.ToolTipText = Description;
          myDisabledNode.SelectedImageKey = myDisabledNode.ImageKey = imageString;
          myDisabledNode.Tag = "Disabled";
          myDisabledNode.ForeColor = Color.Gray;
        }
        return myDisabledNode;
      }
    }

    /// <summary>
    /// No-op by default; PlugInPin overrides it to track PIN state.
    /// </summary>
    public virtual void GlobalCardControlEvent(GlobalCardControlArgs args)
    {

    }

    /// <summary>
    /// Its result selects the assembly whose version getVersion and VersionString report.
    /// </summary>
    public abstract System.Type getType();

  }

  /// <summary>
  /// Adds a current PIN id and name plus a verified flag that is set by login and cleared by card
  /// changes or PIN switches.
  /// </summary>
  public abstract class PlugInPin : PlugInBase
  {
    public byte PinID
    {
      get { return pinID; }
      set { pinID = value; }
    }

    public PlugInPin(string sName, string sDescription, string sDocFile, string sInactive, int iRanking, string image,
      byte PinID, string PinName, mL l)
      : base(sName, sDescription, sDocFile, sInactive, iRanking, image, l)
    {
      this.pinID = PinID;
      this.pinName = PinName;
    }

    /// <summary>
    /// Defaults to PIN id 0x00 named "Pin 1".
    /// </summary>
    public PlugInPin(string sName, string sDescription, string sDocFile, string sInactive, int iRanking, string image, mL l)
      : this(sName, sDescription, sDocFile, sInactive, iRanking, image, 0x00, "Pin 1", l)
    {
    }
    /// <summary>
    /// Uses the base check without ignoreTCOS, so a card whose TCOS flag is false fails here; on
    /// IsSignatureCard2 cards the PIN switches to 0x03 with the name "Pin 1".
    /// </summary>
    public override bool Initialize(SmartCard s, VersionInformation ver)
    {
      if (!base.Initialize(s, ver))
      {
        return false;
      }
      try
      {
        if (myCard.IsSignatureCard2)
        {
          changePin(0x03, "Pin 1");
        }
        initialized = true;
      }
      catch (Exception)
      {
        initialized = false;
      }
      // A card access that throws above leaves the plug-in uninitialized.
      return initialized;
    }


    private string pinName;
    private byte pinID;
    private bool PinVerified;
    private PinEnterPinPad PinPadDialog;

    /// <summary>
    /// Nothing changes when id and name are unchanged; otherwise verification is reset, e.g. moving
    /// from (0x00, "Pin 1") to (0x03, "Pin 1") means the PIN must be entered again.
    /// </summary>
    public void changePin(byte PinID, string PinName)
    {
      if (pinID == PinID && pinName == PinName) return;
      pinID = PinID;
      pinName = PinName;
      PinVerified = false;
    }

    public bool LoggedIn
    {
      get { return PinVerified; }
    }

    /// <summary>
    /// Also drops the verified state so a later activation needs a fresh login.
    /// </summary>
    public override void DeActivate()
    {
      base.DeActivate();
      PinVerified = false;
    }

    /// <summary>
    /// Returns true right away when already verified unless bForcePin is set; a null PIN produces
    /// both a message box and a warning notice and returns false.
    /// </summary>
    public bool PinEnterIfNeeded(bool bForcePin = false)
    {
      if (PinVerified && bForcePin == false) return true;
      if (myCard.getPinStatus(pinID).NullPin)
      {
        MessageBox.Show("Bitte initialisieren Sie zuerst Ihre Benutzerpin!");
        throwShowNotify(this, new NotifyShowEventArgs("Überschrift", new string[] { "Bitte initialisieren Sie zuerst Ihre Benutzerpin!" }, NotifyImages.Warning, 2000));
        return false;
      }
      else
      {
        UIFunctions.LoginReturn loginResult = UIFunctions.LoginReturn.noPinPad;
        // The id is looked up as a two-digit decimal string, e.g. 3 becomes "03"; for a non-global
        // PIN its application is selected before the login.
        PinInfo myInfo = myGlobals.getPinInfoByPinId(pinID.ToString("00"));
        if (myInfo != null)
        {
          if (!myInfo.GlobalPin)
          {
            myCard.SelectApplicationbyAppID(myInfo.AID);
          }
        }
        // The login runs on a pool thread with length limits 6 to 20, using the PinInfo name when
        // found and pinName otherwise.
        Task<Tuple<UIFunctions.LoginReturn, PinRuleReturnValue>> myTask = Task.Run(() =>
        {
          return UIFunctions.doPinLogin(this.pinID, myInfo?.Name ?? pinName, myCard, 6, 20, v.UsePinPad, v.PathToConfig, false);
        }
        );
        if (v.UsePinPad)
        {
          PinPadDialog = new PinEnterPinPad("Bitte geben Sie die " + (myInfo?.Name ?? pinName) + " ein");
          // The dialog is closed through BeginInvoke because the continuation runs on a pool
          // thread, not the thread that owns the form; it is attached once the dialog is shown,
          // so the form's handle exists even when the task has already ended.
          PinPadDialog.Shown += (sender, e) => myTask.ContinueWith((completedTask) =>
          {
            PinPadDialog.BeginInvoke(new System.Action(() =>
            {
              PinPadDialog.Close();
            }
            ));
          });
          PinPadDialog.ShowDialog();
        }
        // Blocks until the login ends; without a PIN pad the calling thread waits here for the
        // whole entry.
        myTask.Wait();
        loginResult = myTask.Result.Item1;
        // No PIN pad and a cancelled entry return false silently, as do a reset result and a
        // disconnected card; success raises PinEntered before marking the PIN verified, and any
        // other result shows a failure box.
        if (!(loginResult == UIFunctions.LoginReturn.noPinPad || loginResult == UIFunctions.LoginReturn.pinInputCanceled))
        {
          if (myCard.Connected)
          {
            if (loginResult == UIFunctions.LoginReturn.success)
            {
              PinEntered();
              this.PinVerified = true;
              return true;
            }
            else if (loginResult != UIFunctions.LoginReturn.reset)
            {

              MessageBox.Show("Login fehlgeschlagen");
              return false;
            }
          }
        }
        return false;
      }
    }

    private delegate void closePinPadDialogDelegate(IAsyncResult ar);

    private delegate UIFunctions.LoginReturn doPinLoginDelegate(byte bPinID, string sPinName, SmartCard myCard, int iMinLen, int iMaxLen, bool UsePinPad, string ConfigPath, bool DigitsOnly, out PinRuleReturnValue retVal);

    private void closePinPadDialog(IAsyncResult ar)
    {
      if (this.PinPadDialog != null)
      {
        if (PinPadDialog.InvokeRequired)
        {
          PinPadDialog.Invoke(new System.Windows.Forms.MethodInvoker(PinPadDialog.Close));
        }
        else
        {
          PinPadDialog.Close();
        }
      }
    }

    /// <summary>
    /// A global PinEntered event marks this PIN verified when its PIN parameter equals the id in
    /// two-digit hex, e.g. 0x03 as "03" or 0x1A as "1A"; any card status change clears
    /// verification.
    /// </summary>
    public override void GlobalCardControlEvent(GlobalCardControlArgs args)
    {
      if (args == null) return;
      if (args.Event == ControlCode.PinEntered)
      {
        string globalPin = args.Params.Get("GLOBALPIN");
        string eventPinID = args.Params.Get("PIN");
        if (globalPin.ToUpper() == "TRUE" && eventPinID == this.pinID.ToString("X2"))
        {
          this.PinVerified = true;
        }
      }
      else if (args.Event == ControlCode.CardStatusChanged)
      {
        PinVerified = false;
      }
    }

    /// <summary>
    /// Announces the login through GlobalCardControl with the id in the same two-digit hex format
    /// that GlobalCardControlEvent compares against.
    /// </summary>
    public void PinEntered()
    {
      throwGlobalCardControl(this, GlobalCardControlArgs.PinLogin(this.Name, myCard.Reader, "", this.pinID.ToString("X2"), pinName, true));
    }
  }
}
