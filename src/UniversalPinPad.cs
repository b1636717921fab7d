/*
 * Contract and data shared by pinpad drivers: the enums for outcomes and transaction kinds, the
 * debug-log event arguments, the card-data holder and the abstract base class a driver implements.
 * The example and tests pass one PinpadDataClass by ref through ProcessCard, ProcessEMV and
 * GetEMVCardData in turn, and each call fills in more of its fields. LogMessage raises DebugLog
 * for the driver with a message and a one-character type.
 */
using System;
using System.Collections.Generic;

namespace PinPad.Common
{
    public enum PinPadProcessStatus { OK, Error, Timeout, MagStripe_Only, Fallback, Err_Card_Not_Supported }

    public enum TransactionType { CREDIT, DEBIT }

    public class DebugLogEventArgs : EventArgs
    {
        public string Message;
        /// <summary>
        /// The tests match 'C' for line traffic, 'I' for success notes and 'E' for failures.
        /// </summary>
        public char MessageType;

        public DebugLogEventArgs(string sMessage, char cMessageType)
        {
            Message = sMessage;
            MessageType = cMessageType;
        }
    }

    /// <summary>
    /// EMV tags by tag: a later value of the same tag replaces the earlier.
    /// </summary>
    public class EMVTagsClass : Dictionary<string, string>
    {
        /// <summary>
        /// Assigning through the indexer adds a missing key or overwrites an existing one, whereas
        /// Add would throw on a duplicate. Keys use the default ordinal comparer, so "9f02" and
        /// "9F02" are different tags.
        /// </summary>
        public void SetTag(string sTAG, string sValue)
        {
            this[sTAG] = sValue;
        }
    }

    public class PinpadDataClass
    {
        /// <summary>
        /// Every string field starts as "" rather than null, so callers can compare or concatenate
        /// fields without null checks.
        /// </summary>
        public string ApplicationID = "";
        public string ApplicationLabel = "";
        public string AuthRsp = "";
        public string CardHolderName = "";
        public string CID = "";
        public string EntryMode = "";
        public string ExpirationDate = "";
        public string Last4 = "";
        public string PAN = "";
        public string PANSequenceNumber = "";
        public string Prefix = "";
        public string ServiceCode = "";
        public bool SignatureRequired = false;
        public string Track1 = "";
        public string Track2 = "";
        public string TSI = "";
        public string TVR = "";
        public bool EMVTrans = false;
        public EMVTagsClass EMVTags = new EMVTagsClass();

        /// <summary>
        /// Resets every field to its initial value. EMVTags is emptied in place, not replaced, so
        /// any reference already held to it also sees it empty.
        /// </summary>
        public void Clear()
        {
            ApplicationID = ApplicationLabel = AuthRsp = CardHolderName = CID = EntryMode = ExpirationDate = "";
            Last4 = PAN = PANSequenceNumber = Prefix = ServiceCode = Track1 = Track2 = TSI = TVR = "";
            SignatureRequired = false;
            EMVTrans = false;
            EMVTags.Clear();
        }
    }

    /// <summary>
    /// What a point-of-sale program uses of any pinpad; each driver overrides the operations and reports through DebugLog.
    /// </summary>
    public abstract class UniversalPinPad
    {
        public event EventHandler<DebugLogEventArgs> DebugLog;

        protected void LogMessage(object sender, DebugLogEventArgs e)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the null check and the call cannot cause a null call; drivers may log from a
            // reader thread.
            EventHandler<DebugLogEventArgs> handler = DebugLog;
            if (handler != null) { handler(sender, e); }
        }

        public abstract bool Open(string PortName, string PortBaudRate, string PortDataBits, string PortParity, string PortStopBits);
        public abstract bool Close();
        public abstract bool Reset();
        /// <summary>
        /// The later lines default to null; the driver tests show null and empty lines are both
        /// left out of the prompt.
        /// </summary>
        public abstract bool SetIdlePrompt(string MessageLine1, string MessageLine2 = null, string MessageLine3 = null, string MessageLine4 = null, string MessageLine5 = null);
        public abstract bool ShowMessage(string Message);
        public abstract bool GetError(ref string ErrorCode, ref string ErrorMessage);
        public abstract PinPadProcessStatus ProcessCard(ref PinpadDataClass PinPadData);
        public abstract PinPadProcessStatus ProcessEMV(ref PinpadDataClass PinPadData, double Amount, double CashBackAmount, TransactionType TransType, int AcquirerRecord, int IssuerRecord, string CurrencyCode);
        public abstract PinPadProcessStatus GetEMVCardData(ref PinpadDataClass PinPadData, int TerminalDecisionValue);
    }
}
