/*
 * Displays a smart card's details and the retry state of one PIN and its PUK, with buttons to
 * change, activate, unlock, FBZ-reset or enter that PIN. The constructor takes the PIN/PUK IDs
 * from the configured pin list, and each tab switch replaces them. Assigning Card triggers
 * updateUI, which relabels the buttons and then runs setCard and setPin on the UI thread. Every
 * click handler calls a UIFunctions dialog for the current myPinID, reports the outcome in a
 * message box and calls updateUI again. The card number held in myCardInfo is shared state: every
 * PIN name lookup passes it to getPinName, so it has to be filled before the labels are built.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using HBASMC.Properties;
using libSmartCard;
using libSmartCard.UI;
using libSmartCard.Utility;

namespace HBASMC;

/// <summary>
/// The language source and the pin configuration are needed at construction; the card arrives later
/// through the write-only Card property.
/// </summary>
public class ucManageCard : UserControl
{
    /// <summary>
    /// Severity of a PIN or PUK status line, passed only to setPinInfo and setPukInfo to pick the
    /// emblem.
    /// </summary>
    private enum pinstate
    {
        OK,
        Warning,
        Locked
    }

    /// <summary>
    /// The card as handed in. Null-checked by setCard and setPin, but not by the click handlers.
    /// </summary>
    private SmartCard myCard;

    /// <summary>
    /// Set only when the card's runtime type is exactly SmartCard_HBA_Base. While it is null,
    /// updateUI returns at once.
    /// </summary>
    private SmartCard_HBA_Base myHBACard;

    /// <summary>
    /// Localisation source. Button labels and the status prefixes come from getOrNot, and the
    /// failure reasons in the click handlers come from get.
    /// </summary>
    private mL myLanguage;

    /// <summary>
    /// Configured pin list, read in the constructor and again on every tab switch to set myPinID
    /// and myPukID.
    /// </summary>
    private GlobalPins myGlobals;

    /// <summary>
    /// The starting values 1 and 2 stay in effect only when the constructor finds no pins.
    /// Otherwise they are overwritten from GlobalPins.
    /// </summary>
    private byte myPinID = 1;

    /// <summary>
    /// PUK reference, used only by the getPinStatus call in setPin. The unlock dialogs receive
    /// myPinID and ask for the PUK by its displayed name.
    /// </summary>
    private byte myPukID = 2;

    private IContainer components;

    private Panel metroPanel1;

    /// <summary>
    /// PUK status line. setPin hides it while the PIN is a null PIN or no PUK is found.
    /// </summary>
    private ucPinInfo myPukInfo;

    private ucPinInfo myPinInfo;

    /// <summary>
    /// Besides showing card data, its CardNumber is the key that every getPinName call in this
    /// control passes.
    /// </summary>
    private ucCardInfo myCardInfo;

    private Button bPinReset;

    /// <summary>
    /// Shares bPinChange_Click with bPinChange2. Its Tag, set by setPin, switches the handler
    /// between transport activation and a normal change.
    /// </summary>
    private Button bPinChange;

    /// <summary>
    /// The selected tab decides which pin pair myPinID and myPukID hold: tab 0 holds the first pair
    /// and tab 1 the second.
    /// </summary>
    private TabControl metroTabControlPins;

    private TabPage mTabPage1;

    private TabPage mTabPage2;

    private Button bPinChange2;

    private Button bPinReset2;

    private FlowLayoutPanel flowLayoutPanel2;

    private FlowLayoutPanel flowLayoutPanel1;

    /// <summary>
    /// Tagged "FBZ" in InitializeComponent, which is how bPinReset_Click tells it apart from the
    /// plain unlock buttons.
    /// </summary>
    private Button bPinFBZReset;

    private Button bEnterPin;

    private Button bPinEnter2;

    /// <summary>
    /// Assigning a card refreshes the whole control. A derived card type is not kept as myHBACard,
    /// so the display stays unchanged.
    /// </summary>
    public SmartCard Card
    {
        // Write-only. Inside the control the card is read back only from myCard and myHBACard.
        set
        {
            // The value must not be null, because GetType is called on it right after this
            // assignment.
            myCard = value;
            // The comparison is on the exact type, not "is". A subclass of SmartCard_HBA_Base does
            // not match.
            if (myCard.GetType() == typeof(SmartCard_HBA_Base))
            {
                myHBACard = (SmartCard_HBA_Base)myCard;
                // Emptied, so updateUI reads the number of the card now set.
                myCardInfo.CardNumber = "";
            }
            // Refreshes at once, so the labels and counters reflect the card as soon as it is
            // assigned. While no HBA card has ever been held, this call changes nothing.
            updateUI();
        }
    }

    /// <summary>
    /// Localized prefix placed before the PIN retry count in setPin.
    /// </summary>
    private string FBZString => myLanguage.getOrNot("fbz");

    /// <summary>
    /// Localized prefix placed before the PUK retry count in setPin.
    /// </summary>
    public string UseCountString => myLanguage.getOrNot("usecount");

    /// <summary>
    /// Localized text appended after the PIN name when the card reports a null PIN.
    /// </summary>
    public string NullPINString => myLanguage.getOrNot("nullpin");

    /// <summary>
    /// Write-only pass-through to the info panel, used only by setCard, as are ReaderName and
    /// CardType below.
    /// </summary>
    private string CardNumber
    {
        set
        {
            myCardInfo.CardNumber = value;
        }
    }

    private string ReaderName
    {
        set
        {
            myCardInfo.ReaderName = value;
        }
    }

    private string CardType
    {
        set
        {
            myCardInfo.CardType = value;
        }
    }

    /// <summary>
    /// Pins are read in pairs, PIN then PUK. Entries 0/1 belong to the first tab and entries 2/3 to
    /// the second.
    /// </summary>
    public ucManageCard(mL language, GlobalPins Globals)
    {
        // Builds the child controls first, because the tab removal and tab selection below need
        // them to exist.
        InitializeComponent();
        myLanguage = language;
        myGlobals = Globals;
        // With no pins configured the tabs are hidden and the default IDs 1/2 remain.
        if (Globals.Pins.Count == 0)
        {
            // Hiding the tabs makes every action button unreachable, while the info panel and
            // status lines still show after a card is set.
            metroTabControlPins.Visible = false;
            return;
        }
        // Two or fewer pins leave only one pair, so the second tab is removed. After this,
        // SelectedIndexChanged can only pick index 0. Index 1 would read Pins[2] and Pins[3].
        if (myGlobals.Pins.Count <= 2)
        {
            metroTabControlPins.TabPages.RemoveAt(1);
        }
        metroTabControlPins.Visible = true;
        // Pins[1] is read as soon as the list is non-empty, so a configured list must hold at
        // least two entries.
        myPinID = myGlobals.Pins[0].IDAsByte;
        myPukID = myGlobals.Pins[1].IDAsByte;
        // The designer selects tab 1, so this switch raises SelectedIndexChanged. At this point
        // myHBACard is still null, and the updateUI it triggers returns early.
        metroTabControlPins.SelectedIndex = 0;
    }

    private void ucManageCard_Load(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Relabels the buttons and tab captions for the current card, then refreshes card info and the
    /// PIN state. Returns without changes unless an HBA card is set.
    /// </summary>
    private void updateUI()
    {
        if (myHBACard == null)
        {
            return;
        }
        // The wait cursor is set on this control, so it shows while the pointer is over the
        // control during the card reads below.
        base.Cursor = Cursors.WaitCursor;
        // The card number is fetched only while the field is empty. The designer initialises it to
        // "", so the first call reads it from the card. The later lookups here pass this number to
        // getPinName.
        if (myCardInfo.CardNumber == "")
        {
            myCardInfo.CardNumber = myHBACard.getCardNumber();
        }
        // In every label "%%%" in the localized text is replaced by the PIN name.
        bPinChange.Text = myLanguage.getOrNot("pin_change").Replace("%%%", myHBACard.getPinName(myCardInfo.CardNumber, "D27600014601", false));
        // Each label makes its own getPinName call with the same card number and the first tab's
        // reference string.
        bPinReset.Text = myLanguage.getOrNot("pin_unlock").Replace("%%%", myHBACard.getPinName(myCardInfo.CardNumber, "D27600014601", false));
        bEnterPin.Text = myLanguage.getOrNot("pin_enter").Replace("%%%", myHBACard.getPinName(myCardInfo.CardNumber, "D27600014601", false));
        bPinFBZReset.Text = myLanguage.getOrNot("pin_fbzreset").Replace("%%%", myHBACard.getPinName(myCardInfo.CardNumber, "D27600014601", false));
        // The second tab's buttons take their names from the other reference string. bPinEnter2
        // keeps its designer text.
        bPinChange2.Text = myLanguage.getOrNot("pin_change").Replace("%%%", myHBACard.getPinName(myCardInfo.CardNumber, "D27600006601", false));
        bPinReset2.Text = myLanguage.getOrNot("pin_unlock").Replace("%%%", myHBACard.getPinName(myCardInfo.CardNumber, "D27600006601", false));
        // Index 0 exists in every case, because the constructor only ever removes index 1.
        metroTabControlPins.TabPages[0].Text = myHBACard.getPinName(myCardInfo.CardNumber, "D27600014601", false);
        // The second caption is set only when the second tab survived the constructor.
        if (metroTabControlPins.TabPages.Count > 1)
        {
            metroTabControlPins.TabPages[1].Text = myHBACard.getPinName(myCardInfo.CardNumber, "D27600006601", false);
        }
        // setCardInfo runs before setPinChange, so the card number that setCard writes is the one
        // read by setPin's getPinName calls.
        setCardInfo();
        setPinChange();
        base.Cursor = Cursors.Default;
    }

    /// <summary>
    /// Uses myCard rather than myHBACard, so any card type fills in the info panel. This overwrites
    /// the card number set in updateUI.
    /// </summary>
    private void setCard()
    {
        if (myCard == null)
        {
            CardNumber = "keine Karte gefunden";
            ReaderName = "---";
            CardType = "";
        }
        else
        {
            // These three card reads can throw. Any exception reaches setCardInfo, which reports
            // it in a message box.
            CardNumber = myCard.getCardNumber();
            ReaderName = myCard.Reader;
            CardType = myCard.getCardType();
        }
    }

    /// <summary>
    /// Marshals to the UI thread when called from another thread. Any failure is shown in a message
    /// box instead of propagating.
    /// </summary>
    private void setCardInfo()
    {
        try
        {
            // Invoke waits until setCard has run on the UI thread, so updateUI continues only
            // after the panel is filled. An exception from the delegate is rethrown here and
            // caught below.
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate
                {
                    setCard();
                });
            }
            else
            {
                setCard();
            }
        }
        catch (Exception ex)
        {
            // Only the message text is shown. After it, updateUI still goes on to setPinChange.
            MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// Warning shows the yellow emblem and Locked the red one. Every other state, including OK,
    /// shows the default emblem.
    /// </summary>
    private void setPinInfo(string text, pinstate p)
    {
        myPinInfo.Text = text;
        switch (p)
        {
            case pinstate.Warning:
                myPinInfo.Icon = Resources.emblem_important_yellow;
                break;
            case pinstate.Locked:
                myPinInfo.Icon = Resources.emblem_important_red;
                break;
            default:
                myPinInfo.Icon = Resources.emblem_default;
                break;
        }
    }

    /// <summary>
    /// Same emblem mapping as setPinInfo, applied to the PUK status line.
    /// </summary>
    private void setPukInfo(string text, pinstate p)
    {
        myPukInfo.Text = text;
        switch (p)
        {
            case pinstate.Warning:
                myPukInfo.Icon = Resources.emblem_important_yellow;
                break;
            case pinstate.Locked:
                myPukInfo.Icon = Resources.emblem_important_red;
                break;
            default:
                myPukInfo.Icon = Resources.emblem_default;
                break;
        }
    }

    /// <summary>
    /// Sets the counters and decides which buttons are shown and enabled. The choice depends on the
    /// PIN being absent, a null PIN, locked, or usable.
    /// </summary>
    private void setPin()
    {
        if (myCard == null)
        {
            // With no card, only the PIN line and bPinChange are touched. The other buttons keep
            // their last state.
            setPinInfo("---", pinstate.Locked);
            bPinChange.Enabled = false;
            return;
        }
        // Both statuses are read up front. The PUK status is used only in the branches where the
        // PIN is not a null PIN.
        PinStatus pinStatus = myCard.getPinStatus(myPinID);
        PinStatus pukStatus = myCard.getPinStatus(myPukID);
        // These locals let the shared state logic at the end of the method work on whichever tab's
        // buttons the ID selected.
        Button resetButton = null;
        Button changeButton = null;
        Button fbzResetButton = null;
        // Only IDs 1 and 129 pick a set of buttons. For any other ID the buttons stay null and the
        // method returns at the check below without touching them.
        if (myPinID == 1)
        {
            resetButton = bPinReset;
            changeButton = bPinChange;
            fbzResetButton = bPinFBZReset;
            if (pinStatus.NullPin)
            {
                setPinInfo(myHBACard.getPinName(myCardInfo.CardNumber, "D27600014601", false) + ": " + NullPINString, pinstate.Locked);
                // updateUI sets the normal change label just before this runs, so the transport
                // label lasts only while the card keeps reporting a null PIN.
                changeButton.Text = myLanguage.getOrNot("pin_transport").Replace("%%%", myHBACard.getPinName(myCardInfo.CardNumber, "D27600014601", false));
                myPukInfo.Visible = false;
            }
            else
            {
                myPukInfo.Visible = true;
                if (pukStatus.Found)
                {
                    // true selects the PUK name. A PUK count above 1 is OK; 1 or 0 shows the
                    // warning emblem, out of 10.
                    setPukInfo(myHBACard.getPinName(myCardInfo.CardNumber, "D27600014601", true) + ": " + UseCountString + " " + pukStatus.RetryCount + "/10", (pukStatus.RetryCount > 1) ? pinstate.OK : pinstate.Warning);
                    myPukInfo.Visible = true;
                }
                else
                {
                    myPukInfo.Visible = false;
                }
                // A PIN count above 1 is OK. For example, 1 of 3 remaining shows yellow.
                setPinInfo(myHBACard.getPinName(myCardInfo.CardNumber, "D27600014601", false) + ": " + FBZString + " " + pinStatus.RetryCount + "/3", (pinStatus.RetryCount > 1) ? pinstate.OK : pinstate.Warning);
            }
        }
        else if (myPinID == 129)
        {
            resetButton = bPinReset2;
            changeButton = bPinChange2;
            // The second tab has no FBZ reset button, so fbzResetButton stays null there and every
            // use of it is guarded.
            fbzResetButton = null;
            if (pinStatus.NullPin)
            {
                setPinInfo(myHBACard.getPinName(myCardInfo.CardNumber, "D27600006601", false) + ": " + NullPINString, pinstate.Locked);
                changeButton.Text = myLanguage.getOrNot("pin_transport").Replace("%%%", myHBACard.getPinName(myCardInfo.CardNumber, "D27600006601", false));
                myPukInfo.Visible = false;
            }
            else
            {
                // Unlike the first tab, this branch makes the PUK line visible only when the PUK
                // is found.
                if (pukStatus.Found)
                {
                    myPukInfo.Visible = true;
                    setPukInfo(myHBACard.getPinName(myCardInfo.CardNumber, "D27600006601", true) + ": " + UseCountString + " " + pukStatus.RetryCount + "/10", (pukStatus.RetryCount > 1) ? pinstate.OK : pinstate.Warning);
                }
                else
                {
                    myPukInfo.Visible = false;
                }
                setPinInfo(myHBACard.getPinName(myCardInfo.CardNumber, "D27600006601", false) + ": " + FBZString + " " + pinStatus.RetryCount + "/3", (pinStatus.RetryCount > 1) ? pinstate.OK : pinstate.Warning);
            }
        }
        if (changeButton == null || resetButton == null)
        {
            return;
        }
        // This is checked before NullPin and Locked, so a PIN that is not found hides both buttons
        // whatever those flags say.
        if (!pinStatus.Found)
        {
            // The unlock label text is reused as the PIN status line, shown with the red emblem.
            setPinInfo(myLanguage.getOrNot("pin_unlock").Replace("%%%", myHBACard.getPinName(myCardInfo.CardNumber, myPinID == 129 ? "D27600006601" : "D27600014601", false)), pinstate.Locked);
            resetButton.Enabled = false;
            resetButton.Visible = false;
            changeButton.Enabled = false;
            changeButton.Visible = false;
            if (myPinID == 1)
            {
                bEnterPin.Visible = false;
            }
            else if (myPinID == 129)
            {
                bPinEnter2.Visible = false;
            }
        }
        else if (pinStatus.NullPin)
        {
            changeButton.Enabled = true;
            // This tag sends the next click on this button into the transport activation path of
            // bPinChange_Click.
            changeButton.Tag = "NULLPIN";
            resetButton.Enabled = false;
            resetButton.Visible = false;
            if (fbzResetButton != null)
            {
                fbzResetButton.Visible = false;
                fbzResetButton.Enabled = false;
            }
            if (myPinID == 1)
            {
                bEnterPin.Visible = false;
            }
            else if (myPinID == 129)
            {
                bPinEnter2.Visible = false;
            }
        }
        else if (pinStatus.Locked)
        {
            // A locked PIN offers unlock and, on the first tab, the FBZ reset. It hides change and
            // login.
            resetButton.Enabled = true;
            resetButton.Visible = true;
            if (fbzResetButton != null)
            {
                fbzResetButton.Enabled = true;
                fbzResetButton.Visible = true;
            }
            changeButton.Enabled = false;
            changeButton.Visible = false;
            if (myPinID == 1)
            {
                bEnterPin.Visible = false;
            }
            else if (myPinID == 129)
            {
                bPinEnter2.Visible = false;
            }
        }
        else
        {
            // For a usable PIN only the change button is offered, and both login buttons are
            // hidden whichever tab is active.
            resetButton.Enabled = false;
            resetButton.Visible = false;
            changeButton.Enabled = true;
            // The tag is cleared so that, once activated, the button performs a normal change.
            changeButton.Tag = null;
            changeButton.Visible = true;
            bEnterPin.Visible = false;
            bPinEnter2.Visible = false;
            if (fbzResetButton != null)
            {
                fbzResetButton.Enabled = false;
                fbzResetButton.Visible = false;
            }
        }
    }

    /// <summary>
    /// Same marshal-and-report pattern as setCardInfo, applied to setPin. A failure here does not
    /// undo the card info already written.
    /// </summary>
    private void setPinChange()
    {
        try
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate
                {
                    setPin();
                });
            }
            else
            {
                setPin();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// The same handler serves both tabs. myPinID, not the clicked button, selects the PIN name.
    /// </summary>
    private void bPinChange_Click(object sender, EventArgs e)
    {
        // The tag is read from the clicked button, so each tab's change button follows the mode
        // that setPin last gave it.
        if (((Button)sender).Tag != null && ((Button)sender).Tag.ToString() == "NULLPIN")
        {
            UIFunctions.LoginReturn result;
            PinRuleReturnValue ruleResult;
            // The two branches differ only in the reference string used for the displayed PIN
            // name. myPinID is passed to the dialog unchanged.
            if (myPinID == 129)
            {
                result = UIFunctions.doPinChange(myPinID, myHBACard.getPinName(myCardInfo.CardNumber, "D27600006601", false), myCard, 6, 8, false, "transport", null, true, out ruleResult);
            }
            else
            {
                result = UIFunctions.doPinChange(myPinID, myHBACard.getPinName(myCardInfo.CardNumber, "D27600014601", false), myCard, 6, 8, false, "transport", null, true, out ruleResult);
            }
            // Exit produces no message. Any result not listed in the switch gives an empty reason
            // line.
            if (result == UIFunctions.LoginReturn.OK)
            {
                MessageBox.Show("Aktivierung der Pin wurde durchgeführt.", "Erfolgreich", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else if (result != UIFunctions.LoginReturn.Exit)
            {
                string reason = "";
                switch (result)
                {
                    case UIFunctions.LoginReturn.OK:
                        break;
                    case UIFunctions.LoginReturn.WrongPin:
                        reason = myLanguage.get("WrongTry");
                        break;
                    case UIFunctions.LoginReturn.PinLocked:
                        reason = myLanguage.get("locked");
                        break;
                    case UIFunctions.LoginReturn.CardRemoved:
                        reason = myLanguage.get("CardRemoved");
                        break;
                    case UIFunctions.LoginReturn.IDP_Connection_Error:
                        reason = myLanguage.get("ConnError");
                        break;
                    case UIFunctions.LoginReturn.PinVerifyError:
                        reason = myLanguage.get("PinVerifyError");
                        break;
                }
                MessageBox.Show("Aktivierung der Pin ist fehlgeschlagen. " + Environment.NewLine + reason, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
        else
        {
            // This overload returns a tuple instead of using an out parameter, and only Item1 is
            // examined.
            Tuple<UIFunctions.LoginReturn, PinRuleReturnValue> changeResult;
            if (myPinID == 129)
            {
                changeResult = UIFunctions.doPinChange(myPinID, myHBACard.getPinName(myCardInfo.CardNumber, "D27600006601", false), myCard, 6, 8, false, null, true);
            }
            else
            {
                changeResult = UIFunctions.doPinChange(myPinID, myHBACard.getPinName(myCardInfo.CardNumber, "D27600014601", false), myCard, 6, 8, false, null, true);
            }
            if (changeResult.Item1 == UIFunctions.LoginReturn.OK)
            {
                MessageBox.Show("Änderung der Pin wurde durchgeführt.", "Erfolgreich", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else if (changeResult.Item1 != UIFunctions.LoginReturn.Exit)
            {
                string reason = "";
                switch (changeResult.Item1)
                {
                    case UIFunctions.LoginReturn.OK:
                        break;
                    case UIFunctions.LoginReturn.WrongPin:
                        reason = myLanguage.get("WrongTry");
                        break;
                    case UIFunctions.LoginReturn.PinLocked:
                        reason = myLanguage.get("locked");
                        break;
                    case UIFunctions.LoginReturn.CardRemoved:
                        reason = myLanguage.get("CardRemoved");
                        break;
                    case UIFunctions.LoginReturn.IDP_Connection_Error:
                        reason = myLanguage.get("ConnError");
                        break;
                    case UIFunctions.LoginReturn.PinVerifyError:
                        reason = myLanguage.get("PinVerifyError");
                        break;
                }
                MessageBox.Show("Ändern der Pin ist fehlgeschlagen. " + Environment.NewLine + reason, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
        // Runs after every outcome so the retry counters and button states reflect the card.
        updateUI();
    }

    /// <summary>
    /// Serves bPinReset, bPinReset2 and bPinFBZReset, which InitializeComponent all wire to this
    /// handler.
    /// </summary>
    private void bPinReset_Click(object sender, EventArgs e)
    {
        UIFunctions.LoginReturn resetResult = UIFunctions.LoginReturn.Exit;
        // Only bPinFBZReset carries the "FBZ" tag among this handler's buttons, so fbzReset is
        // false for the two unlock buttons.
        bool fbzReset = ((Button)sender).Tag != null && ((Button)sender).Tag.ToString() == "FBZ";
        if (myPinID == 1)
        {
            // Passes the PIN name and then the PUK name, and repeats the tab's reference string as
            // the last argument. Only Item1 of the returned tuple is kept.
            resetResult = UIFunctions.doPinResetHBA(myPinID, myHBACard.getPinName(myCardInfo.CardNumber, "D27600014601", false), myHBACard.getPinName(myCardInfo.CardNumber, "D27600014601", true), myCard, 6, 8, 6, 8, false, null, true, fbzReset, "D27600014601").Item1;
        }
        else if (myPinID == 129)
        {
            resetResult = UIFunctions.doPinResetHBA(myPinID, myHBACard.getPinName(myCardInfo.CardNumber, "D27600006601", false), myHBACard.getPinName(myCardInfo.CardNumber, "D27600006601", true), myCard, 6, 8, 6, 8, false, null, true, fbzReset, "D27600006601").Item1;
        }
        // resetResult stays Exit for IDs other than 1 and 129, so no message is shown then.
        if (resetResult == UIFunctions.LoginReturn.OK)
        {
            MessageBox.Show("Freischalten der Pin wurde durchgeführt.", "Erfolgreich", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        else if (resetResult != UIFunctions.LoginReturn.Exit)
        {
            string reason = string.Empty;
            switch (resetResult)
            {
                case UIFunctions.LoginReturn.OK:
                    break;
                case UIFunctions.LoginReturn.WrongPin:
                    reason = myLanguage.get("WrongTry");
                    break;
                case UIFunctions.LoginReturn.PinLocked:
                    reason = myLanguage.get("locked");
                    break;
                case UIFunctions.LoginReturn.CardRemoved:
                    reason = myLanguage.get("CardRemoved");
                    break;
                case UIFunctions.LoginReturn.IDP_Connection_Error:
                    reason = myLanguage.get("ConnError");
                    break;
                case UIFunctions.LoginReturn.PinVerifyError:
                    reason = myLanguage.get("PinVerifyError");
                    break;
            }
            MessageBox.Show("Freischalten der Pin ist fehlgeschlagen. Der Grund war:" + Environment.NewLine + reason, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        updateUI();
    }

    /// <summary>
    /// Index 0 maps to the first pin pair and any other index to the second. The second pair needs
    /// Pins to hold four entries.
    /// </summary>
    private void metroTabControlPins_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (metroTabControlPins.SelectedIndex == 0)
        {
            myPinID = myGlobals.Pins[0].IDAsByte;
            myPukID = myGlobals.Pins[1].IDAsByte;
        }
        else
        {
            myPinID = myGlobals.Pins[2].IDAsByte;
            myPukID = myGlobals.Pins[3].IDAsByte;
        }
        // Refreshes so that the button labels, captions and counters follow the newly selected
        // pair.
        updateUI();
    }

    /// <summary>
    /// Serves bEnterPin directly and bPinEnter2 through its own handler.
    /// </summary>
    private void bEnterPin_Click(object sender, EventArgs e)
    {
        // Unlike the other handlers, every non-OK result shows the failure message here, including
        // Exit and the case where no ID matched.
        UIFunctions.LoginReturn loginResult = UIFunctions.LoginReturn.Exit;
        if (myPinID == 1)
        {
            // Only Item1 is used. A failed login shows no reason, unlike the change and unlock
            // failures.
            loginResult = UIFunctions.doPinLogin(myPinID, myHBACard.getPinName(myCardInfo.CardNumber, "D27600014601", false), myCard, 6, 8, null, true).Item1;
        }
        else if (myPinID == 129)
        {
            loginResult = UIFunctions.doPinLogin(myPinID, myHBACard.getPinName(myCardInfo.CardNumber, "D27600006601", false), myCard, 6, 8, null, true).Item1;
        }
        if (loginResult == UIFunctions.LoginReturn.OK)
        {
            MessageBox.Show("Login mit Pin wurde durchgeführt.", "Erfolgreich", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        else
        {
            MessageBox.Show("Login nicht erfolgreich.", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        updateUI();
    }

    private void metroTabControlPins_DrawItem(object sender, DrawItemEventArgs e)
    {
    }

    /// <summary>
    /// Shares the login logic. The PIN used still comes from myPinID, which the selected tab sets.
    /// </summary>
    private void bPinEnter2_Click(object sender, EventArgs e)
    {
        bEnterPin_Click(sender, e);
    }

    /// <summary>
    /// Disposes the designer container when disposing. base.Dispose disposes the child controls
    /// held in Controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout: the tab control with both pages on the left, and the info panel and
    /// PIN/PUK status lines on the right. It also sets the "FBZ" tags that bPinReset_Click reads,
    /// wires every event handler, and initialises CardNumber to the empty string that updateUI
    /// tests for.
    /// </summary>
    private void InitializeComponent()
    {
        this.metroPanel1 = new System.Windows.Forms.Panel();
        this.metroTabControlPins = new System.Windows.Forms.TabControl();
        this.mTabPage1 = new System.Windows.Forms.TabPage();
        this.flowLayoutPanel2 = new System.Windows.Forms.FlowLayoutPanel();
        this.bPinChange = new System.Windows.Forms.Button();
        this.bPinReset = new System.Windows.Forms.Button();
        this.bPinFBZReset = new System.Windows.Forms.Button();
        this.bEnterPin = new System.Windows.Forms.Button();
        this.mTabPage2 = new System.Windows.Forms.TabPage();
        this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
        this.bPinChange2 = new System.Windows.Forms.Button();
        this.bPinReset2 = new System.Windows.Forms.Button();
        this.bPinEnter2 = new System.Windows.Forms.Button();
        this.myPukInfo = new HBASMC.ucPinInfo();
        this.myPinInfo = new HBASMC.ucPinInfo();
        this.myCardInfo = new HBASMC.ucCardInfo();
        this.metroPanel1.SuspendLayout();
        this.metroTabControlPins.SuspendLayout();
        this.mTabPage1.SuspendLayout();
        this.flowLayoutPanel2.SuspendLayout();
        this.mTabPage2.SuspendLayout();
        this.flowLayoutPanel1.SuspendLayout();
        base.SuspendLayout();
        this.metroPanel1.BackColor = System.Drawing.Color.White;
        this.metroPanel1.Controls.Add(this.metroTabControlPins);
        this.metroPanel1.Controls.Add(this.myPukInfo);
        this.metroPanel1.Controls.Add(this.myPinInfo);
        this.metroPanel1.Controls.Add(this.myCardInfo);
        this.metroPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.metroPanel1.Location = new System.Drawing.Point(0, 0);
        this.metroPanel1.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.metroPanel1.Name = "metroPanel1";
        this.metroPanel1.Size = new System.Drawing.Size(748, 283);
        this.metroPanel1.TabIndex = 33;
        this.metroTabControlPins.Controls.Add(this.mTabPage1);
        this.metroTabControlPins.Controls.Add(this.mTabPage2);
        this.metroTabControlPins.Location = new System.Drawing.Point(4, 17);
        this.metroTabControlPins.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.metroTabControlPins.Multiline = true;
        this.metroTabControlPins.Name = "metroTabControlPins";
        this.metroTabControlPins.Padding = new System.Drawing.Point(6, 10);
        this.metroTabControlPins.SelectedIndex = 1;
        this.metroTabControlPins.Size = new System.Drawing.Size(345, 262);
        this.metroTabControlPins.TabIndex = 37;
        this.metroTabControlPins.DrawItem += new System.Windows.Forms.DrawItemEventHandler(metroTabControlPins_DrawItem);
        this.metroTabControlPins.SelectedIndexChanged += new System.EventHandler(metroTabControlPins_SelectedIndexChanged);
        this.mTabPage1.BackColor = System.Drawing.Color.Transparent;
        this.mTabPage1.Controls.Add(this.flowLayoutPanel2);
        this.mTabPage1.Location = new System.Drawing.Point(4, 38);
        this.mTabPage1.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.mTabPage1.Name = "mTabPage1";
        this.mTabPage1.Size = new System.Drawing.Size(337, 220);
        this.mTabPage1.TabIndex = 0;
        this.mTabPage1.Text = "metroTabPage1";
        this.flowLayoutPanel2.BackColor = System.Drawing.Color.White;
        this.flowLayoutPanel2.Controls.Add(this.bPinChange);
        this.flowLayoutPanel2.Controls.Add(this.bPinReset);
        this.flowLayoutPanel2.Controls.Add(this.bPinFBZReset);
        this.flowLayoutPanel2.Controls.Add(this.bEnterPin);
        this.flowLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
        this.flowLayoutPanel2.Location = new System.Drawing.Point(0, 0);
        this.flowLayoutPanel2.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.flowLayoutPanel2.Name = "flowLayoutPanel2";
        this.flowLayoutPanel2.Size = new System.Drawing.Size(337, 220);
        this.flowLayoutPanel2.TabIndex = 4;
        this.bPinChange.BackColor = System.Drawing.Color.SteelBlue;
        this.bPinChange.ForeColor = System.Drawing.Color.White;
        this.bPinChange.Location = new System.Drawing.Point(4, 3);
        this.bPinChange.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.bPinChange.Name = "bPinChange";
        this.bPinChange.Size = new System.Drawing.Size(149, 98);
        this.bPinChange.TabIndex = 2;
        this.bPinChange.Text = "PIN ändern";
        this.bPinChange.UseVisualStyleBackColor = false;
        this.bPinChange.Click += new System.EventHandler(bPinChange_Click);
        this.bPinReset.BackColor = System.Drawing.Color.SteelBlue;
        this.bPinReset.ForeColor = System.Drawing.Color.White;
        this.bPinReset.Location = new System.Drawing.Point(161, 3);
        this.bPinReset.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.bPinReset.Name = "bPinReset";
        this.bPinReset.Size = new System.Drawing.Size(149, 98);
        this.bPinReset.TabIndex = 3;
        this.bPinReset.Text = "PIN freischalten";
        this.bPinReset.UseVisualStyleBackColor = false;
        this.bPinReset.Click += new System.EventHandler(bPinReset_Click);
        this.bPinFBZReset.BackColor = System.Drawing.Color.SteelBlue;
        this.bPinFBZReset.ForeColor = System.Drawing.Color.White;
        this.bPinFBZReset.Location = new System.Drawing.Point(4, 107);
        this.bPinFBZReset.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.bPinFBZReset.Name = "bPinFBZReset";
        this.bPinFBZReset.Size = new System.Drawing.Size(149, 98);
        this.bPinFBZReset.TabIndex = 4;
        this.bPinFBZReset.Tag = "FBZ";
        this.bPinFBZReset.Text = "FBZ zurücksetzten";
        this.bPinFBZReset.UseVisualStyleBackColor = false;
        this.bPinFBZReset.Click += new System.EventHandler(bPinReset_Click);
        this.bEnterPin.BackColor = System.Drawing.Color.SteelBlue;
        this.bEnterPin.ForeColor = System.Drawing.Color.White;
        this.bEnterPin.Location = new System.Drawing.Point(161, 107);
        this.bEnterPin.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.bEnterPin.Name = "bEnterPin";
        this.bEnterPin.Size = new System.Drawing.Size(149, 98);
        this.bEnterPin.TabIndex = 5;
        this.bEnterPin.Tag = "FBZ";
        this.bEnterPin.Text = "PIN eingeben";
        this.bEnterPin.UseVisualStyleBackColor = false;
        this.bEnterPin.Click += new System.EventHandler(bEnterPin_Click);
        this.mTabPage2.BackColor = System.Drawing.Color.Transparent;
        this.mTabPage2.Controls.Add(this.flowLayoutPanel1);
        this.mTabPage2.Location = new System.Drawing.Point(4, 38);
        this.mTabPage2.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.mTabPage2.Name = "mTabPage2";
        this.mTabPage2.Size = new System.Drawing.Size(337, 220);
        this.mTabPage2.TabIndex = 1;
        this.mTabPage2.Text = "metroTabPage2";
        this.flowLayoutPanel1.BackColor = System.Drawing.Color.White;
        this.flowLayoutPanel1.Controls.Add(this.bPinChange2);
        this.flowLayoutPanel1.Controls.Add(this.bPinReset2);
        this.flowLayoutPanel1.Controls.Add(this.bPinEnter2);
        this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.flowLayoutPanel1.Location = new System.Drawing.Point(0, 0);
        this.flowLayoutPanel1.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.flowLayoutPanel1.Name = "flowLayoutPanel1";
        this.flowLayoutPanel1.Size = new System.Drawing.Size(337, 220);
        this.flowLayoutPanel1.TabIndex = 8;
        this.bPinChange2.BackColor = System.Drawing.Color.SteelBlue;
        this.bPinChange2.ForeColor = System.Drawing.Color.White;
        this.bPinChange2.Location = new System.Drawing.Point(4, 3);
        this.bPinChange2.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.bPinChange2.Name = "bPinChange2";
        this.bPinChange2.Size = new System.Drawing.Size(149, 98);
        this.bPinChange2.TabIndex = 6;
        this.bPinChange2.Text = "PIN ändern";
        this.bPinChange2.UseVisualStyleBackColor = false;
        this.bPinChange2.Click += new System.EventHandler(bPinChange_Click);
        this.bPinReset2.BackColor = System.Drawing.Color.SteelBlue;
        this.bPinReset2.ForeColor = System.Drawing.Color.White;
        this.bPinReset2.Location = new System.Drawing.Point(161, 3);
        this.bPinReset2.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.bPinReset2.Name = "bPinReset2";
        this.bPinReset2.Size = new System.Drawing.Size(149, 98);
        this.bPinReset2.TabIndex = 7;
        this.bPinReset2.Text = "PIN freischalten";
        this.bPinReset2.UseVisualStyleBackColor = false;
        this.bPinReset2.Click += new System.EventHandler(bPinReset_Click);
        this.bPinEnter2.BackColor = System.Drawing.Color.SteelBlue;
        this.bPinEnter2.ForeColor = System.Drawing.Color.White;
        this.bPinEnter2.Location = new System.Drawing.Point(4, 107);
        this.bPinEnter2.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.bPinEnter2.Name = "bPinEnter2";
        this.bPinEnter2.Size = new System.Drawing.Size(149, 98);
        this.bPinEnter2.TabIndex = 8;
        this.bPinEnter2.Tag = "FBZ";
        this.bPinEnter2.Text = "PIN eingeben";
        this.bPinEnter2.UseVisualStyleBackColor = false;
        this.bPinEnter2.Click += new System.EventHandler(bPinEnter2_Click);
        this.myPukInfo.AutoSize = true;
        this.myPukInfo.BackColor = System.Drawing.Color.White;
        this.myPukInfo.Location = new System.Drawing.Point(369, 227);
        this.myPukInfo.Margin = new System.Windows.Forms.Padding(5, 3, 5, 3);
        this.myPukInfo.Name = "myPukInfo";
        this.myPukInfo.Size = new System.Drawing.Size(350, 52);
        this.myPukInfo.TabIndex = 36;
        this.myPinInfo.AutoSize = true;
        this.myPinInfo.BackColor = System.Drawing.Color.White;
        this.myPinInfo.Location = new System.Drawing.Point(369, 173);
        this.myPinInfo.Margin = new System.Windows.Forms.Padding(5, 3, 5, 3);
        this.myPinInfo.Name = "myPinInfo";
        this.myPinInfo.Size = new System.Drawing.Size(350, 48);
        this.myPinInfo.TabIndex = 35;
        this.myCardInfo.CardNumber = "";
        this.myCardInfo.Location = new System.Drawing.Point(356, 17);
        this.myCardInfo.Margin = new System.Windows.Forms.Padding(5, 3, 5, 3);
        this.myCardInfo.Name = "myCardInfo";
        this.myCardInfo.Size = new System.Drawing.Size(392, 149);
        this.myCardInfo.TabIndex = 34;
        base.AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f);
        base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        base.Controls.Add(this.metroPanel1);
        base.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        base.Name = "ucManageCard";
        base.Size = new System.Drawing.Size(748, 283);
        base.Load += new System.EventHandler(ucManageCard_Load);
        this.metroPanel1.ResumeLayout(false);
        this.metroPanel1.PerformLayout();
        this.metroTabControlPins.ResumeLayout(false);
        this.mTabPage1.ResumeLayout(false);
        this.flowLayoutPanel2.ResumeLayout(false);
        this.mTabPage2.ResumeLayout(false);
        this.flowLayoutPanel1.ResumeLayout(false);
        base.ResumeLayout(false);
    }
}
