using System;
using System.Windows.Forms;
using libPCSC;

namespace libSmartCard.UI
{
    /// <summary>
    /// PIN dialogs that talk to the card: login, change (with the current or the transport
    /// PIN) and unlock with the PUK.
    /// </summary>
    public static class UIFunctions
    {
        public enum LoginReturn
        {
            OK = 0,
            success = OK,
            WrongPin,
            PinLocked,
            CardRemoved,
            IDP_Connection_Error,
            PinVerifyError,
            /// <summary>The dialog was closed without input.</summary>
            Exit,
            noPinPad,
            pinInputCanceled,
            /// <summary>The card was reset while the PIN was entered.</summary>
            reset
        }

        /// <summary>Maps the card's answer to a PIN command.</summary>
        private static LoginReturn FromResponse(SmartCard card, CardResponse r)
        {
            if (r.Success) return LoginReturn.OK;
            if ((r.StatusWord & 0xFFF0) == 0x63C0) return (r.StatusWord & 0x0F) == 0 ? LoginReturn.PinLocked : LoginReturn.WrongPin;
            if (r.StatusWord == 0x6983) return LoginReturn.PinLocked;
            if (r.StatusWord == 0x6400) return LoginReturn.pinInputCanceled;
            if (r.StatusWord == 0x0000 && !card.Connected) return LoginReturn.CardRemoved;
            return LoginReturn.PinVerifyError;
        }

        private static byte[] Bytes(string pin) => HelperClass.StringToHexValues(pin);

        public static Tuple<LoginReturn, PinRuleReturnValue> doPinLogin(byte bPinID, string sPinName, SmartCard myCard, int iMinLen, int iMaxLen, string ConfigPath, bool DigitsOnly) =>
            doPinLogin(bPinID, sPinName, myCard, iMinLen, iMaxLen, false, ConfigPath, DigitsOnly);

        /// <summary>
        /// Asks for the PIN (on the pin pad when UsePinPad) and verifies it. ConfigPath is where
        /// the host keeps its configuration; the input rules come from the length bounds and
        /// DigitsOnly.
        /// </summary>
        public static Tuple<LoginReturn, PinRuleReturnValue> doPinLogin(byte bPinID, string sPinName, SmartCard myCard, int iMinLen, int iMaxLen, bool UsePinPad, string ConfigPath, bool DigitsOnly)
        {
            if (UsePinPad)
            {
                CardResponse pad = myCard.verifyPinPad(bPinID, iMinLen, iMaxLen);
                if (pad == null)
                    return Tuple.Create(LoginReturn.noPinPad, PinRuleReturnValue.OK);
                return Tuple.Create(FromResponse(myCard, pad), PinRuleReturnValue.OK);
            }
            using (PinDialog d = new PinDialog(sPinName + " eingeben", sPinName, null, iMinLen, iMaxLen, 0, 0, DigitsOnly))
            {
                if (d.ShowDialog() != DialogResult.OK)
                    return Tuple.Create(LoginReturn.pinInputCanceled, d.RuleResult);
                return Tuple.Create(FromResponse(myCard, myCard.verifyPin(bPinID, Bytes(d.tbOld.Text))), d.RuleResult);
            }
        }

        public static Tuple<LoginReturn, PinRuleReturnValue> doPinChange(byte bPinID, string sPinName, SmartCard myCard, int iMinLen, int iMaxLen, bool UsePinPad, string ConfigPath, bool DigitsOnly)
        {
            LoginReturn r = doPinChange(bPinID, sPinName, myCard, iMinLen, iMaxLen, UsePinPad, null, ConfigPath, DigitsOnly, out PinRuleReturnValue rule);
            return Tuple.Create(r, rule);
        }

        /// <summary>
        /// Asks for the current PIN (Mode "transport": the transport or null PIN) and the new PIN
        /// twice, then sends CHANGE REFERENCE DATA.
        /// </summary>
        public static LoginReturn doPinChange(byte bPinID, string sPinName, SmartCard myCard, int iMinLen, int iMaxLen, bool UsePinPad, string Mode, string ConfigPath, bool DigitsOnly, out PinRuleReturnValue RuleResult)
        {
            bool transport = Mode == "transport";
            string oldLabel = transport ? "Transport-PIN" : "Aktuelle " + sPinName;
            using (PinDialog d = new PinDialog(sPinName + (transport ? " aktivieren" : " ändern"), oldLabel, "Neue " + sPinName,
                transport ? 1 : iMinLen, transport ? 16 : iMaxLen, iMinLen, iMaxLen, DigitsOnly && !transport))
            {
                DialogResult dr = d.ShowDialog();
                RuleResult = d.RuleResult;
                if (dr != DialogResult.OK)
                    return LoginReturn.Exit;
                return FromResponse(myCard, myCard.changePin(bPinID, Bytes(d.tbOld.Text), Bytes(d.tbNew.Text)));
            }
        }

        /// <summary>
        /// Unlocks a PIN of the HBA application AID with its PUK: with a new PIN entered twice,
        /// or (OnlyResetCounter) by resetting the retry counter alone.
        /// </summary>
        public static Tuple<LoginReturn, PinRuleReturnValue> doPinResetHBA(byte bPinID, string sPinName, string sPukName, SmartCard myCard,
            int iPinMinLen, int iPinMaxLen, int iPukMinLen, int iPukMaxLen, bool UsePinPad, string ConfigPath, bool DigitsOnly, bool OnlyResetCounter, string AID)
        {
            using (PinDialog d = new PinDialog(sPinName + " entsperren", sPukName, OnlyResetCounter ? null : "Neue " + sPinName,
                iPukMinLen, iPukMaxLen, iPinMinLen, iPinMaxLen, DigitsOnly))
            {
                if (d.ShowDialog() != DialogResult.OK)
                    return Tuple.Create(LoginReturn.Exit, d.RuleResult);
                CardResponse sel = myCard.SelectApplicationbyAppID(AID);
                if (!sel.Success)
                    return Tuple.Create(FromResponse(myCard, sel), d.RuleResult);
                CardResponse r = myCard.resetPin(bPinID, Bytes(d.tbOld.Text), OnlyResetCounter ? null : Bytes(d.tbNew.Text));
                return Tuple.Create(FromResponse(myCard, r), d.RuleResult);
            }
        }
    }
}
