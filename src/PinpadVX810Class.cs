/*
 * Drives a serial card terminal through a send, acknowledge and reply exchange, and exposes the
 * results through the UniversalPinPad overrides. MessageFactory turns each request into hex text,
 * and PackMessage frames it with an opening byte, a closing byte and an XOR check byte before it
 * is written to the port. Received hex text arrives through the port's receive event and collects
 * in a shared buffer. UnPackMessage cuts that buffer into replies, writes reply fields into this
 * instance and queues one VX810Command per reply. Each request method resends its frame until an
 * ACK is dequeued, waits for its matching reply, and keeps a minimum gap between commands through
 * LastPinpadCommand.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System.IO.Ports;
using PinPad.Common;

namespace PinPad.VX810
{
    /// <summary>
    /// Results are kept in the fields below, so a caller reads whatever the most recently parsed
    /// reply set. The overrides fit a chip sale run as ProcessCard, then ProcessEMV, then
    /// GetEMVCardData. ProcessEMV copies fields that the amount reply fills, and GetEMVCardData
    /// reads tags after the certificate step. Error details from the last failing step stay in
    /// sLastResponseCode and sLastResponseMessage until the next request method blanks them.
    /// </summary>
    public class PinpadVX810Class : PinPad.Common.UniversalPinPad
    {
        /// <summary>
        /// Kinds of queued replies. ACK, NACK, ENQ and CancelButton come from single-byte replies.
        /// CardImageResponse comes from a frame matched on its first two bytes, and the remaining
        /// parsed kinds come from frames matched on a three-byte command code in UnPackMessage.
        /// NONE marks an unused slot in WaitForCommands and the empty VX810Command.
        /// </summary>
        public enum VX810CommandEnum { ACK=0,NACK=1,ENQ=2,POLL=3,
                                       Test = 4, Clear = 5, ShowMessage = 6, IdlePrompt = 7, WaitICCRemoval = 8, Reset = 9, GetCardData = 10, 
                                       ProcessAmount = 11, RiskManagement = 12, GetCardCertificate = 13, CompleteTrasaction = 14
                                       ,GETTLV = 15, ADDTLV = 16, CancelButton = 17, CardImageResponse = 18, CheckFallBack = 19, GetTableInfo = 20, GetTableRecord = 21
                                       , NONE = 22 }
        /// <summary>
        /// One parsed reply: its kind and a two-character code that the waiting methods compare
        /// against "00". Single-byte replies are queued with "00", so for them the code carries no
        /// device status.
        /// </summary>
        private class VX810Command
        {
            public VX810CommandEnum Command;
            public string ResponseCode;
            public VX810Command()
            {
                Command = VX810CommandEnum.NONE;
                ResponseCode = "";
            }
            public VX810Command(VX810CommandEnum _Command,string _RCode)
            {
                Command = _Command;
                ResponseCode = _RCode;
            }
        }
        /// <summary>
        /// Serial link. Its receive, send, open and close events are hooked in the constructor, and
        /// every request method writes its frame through WriteData.
        /// </summary>
        private PCComm.CommunicationManager ComPort;

        /// <summary>
        /// Upper bound on sends of one request frame. c_try starts at 1, and a method gives up once
        /// a failed attempt pushes c_try past this value, so the default of 5 allows five sends.
        /// </summary>
        public int nMaxComRetries = 5;

        /// <summary>
        /// An empty value or "00" means no error to GetError. Most request methods blank it on
        /// entry. It becomes "TO" when a wait runs out, and otherwise takes the device's code from
        /// a failing reply.
        /// </summary>
        public string sLastResponseCode = "";
        /// <summary>
        /// Text for sLastResponseCode, looked up in ResponseCodes. Codes missing from the table
        /// become "ERROR CODE:" followed by the code.
        /// </summary>
        public string sLastResponseMessage = "";

        #region "Public Variables

        /// <summary>
        /// Raw hex digits copied from a table info reply without conversion. GetTableInformation
        /// blanks it before sending, and GetTableInfo hands it to the caller.
        /// </summary>
        private string sTableInfo = "";
        /// <summary>
        /// sAID, sPref and sAppLabel are refilled from card data and amount replies. Each n...Len
        /// field holds the three-digit length read just before its value, counted in units of four
        /// hex digits of the reply body.
        /// </summary>
        public string sAID = "";
        private int nAIDLen = 0;
        private int nPrefLen = 0;
        public string sPref = "";
        private int nAppLabelLen = 0;
        public string sAppLabel = "";
        /// <summary>
        /// Service code through PAN sequence are filled by an amount reply. Service code, holder
        /// name, track 2, PAN and expiry are also filled by a swiped card image reply.
        /// </summary>
        private int nSvcCodeLen = 0;
        public string sSvcCode = "";
        private int nCHNameLen = 0;
        public string sCHName = "";
        /// <summary>
        /// Filled only by the card image reply, with leading and trailing '%' and '?' trimmed;
        /// ResetPinpad blanks it.
        /// </summary>
        public string sTRK1 = "";
        public string sTRK3 = "";
        private int nTRK2Len = 0;
        public string sTRK2 = "";
        private int nPANLen = 0;
        public string sPAN = "";
        private int nEDATELen = 0;
        public string sEDATE = "";
        private int nPANSeqLen = 0;
        public string sPANSeq = "";
        /// <summary>
        /// Number parsed from the final byte of an amount reply; -1 until such a reply succeeds or
        /// after a reset.
        /// </summary>
        public int nAuthStatus = -1;
        private int nTVRLen = 0;
        public string sTVR = "";
        private int nTSILen = 0;
        public string sTSI = "";
        private int nCIDLen = 0;
        public string sCID = "";
        private int nAuthRspLen = 0;
        public string sAuthRsp = "";
        /// <summary>
        /// Parsed from one byte of a risk management reply; -1 means not read. ProcessCard and
        /// ProcessEMV treat only the value 1 as signature required.
        /// </summary>
        public int nSignatureRequired = -1;

        /// <summary>
        /// Set only from the card image reply, and copied by both paths of ProcessCard.
        /// </summary>
        private string sLast4 = "";

        /// <summary>
        /// Parse cursor into the reply body, shared by the reply cases. Each case resets it to 6,
        /// just past the three-byte command code, before reading.
        /// </summary>
        private int nPos = 0;

        /// <summary>
        /// True only after GetCardData ends with a chip reply coded "00". WaitICCRemoval,
        /// ResetPinpad and the start of GetCardData clear it, and ProcessCard reads it to choose
        /// between the chip path and the swipe path.
        /// </summary>
        private bool bEMVTrans = false;

        /// <summary>
        /// Concatenated ten-digit result blocks from the end of a completion reply. ResetPinpad
        /// blanks it, and a successful completion reply rebuilds it.
        /// </summary>
        public string ScriptResults = "";

        #endregion
        #region "Overriden Mehtods"
        /// <summary>
        /// Applies the port settings and opens the port. Settings given to the second constructor
        /// are replaced here by these arguments.
        /// </summary>
        public override bool Open(string PortName, string PortBaudRate, string PortDataBits, string PortParity, string PortStopBits)
        {
            this.SetComPort(PortName, PortBaudRate, PortDataBits, PortParity, PortStopBits);
            return ComPort.OpenPort();
        }
        /// <summary>
        /// Returns the communication manager's close result unchanged.
        /// </summary>
        public override bool Close()
        {
            return ComPort.ClosePort();
        }
        /// <summary>
        /// Wraps ResetPinpad with a log entry. Success is logged with level 'I'; failure is logged
        /// with level 'E' together with the stored code and text. The timestamp is local time to
        /// the millisecond.
        /// </summary>
        public override bool Reset()
        {
            if (this.ResetPinpad())
            {
                this.LogMessage(this, new DebugLogEventArgs((DateTime.Now.ToString("H:mm:ss.fff") + ".PinPad Reset Success"), 'I'));
                return true;
            }
            else
            { 
                this.LogMessage(this, new DebugLogEventArgs((DateTime.Now.ToString("H:mm:ss.fff") + ".PinPad Reset Failure.[" + sLastResponseCode + "]" + sLastResponseMessage), 'E')); 
                return false; 
            }
        }
        /// <summary>
        /// Passes up to five lines to IdlePrompt, which centres each non-empty line in 16
        /// characters and sends them together as one prompt.
        /// </summary>
        public override bool SetIdlePrompt(string MessageLine1, string MessageLine2 = null, string MessageLine3 = null, string MessageLine4 = null, string MessageLine5 = null)
        {
            return this.IdlePrompt(MessageLine1, MessageLine2, MessageLine3, MessageLine4, MessageLine5);
        }
        /// <summary>
        /// Shows text with the clear-screen flag set, so DisplayMessage puts the 1A byte before the
        /// text. True means only that an ACK arrived.
        /// </summary>
        public override bool ShowMessage(string Message)
        {
            return this.DisplayMessage(Message, true);
        }
        /// <summary>
        /// Reports an error only when the stored code is neither empty nor "00". Otherwise both
        /// outputs are blanked and false is returned. Call it right after the failing step, because
        /// the next request method blanks the code.
        /// </summary>
        public override bool GetError(ref string ErrorCode, ref string ErrorMessage)
        {
            if (sLastResponseCode != "00" && sLastResponseCode != "")
            {
                ErrorCode = sLastResponseCode;
                ErrorMessage = sLastResponseMessage;
                return true;
            }
            else
            { ErrorCode = ""; ErrorMessage = ""; return false; } 
        }
        /// <summary>
        /// Waits for a card, then copies the fields its reply filled. A chip reply gives OK with
        /// the chip fields. A swipe gives the stripe fields and asks the device whether fallback is
        /// allowed for its service code. A failed wait, a device error and the chip or stripe
        /// redirect codes all end as Timeout; GetError tells them apart.
        /// </summary>
        public override PinPadProcessStatus ProcessCard(ref PinpadDataClass PinPadData)
        {
            // Cleared first so that fields this read does not set cannot carry over from the
            // caller's earlier data.
            PinPadData.Clear();

            // 60 is both the timeout written into the request and the number of seconds
            // GetCardData waits for the card reply; 1 is the terminal record number.
            if (GetCardData(60, 1))
            {
                // bEMVTrans is set only when the reply that satisfied GetCardData was the chip
                // kind.
                if (bEMVTrans)
                {
                    // Copies every chip field held on the instance. A card data reply refreshes
                    // only the application fields; the others keep what earlier amount, risk or
                    // certificate replies left, or are blank after a reset.
                    PinPadData.ApplicationID = sAID;
                    PinPadData.ApplicationLabel = sAppLabel;
                    PinPadData.AuthRsp = sAuthRsp;
                    PinPadData.CardHolderName = sCHName;
                    PinPadData.CID = sCID;
                    // Entry mode strings are fixed per path: 052 here and 022 for the swipe.
                    PinPadData.EntryMode = "052";
                    PinPadData.ExpirationDate = sEDATE;
                    PinPadData.Last4 = sLast4;
                    PinPadData.PAN = sPAN;
                    PinPadData.PANSequenceNumber = sPANSeq;
                    PinPadData.Prefix = sPref;
                    PinPadData.ServiceCode = sSvcCode;
                    // nSignatureRequired comes from an earlier risk management reply, so -1 or 0
                    // both give false.
                    PinPadData.SignatureRequired = (nSignatureRequired == 1);
                    PinPadData.Track2 = sTRK2;
                    PinPadData.Track1 = sTRK1;
                    PinPadData.TSI = sTSI;
                    PinPadData.TVR = sTVR;
                    PinPadData.EMVTrans = true;
                    return PinPadProcessStatus.OK;
                }
                else
                {
                    PinPadData.CardHolderName = sCHName;
                    PinPadData.EntryMode = "022";
                    PinPadData.ExpirationDate = sEDATE;
                    PinPadData.Last4 = sLast4;
                    PinPadData.PAN = sPAN;
                    // A swiped card is marked as needing a signature regardless of the reply.
                    PinPadData.SignatureRequired = true;
                    PinPadData.Track2 = sTRK2;
                    PinPadData.Track1 = sTRK1;
                    PinPadData.ServiceCode = sSvcCode;
                    //now check fallback.
                    if (this.CheckFallBack(sSvcCode))
                    {                        
                        // Takes the first character of the service code. Appending "0" lets an
                        // empty code yield "0" instead of throwing: "201" gives "2", and "" gives
                        // "0".
                        string sSC = (sSvcCode.Trim() + "0").Substring(0, 1);
                        // Reached only when CheckFallBack got "00". A code starting with 2 or 6
                        // returns MagStripe_Only and any other returns Fallback. A non-"00"
                        // fallback reply or a timeout returns Err_Card_Not_Supported instead.
                        if (sSC == "2" || sSC == "6")
                        {
                            //NO FALLBACK
                            return PinPadProcessStatus.MagStripe_Only;
                        }
                        else
                        {
                            return PinPadProcessStatus.Fallback;
                        }
                        
                    }
                    else { return PinPadProcessStatus.Err_Card_Not_Supported; }
                }
            }
            else
            {
                // Any failure of GetCardData lands here, including device codes and the redirect
                // codes "20" and "21", not only expired waits.
                return PinPadProcessStatus.Timeout;
            }
        }
        /// <summary>
        /// Sends the amount, copies the card fields the amount reply filled, then runs risk
        /// management to get TVR, TSI and the signature flag. A failure at either step returns
        /// Error with the reason in sLastResponseCode. If the second step fails, fields copied
        /// after the first step stay in PinPadData.
        /// </summary>
        public override PinPadProcessStatus ProcessEMV(ref PinpadDataClass PinPadData, double Amount, double CashBackAmount,TransactionType TransType,int AcquirerRecord,int IssuerRecord, string CurrencyCode)
        {
            // Only TransactionType.DEBIT sets the debit byte; every other type is sent with the
            // non-debit byte.
            if (this.ProcessAmount(TransType==TransactionType.DEBIT, Amount, CashBackAmount, CurrencyCode)) {
                // These were rewritten by the amount reply just parsed, where its lengths were
                // non-zero.
                PinPadData.ServiceCode = sSvcCode;
                PinPadData.CardHolderName = sCHName;
                PinPadData.Track2 = sTRK2;
                PinPadData.PAN = sPAN;
                PinPadData.ExpirationDate = sEDATE;
                PinPadData.PANSequenceNumber=sPANSeq;
                // now we do the risk management to get TSI/TVR info.
                if (this.RiskManagement(IssuerRecord,AcquirerRecord))
                {
                    // Filled by the risk management reply parse before RiskManagement returned.
                    PinPadData.TVR = sTVR;
                    PinPadData.TSI = sTSI;
                    PinPadData.SignatureRequired = (nSignatureRequired == 1);
                    return PinPadProcessStatus.OK;
                }
                else { return PinPadProcessStatus.Error;}
            }
            else { return PinPadProcessStatus.Error; } 
        }
        /// <summary>
        /// Requests the card certificate with the terminal decision, then reads 22 EMV tags in
        /// three GetTLV rounds of 10, 10 and 2 and stores each into PinPadData.EMVTags. A failed
        /// certificate step returns Error. A failed tag round throws, leaving tags from earlier
        /// rounds in place.
        /// </summary>
        public override PinPadProcessStatus GetEMVCardData(ref PinpadDataClass PinPadData, int TerminalDecisionValue)
        {
            if (GetCardCertificate(TerminalDecisionValue))
            {
                // Set by the certificate reply parse; blank when the reply gave zero lengths.
                PinPadData.CID = sCID;
                PinPadData.AuthRsp = sAuthRsp;
                // Cleared first so that tags from a previous card cannot survive into this result.
                PinPadData.EMVTags.Clear();

                // GetTLV takes at most ten tags per request, hence three rounds. After a
                // successful round RequestedEMVTAGS holds the tags in request order, with values
                // that UnPackMessage stored by position.
                if (GetTLV("5F2A", "82", "84", "5F34", "95", "9A", "9C", "9F02", "9F03", "9F09"))
                {
                    // A tag whose reply length was zero, or that the reply ran out before, keeps
                    // the empty value it was created with.
                    foreach (TLVClass tlv in RequestedEMVTAGS)
                    {
                        PinPadData.EMVTags.SetTag(tlv.TAG, tlv.Value);
                    }
                }
                else { throw new Exception("Error Reading EMV Tags Level1"); }
                if (GetTLV("9F10", "9F1A", "9F1E", "9F26", "9F27", "9F33", "9F34", "9F35", "9F36", "9F37"))
                {
                    foreach (TLVClass tlv in RequestedEMVTAGS)
                    {
                        PinPadData.EMVTags.SetTag(tlv.TAG, tlv.Value);
                    }
                }
                else { throw new Exception("Error Reading EMV Tags Level2"); }
                if (GetTLV("9F41", "9F08"))
                {
                    foreach (TLVClass tlv in RequestedEMVTAGS)
                    {
                        PinPadData.EMVTags.SetTag(tlv.TAG, tlv.Value);
                    }
                }
                else { throw new Exception("Error Reading EMV Tags Level3"); }
                return PinPadProcessStatus.OK;
            }
            else
            {
                return PinPadProcessStatus.Error;
            }
        }
        #endregion

        /// <summary>
        /// Tags of the latest GetTLV request in send order. UnPackMessage writes values into it by
        /// index, so its order must match the order in which the tags were sent.
        /// </summary>
        public EMVTagsListClass RequestedEMVTAGS;

        /// <summary>
        /// Creates the link, the shared buffer, the reply queue and the code table, fills the
        /// table, then hooks the port events and selects hex transmission. The buffer, queue and
        /// table are static, so each new instance assigns them again.
        /// </summary>
        public PinpadVX810Class()
        {
            ComPort = new PCComm.CommunicationManager();
            CommBuffer = new StringBuilder();
            ResponseCodes = new Dictionary<string, string>();
            RequestedEMVTAGS = new EMVTagsListClass();
            Commands = new List<VX810Command>();

            // Codes the device returns, mapped to text for sLastResponseMessage. "20" and "21" are
            // also the codes the parser queues for the two card image redirects.
            ResponseCodes.Add("00", "Operation successful");
            ResponseCodes.Add("01", "Invalid command code");
            ResponseCodes.Add("02", "Invalid data format");
            ResponseCodes.Add("03", "Response has more packets");
            ResponseCodes.Add("04", "Previous step missing");
            ResponseCodes.Add("05", "INVALID_CONFIG");
            ResponseCodes.Add("06", "TIMEOUT");
            ResponseCodes.Add("07", "TIMER_ERROR");
            ResponseCodes.Add("08", "CANCELLED");
            ResponseCodes.Add("09", "COMM_FAILURE");
            ResponseCodes.Add("10", "CHIP_RDR_FAILURE");

            ResponseCodes.Add("20", "USE_CHIP_READER");
            ResponseCodes.Add("21", "USE_MAG_STRIPE");
            ResponseCodes.Add("22", "CHIP_ERROR");
            ResponseCodes.Add("23", "CARD_REMOVED");
            ResponseCodes.Add("24", "CARD_BLOCKED");
            ResponseCodes.Add("25", "CARD_NOT_SUPPORTED");
            ResponseCodes.Add("26", "INVALID_APP");
            ResponseCodes.Add("27", "DO_ABSENT");
            ResponseCodes.Add("28", "DO_REPEAT");
            ResponseCodes.Add("29", "INVALID_PIN");
            ResponseCodes.Add("30", "PIN_LAST_CHANCE");

            ResponseCodes.Add("31", "PIN_RETRYLIMIT");
            ResponseCodes.Add("32", "TLVCOLLECTION_FULL");
            ResponseCodes.Add("33", "TLVFORMAT");
            ResponseCodes.Add("34", "INVALID_PDOL");
            ResponseCodes.Add("35", "INVALID_CDOL");
            ResponseCodes.Add("36", "INVALID_TDOL");
            ResponseCodes.Add("37", "INVALID_DDOL");
            ResponseCodes.Add("38", "INVALID_SDOL");
            ResponseCodes.Add("39", "AID_LIST_FULL");

            ResponseCodes.Add("40", "PSE_NOT_FOUND");
            ResponseCodes.Add("41", "ICC_DATA_MISSING");
            ResponseCodes.Add("42", "CANDIDATELIST_EMPTY");
            ResponseCodes.Add("43", "APDU_FORMAT");
            ResponseCodes.Add("44", "HASH_FAILED");
            ResponseCodes.Add("45", "BAD_TRACK2");
            ResponseCodes.Add("46", "CERTIFICATE_EXPIRED");
            ResponseCodes.Add("47", "DIFF_A VN_ERR");
            ResponseCodes.Add("48", "SERVICE_NOT_ALLOWED");
            ResponseCodes.Add("49", "APP_NOTYET_EFFECTIVE");

            ResponseCodes.Add("50", "APP_EXPIRED");
            ResponseCodes.Add("51", "LOWER_LMT_EXCEED");
            ResponseCodes.Add("52", "UPPER_LMT_EXCEED");
            ResponseCodes.Add("53", "CVM_FAILED");
            ResponseCodes.Add("54", "UNRECOGNIZED_CVM");
            ResponseCodes.Add("55", "BAD_DATA_FORMAT");
            ResponseCodes.Add("56", "BAD_HASHALGO");
            ResponseCodes.Add("57", "BAD_IPKALGO");
            ResponseCodes.Add("58", "INVALID_LENGTH");

            ResponseCodes.Add("59", "TAG_NOTFOUND");
            ResponseCodes.Add("60", "INVALID_OFFSET");
            ResponseCodes.Add("61", "BAD_COMMAND");
            ResponseCodes.Add("62", "TAG_ALREADY_PRESENT");
            ResponseCodes.Add("63", "READ_RECORD_FAILED");
            ResponseCodes.Add("64", "EXPLICIT_SELEC_REQD");
            ResponseCodes.Add("65", "COND_NOT_SA TISFIED");
            ResponseCodes.Add("66", "CSN_FAILURE");
            ResponseCodes.Add("67", "BAD_SLOT");

            ResponseCodes.Add("68", "BAD_LEN");
            ResponseCodes.Add("69", "NO_MEM");
            ResponseCodes.Add("70", "CAPK_ERROR");
            ResponseCodes.Add("71", "PIN_CONFIG_ERR");
            ResponseCodes.Add("72", "EST_TAB_ERR");
            ResponseCodes.Add("73", "MVT_TAB_ERR");
            ResponseCodes.Add("74", "SCRIPT_ERROR");
            ResponseCodes.Add("75", "LOG_ERROR");
            ResponseCodes.Add("76", "COMBINED_DDA_AC_GEN_REQD");

            ResponseCodes.Add("77", "COMBINED_DDA_AC_GEN_FAILED");
            ResponseCodes.Add("78", "CARD_INSERTED");
            ResponseCodes.Add("97", "UNRECOG_RETURN");
            ResponseCodes.Add("98", "UNEXPECTED_RETURN");
            ResponseCodes.Add("99", "FAIL");
            // Not a device code: WaitForCommands stores "TO" when a wait runs out and looks up
            // this text for it.
            ResponseCodes.Add("TO", "COMMAND TIMED OUT");


            // Received data goes through OnCommDataReceived into UnPackMessage; the other three
            // handlers only log.
            ComPort.OnDataReceived += new PCComm.CommunicationManager.DataReceivedHandler(this.OnCommDataReceived);
            ComPort.OnDataSent += new PCComm.CommunicationManager.DataReceivedHandler(this.OnCommDataSent);
            ComPort.OnPortOpen += new PCComm.CommunicationManager.StatusEventHandler(this.OnCommPortOpen);
            ComPort.OnPortClosed += new PCComm.CommunicationManager.StatusEventHandler(this.OnCommPortClosed);
            // Hex transmission is selected for the link; the parser works on hex text handed over
            // by the receive event.
            ComPort.CurrentTransmissionType = PCComm.CommunicationManager.TransmissionType.Hex;
        }
        /// <summary>
        /// Stores port settings without opening the port; Open later replaces them with its own
        /// arguments.
        /// </summary>
        public PinpadVX810Class(string PortName, string PortBaudRate, string PortDataBits, string PortParity, string PortStopBits)
            : this()
        {
            this.SetComPort(PortName, PortBaudRate, PortDataBits, PortParity, PortStopBits);
        }

        /// <summary>
        /// Copies the five settings as strings; converting them is left to the communication
        /// manager.
        /// </summary>
        private void SetComPort(string PortName, string PortBaudRate, string PortDataBits, string PortParity, string PortStopBits)
        {
            ComPort.PortName = PortName;
            ComPort.BaudRate = PortBaudRate;
            ComPort.DataBits = PortDataBits;
            ComPort.Parity = PortParity;
            ComPort.StopBits = PortStopBits;
        }
        /// <summary>
        /// Returns the last length characters: ("000000001234", 12) returns the whole string. A
        /// length above value.Length makes Substring throw.
        /// </summary>
        private static string RightString(string value, int length)
        {
            return value.Substring(value.Length - length);
        }
        /// <summary>
        /// Trims the text, left-pads it by half the spare room, then pads or cuts it to exactly 16
        /// characters. For "HELLO" and length 16 there are 11 spare, so 5 go on the left and 6 on
        /// the right. With spare room of 0 or 1, or text longer than length, no left padding is
        /// added. length only steers the left padding; the result is always 16 wide.
        /// </summary>
        private static string CenterString(string value, int length)
        {
            value = value.Trim();
            int nSL = value.Length;
            int nPS = length - nSL;
            if (nPS > 1)
            { nPS = nPS / 2; } else { nPS = 0; }
            return value.PadLeft(nSL + nPS, ' ').PadRight(16, ' ').Substring(0, 16);
        }
        /// <summary>
        /// XOR of the bytes from offset_begin up to but not including Length - offset_end; an empty
        /// range gives 0. PackMessage passes 1 and 1 to skip the opening byte and the check byte
        /// slot.
        /// </summary>
        public static byte calculateLRC(byte[] bytes, int offset_begin = 0, int offset_end = 0)
        {
            byte LRC = 0x00;
            for (int i = offset_begin; i < (bytes.Length - offset_end); i++)
                LRC ^= bytes[i];
            return LRC;
        }
        /// <summary>
        /// Removes spaces, then converts each two-digit pair. The input needs an even number of hex
        /// digits once spaces are gone, or Substring runs past the end and throws; non-hex
        /// characters make Convert.ToByte throw.
        /// </summary>
        private static byte[] HexToByte(string msg)
        {
            msg = msg.Replace(" ", "");
            byte[] comBuffer = new byte[msg.Length / 2];
            for (int i = 0; i < msg.Length; i += 2)
                comBuffer[i / 2] = Convert.ToByte(msg.Substring(i, 2), 16);
            return comBuffer;
        }
        /// <summary>
        /// ASCII bytes of the string as uppercase hex without separators, so "060" becomes
        /// "303630". Characters outside ASCII are encoded as '?', which is 3F.
        /// </summary>
        private static string StrToHex(string sString)
        {
            return BitConverter.ToString(Encoding.ASCII.GetBytes(sString)).Replace("-", "");
        }
        /// <summary>
        /// Frames hex text as bytes: opening byte 02, then the body, closing byte 03 and a check
        /// byte. The check is the XOR of everything after the opening byte up to and including the
        /// closing byte. For "3131" the bytes are 02 31 31 03 00, and 31 XOR 31 XOR 03 is 03,
        /// giving 02 31 31 03 03.
        /// </summary>
        public static byte[] PackMessage(string sMessage)
        {
            // The trailing 00 reserves the check byte slot that the next step overwrites.
            sMessage = "02" + sMessage + "0300";

            Byte[] bPacked = HexToByte(sMessage);
            bPacked[bPacked.Length - 1] = calculateLRC(bPacked, 1, 1);

            return bPacked;
        }
        /// <summary>
        /// Appends received hex text to CommBuffer and consumes as many whole replies as it holds,
        /// queuing one VX810Command per reply and writing reply fields into this instance. Its
        /// offsets assume three buffer characters per byte, two digits and a separator. An
        /// incomplete frame stays buffered for the next call, and an unknown leading byte clears
        /// the buffer and throws. OnCommDataReceived calls it under the Commands lock, which
        /// WaitForCommands also takes.
        /// </summary>
        public bool UnPackMessage(string sReceivedMessage)
        {
            // Accumulated rather than parsed per event, because one received piece may hold part
            // of a frame or several frames.
            CommBuffer.Append(sReceivedMessage);

            string c_message = CommBuffer.ToString();

            string r_message = "";

            bool lMessageProcessed = true;

            // Fewer than two characters cannot hold even a leading byte, so nothing is parsed and
            // the text waits in the buffer.
            if (c_message.Length >= 2)
            {
                while (lMessageProcessed)
                {
                    // A frame starts with byte 02; any other leading byte is handled as a
                    // single-byte reply further down.
                    if (c_message.Substring(0, 2) == "02")
                    {
                        // Searches for the closing 03 text from index 3, just past the opening
                        // byte and its separator.
                        int nETXPos = c_message.IndexOf("03", 3);
                        // IndexOf gives -1 when nothing is found, which leaves the partial frame
                        // buffered.
                        if (nETXPos > 1)
                        {
                            // The frame is complete only when the closing byte, its separator and
                            // the two check digits are all present, which is five characters from
                            // nETXPos.
                            if (c_message.Length >= nETXPos + 5)
                            {
                                byte LRC = Convert.ToByte(c_message.Substring(nETXPos + 3, 2), 16);

                                // Body between the opening and closing bytes with separators
                                // removed, so from here on one byte is two characters.
                                r_message = c_message.Substring(3, nETXPos - 3).Replace(" ", "");

                                // Removes nETXPos + 6 characters: everything before the closing
                                // byte, then three each for the closing byte and the check byte.
                                // With the opening byte, five body bytes, the closing byte and the
                                // check, nETXPos is 18 and 24 characters, eight bytes, are
                                // removed.
                                CommBuffer.Remove(0, nETXPos + 6);
                                bool lProcessed = false;
                                string sRC = "";
                                // The first three bytes select the reply kind; the // label on
                                // each case names the enum value it queues.
                                string sCC = r_message.Substring(0, 6);
                                int nTagLen;
                                int nCount;

                                switch (sCC)
                                {
                                    // The reset reply carries only a two-byte code after the
                                    // command code.
                                    case "433233": //VX810CommandEnum.Reset
                                        sRC = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(6, 4), false);
                                        Commands.Add(new VX810Command(VX810CommandEnum.Reset, sRC));
                                        lProcessed = true;
                                        break;
                                    case "493032": //VX810CommandEnum.WaitICCRemoval
                                        // This reply's code is a single byte. "0" is turned into
                                        // "00" and anything else into "99", so the waiting
                                        // method's "00" test works and a failure reads as FAIL in
                                        // ResponseCodes.
                                        sRC = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(6, 2), false);
                                        if (sRC == "0")
                                        {
                                            sRC = "00";
                                        }
                                        else
                                        {
                                            sRC = "99";
                                        }
                                        Commands.Add(new VX810Command(VX810CommandEnum.WaitICCRemoval, sRC));
                                        lProcessed = true;
                                        break;
                                    // Chip card reply: clears the application fields, then on "00"
                                    // reads three length-prefixed values. On any other code the
                                    // fields stay blank.
                                    case "433030": //VX810CommandEnum.GetCardData
                                        {
                                            sAID = "";
                                            nAIDLen = 0;
                                            nPrefLen = 0;
                                            sPref = "";
                                            nAppLabelLen = 0;
                                            sAppLabel = "";

                                            // Position 6 is just past the command code; the
                                            // response code itself takes four digits, two bytes.
                                            nPos = 6;
                                            sRC = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 4), false);
                                            if (sRC == "00")
                                            {
                                                // The first length sits at nPos + 4 because nPos
                                                // still points at the code; skipping 4 code digits
                                                // and 6 length digits moves nPos to 16.
                                                nAIDLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos + 4, 6), false));
                                                nPos = nPos + 10;

                                                if (nAIDLen != 0)
                                                {
                                                    // Each value spans length × 4 hex digits, so a
                                                    // length of 5 consumes 20 digits, ten bytes. A zero
                                                    // length leaves the value empty and moves only past
                                                    // the length field.
                                                    sAID = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nAIDLen * 4), false);
                                                    nPos = nPos + (nAIDLen * 4);
                                                }
                                                // Prefix, then label, in this fixed order with the
                                                // same length-then-value layout; an out-of-order or
                                                // short body makes Substring or Int32.Parse throw.
                                                nPrefLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nPrefLen != 0)
                                                {
                                                    sPref = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nPrefLen * 4), false);
                                                    nPos = nPos + (nPrefLen * 4);
                                                }
                                                nAppLabelLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nAppLabelLen != 0)
                                                {
                                                    sAppLabel = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nAppLabelLen * 4), false);
                                                    nPos = nPos + (nAppLabelLen * 4);
                                                }
                                            }

                                            // Queued whatever the code is, so the waiting method
                                            // receives the failure code rather than timing out.
                                            Commands.Add(new VX810Command(VX810CommandEnum.GetCardData, sRC));
                                            lProcessed = true;
                                        }
                                        break;
                                    // Amount reply: the same three application values as the card
                                    // data reply, followed by service code, holder name, track 2,
                                    // PAN, expiry and PAN sequence, each length-prefixed, and a
                                    // final one-byte status.
                                    case "433031": //VX810CommandEnum.ProcessAmount
                                        {
                                            // Only the fields after the application label are
                                            // blanked here. The AID, prefix and label are
                                            // overwritten only where this reply gives them a
                                            // non-zero length.
                                            nSvcCodeLen = 0;
                                            sSvcCode = "";
                                            nCHNameLen = 0;
                                            sCHName = "";
                                            nTRK2Len = 0;
                                            sTRK2 = "";
                                            nPANLen = 0;
                                            sPAN = "";
                                            nEDATELen = 0;
                                            sEDATE = "";
                                            nPANSeqLen = 0;
                                            sPANSeq = "";
                                            nAuthStatus = -1;

                                            nPos = 6;
                                            sRC = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 4), false);
                                            if (sRC == "00")
                                            {
                                                nAIDLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos + 4, 6), false));
                                                nPos = nPos + 10;

                                                if (nAIDLen != 0)
                                                {
                                                    sAID = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nAIDLen * 4), false);
                                                    nPos = nPos + (nAIDLen * 4);
                                                }
                                                nPrefLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nPrefLen != 0)
                                                {
                                                    sPref = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nPrefLen * 4), false);
                                                    nPos = nPos + (nPrefLen * 4);
                                                }
                                                nAppLabelLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nAppLabelLen != 0)
                                                {
                                                    sAppLabel = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nAppLabelLen * 4), false);
                                                    nPos = nPos + (nAppLabelLen * 4);
                                                }
                                                nSvcCodeLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nSvcCodeLen != 0)
                                                {
                                                    sSvcCode = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nSvcCodeLen * 4), false);
                                                    nPos = nPos + (nSvcCodeLen * 4);
                                                }
                                                nCHNameLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nCHNameLen != 0)
                                                {
                                                    sCHName = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nCHNameLen * 4), false);
                                                    nPos = nPos + (nCHNameLen * 4);
                                                }
                                                nTRK2Len = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nTRK2Len != 0)
                                                {
                                                    sTRK2 = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nTRK2Len * 4), false);
                                                    nPos = nPos + (nTRK2Len * 4);
                                                }
                                                nPANLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nPANLen != 0)
                                                {
                                                    sPAN = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nPANLen * 4), false);
                                                    nPos = nPos + (nPANLen * 4);
                                                }
                                                nEDATELen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nEDATELen != 0)
                                                {
                                                    sEDATE = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nEDATELen * 4), false);
                                                    nPos = nPos + (nEDATELen * 4);
                                                }
                                                nPANSeqLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nPANSeqLen != 0)
                                                {
                                                    sPANSeq = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nPANSeqLen * 4), false);
                                                    nPos = nPos + (nPANSeqLen * 4);
                                                }
                                                // The status is one byte, two digits, and is parsed
                                                // as a number after conversion.
                                                nAuthStatus = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 2), false));
                                                nPos = nPos + 2;
                                            }

                                            Commands.Add(new VX810Command(VX810CommandEnum.ProcessAmount, sRC));
                                            lProcessed = true;
                                        }
                                        break;
                                    // Risk management reply: a one-byte signature flag, then TVR
                                    // and TSI as length-prefixed values.
                                    case "433032": //VX810CommandEnum.RiskManagement
                                        {

                                            nTVRLen = 0;
                                            sTVR = "";
                                            nTSILen = 0;
                                            sTSI = "";
                                            nSignatureRequired = -1;
                                            nPos = 6;
                                            sRC = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 4), false);
                                            // Unlike the card data case, nPos moves past the code
                                            // at once, so later fields are read at nPos directly.
                                            nPos = nPos + 4;
                                            if (sRC == "00")
                                            {
                                                // The converted byte is parsed as a number; callers
                                                // treat 1 as signature required.
                                                nSignatureRequired = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 2), false));
                                                nPos = nPos + 2;
                                                nTVRLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nTVRLen != 0)
                                                {
                                                    sTVR = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nTVRLen * 4), false);
                                                    nPos = nPos + (nTVRLen * 4);
                                                }
                                                nTSILen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nTSILen != 0)
                                                {
                                                    sTSI = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nTSILen * 4), false);
                                                    nPos = nPos + (nTSILen * 4);
                                                }
                                            }

                                            Commands.Add(new VX810Command(VX810CommandEnum.RiskManagement, sRC));
                                            lProcessed = true;
                                        }
                                        break;
                                    // Certificate reply: the CID field and then the auth response
                                    // field, both length-prefixed, read only on "00".
                                    case "433033": //VX810CommandEnum.GetCardCertificate
                                        {
                                            nCIDLen = 0;
                                            sCID = "";
                                            nAuthRspLen = 0;
                                            sAuthRsp = "";

                                            nPos = 6;
                                            sRC = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 4), false);
                                            nPos = nPos + 4;
                                            if (sRC == "00")
                                            {
                                                nCIDLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nCIDLen != 0)
                                                {
                                                    sCID = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nCIDLen * 4), false);
                                                    nPos = nPos + (nCIDLen * 4);
                                                }
                                                nAuthRspLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nAuthRspLen != 0)
                                                {
                                                    sAuthRsp = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nAuthRspLen * 4), false);
                                                    nPos = nPos + (nAuthRspLen * 4);
                                                }

                                            }

                                            Commands.Add(new VX810Command(VX810CommandEnum.GetCardCertificate, sRC));
                                            lProcessed = true;
                                        }
                                        break;
                                    // Tag values arrive as length-prefixed values in the order the
                                    // tags were requested, without tag numbers, so each value is
                                    // stored into RequestedEMVTAGS by position.
                                    case "433230": //VX810CommandEnum.GETTLV
                                        nPos = 6;
                                        sRC = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 4), false);
                                        nPos = nPos + 4;
                                        if (sRC == "00")
                                        {
                                            nTagLen = 0;
                                            nCount = 0;
                                            // Stops when the body is used up or every requested
                                            // tag has had a value read, whichever comes first;
                                            // values beyond the requested count are left unread.
                                            while ((nPos < r_message.Length) && nCount < RequestedEMVTAGS.Count)
                                            {
                                                //take the first key
                                                nTagLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nTagLen != 0)
                                                {
                                                    RequestedEMVTAGS[nCount].Value = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nTagLen * 4), false);
                                                    nPos = nPos + (nTagLen * 4);
                                                }
                                                nCount = nCount + 1;
                                            }
                                        }
                                        Commands.Add(new VX810Command(VX810CommandEnum.GETTLV, sRC));
                                        lProcessed = true;
                                        break;
                                    // Completion reply: the same two values as the certificate
                                    // reply, then a two-byte count and blocks of script results.
                                    case "433034": //VX810CommandEnum.CompleteTransaction
                                        {
                                            nCIDLen = 0;
                                            sCID = "";
                                            nAuthRspLen = 0;
                                            sAuthRsp = "";

                                            nPos = 6;
                                            sRC = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 4), false);
                                            nPos = nPos + 4;
                                            if (sRC == "00")
                                            {
                                                nCIDLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nCIDLen != 0)
                                                {
                                                    sCID = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nCIDLen * 4), false);
                                                    nPos = nPos + (nCIDLen * 4);
                                                }
                                                nAuthRspLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                nPos = nPos + 6;
                                                if (nAuthRspLen != 0)
                                                {
                                                    sAuthRsp = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nAuthRspLen * 4), false);
                                                    nPos = nPos + (nAuthRspLen * 4);
                                                }

                                                // The count is read and skipped; the loop below is
                                                // driven by the remaining length instead.
                                                nCount = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 4), false));
                                                nPos = nPos + 4;

                                                ScriptResults = "";
                                                // Each block is ten digits, five bytes, so the
                                                // remainder must be a multiple of ten digits for
                                                // Substring to stay in range.
                                                while (nPos < r_message.Length)
                                                {
                                                    ScriptResults = ScriptResults + PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 10), false);
                                                    nPos = nPos + 10;
                                                }
                                            }

                                            Commands.Add(new VX810Command(VX810CommandEnum.CompleteTrasaction, sRC));
                                            lProcessed = true;
                                        }
                                        break;
                                    // The add-tag reply carries only its code.
                                    case "433139": //VX810CommandEnum.ADDTLV
                                        sRC = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(6, 4), false);
                                        Commands.Add(new VX810Command(VX810CommandEnum.ADDTLV, sRC));
                                        lProcessed = true;
                                        break;
                                    // The fallback reply carries only its code, which ProcessCard
                                    // reads as fallback allowed when it is "00".
                                    case "433232": //VX810CommandEnum.CheckFallBack
                                        nPos = 6;
                                        sRC = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 4), false);
                                        nPos = nPos + 4;
                                        Commands.Add(new VX810Command(VX810CommandEnum.CheckFallBack, sRC));
                                        lProcessed = true;
                                        break;
                                    // Table info reply: a two-byte table number and, when that
                                    // number is not zero, a three-digit length followed by that
                                    // many bytes of data kept as raw hex.
                                    case "443031": //VX810CommandEnum.GetTableInfo
                                        {
                                            nPos = 6;
                                            sTableInfo = "";
                                            sRC = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 4), false);
                                            if (sRC == "00")
                                            {
                                                // The table number sits at nPos + 4 because nPos
                                                // still points at the response code; nPos + 10 then
                                                // skips both.
                                                int nTableNo = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos + 4, 4), false));
                                                int nDataLen = 0;
                                                nPos = nPos + 10;

                                                if (nTableNo != 0)
                                                {
                                                    nDataLen = Int32.Parse(PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, 6), false));
                                                    nPos = nPos + 6;
                                                    // Takes nDataLen × 2 digits, two per byte, and keeps
                                                    // them as hex text without HexString2Ascii.
                                                    sTableInfo = r_message.Substring(nPos, nDataLen * 2);
                                                }
                                            }

                                            Commands.Add(new VX810Command(VX810CommandEnum.GetTableInfo, sRC));
                                            lProcessed = true;
                                        }
                                        break;
                                    // Replies not matched by a three-byte code are tried on their
                                    // first two bytes.
                                    default:
                                    if (!lProcessed)
                                    {
                                        sCC = r_message.Substring(0, 4);
                                        switch (sCC)
                                        {
                                            // Card image reply, queued as CardImageResponse; the
                                            // fourth byte chooses between a redirect and a swiped
                                            // card.
                                            case "3831":
                                                // 2B queues "20" and 2A queues "21", which
                                                // ResponseCodes names USE_CHIP_READER and
                                                // USE_MAG_STRIPE; GetCardData then fails and stores
                                                // that code.
                                                if (r_message.Substring(6, 2) == "2B")
                                                {
                                                    Commands.Add(new VX810Command(VX810CommandEnum.CardImageResponse, "20"));
                                                }
                                                else if (r_message.Substring(6, 2) == "2A")
                                                {
                                                    Commands.Add(new VX810Command(VX810CommandEnum.CardImageResponse, "21"));
                                                }
                                                else
                                                {
                                                    // Drops the first five bytes, then applies
                                                    // HexStringSpacer so the steps below can walk the
                                                    // fields at three characters per byte.
                                                    r_message = r_message.Substring(10);
                                                    r_message = PCComm.CommunicationManager.HexStringSpacer(r_message);
                                                    nPos = 0;

                                                    int nLen;
                                                    // Fields are separated by byte 1C. nLen is the text
                                                    // up to the next separator, and adding 3 moves past
                                                    // the separator and its space. A missing separator
                                                    // gives IndexOf -1 and a negative length, which
                                                    // makes Substring throw.
                                                    nLen = r_message.IndexOf("1C", nPos) - nPos;
                                                    // Null characters are removed, and leading or
                                                    // trailing ';' is trimmed from track 2.
                                                    sTRK2 = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nLen).Replace(" ", ""), false).Replace("\0", "").Trim(';');
                                                    nPos = nPos + nLen; nPos = nPos + 3;

                                                    nLen = r_message.IndexOf("1C", nPos) - nPos;
                                                    // Track 1 is stored with leading and trailing '%'
                                                    // and '?' removed.
                                                    sTRK1 = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nLen).Replace(" ", ""), false).Replace("\0", "").Trim('%', '?');
                                                    nPos = nPos + nLen; nPos = nPos + 3;

                                                    nLen = r_message.IndexOf("1C", nPos) - nPos;
                                                    // Holder name, then the last four, are stored as
                                                    // converted with only null characters removed.
                                                    sCHName = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nLen).Replace(" ", ""), false).Replace("\0", "");
                                                    nPos = nPos + nLen; nPos = nPos + 3;

                                                    nLen = r_message.IndexOf("1C", nPos) - nPos;
                                                    sLast4 = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nLen).Replace(" ", ""), false).Replace("\0", "");
                                                    nPos = nPos + nLen; nPos = nPos + 3;

                                                    nLen = r_message.IndexOf("1C", nPos) - nPos;
                                                    // Month, year and day arrive as separate fields;
                                                    // only month and year are used for the expiry below.
                                                    string sMM = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nLen).Replace(" ", ""), false).Replace("\0", "");
                                                    nPos = nPos + nLen; nPos = nPos + 3;

                                                    nLen = r_message.IndexOf("1C", nPos) - nPos;
                                                    string sYY = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nLen).Replace(" ", ""), false).Replace("\0", "");
                                                    nPos = nPos + nLen; nPos = nPos + 3;

                                                    nLen = r_message.IndexOf("1C", nPos) - nPos;
                                                    string sDD = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nLen).Replace(" ", ""), false).Replace("\0", "");
                                                    nPos = nPos + nLen; nPos = nPos + 3;

                                                    nLen = r_message.IndexOf("1C", nPos) - nPos;
                                                    string sPANData = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nLen).Replace(" ", ""), false).Replace("\0", "");
                                                    nPos = nPos + nLen; nPos = nPos + 3;

                                                    nLen = r_message.IndexOf("1C", nPos) - nPos;
                                                    string sLastBlock = PCComm.CommunicationManager.HexString2Ascii(r_message.Substring(nPos, nLen).Replace(" ", ""), false).Replace("\0", "");
                                                    nPos = nPos + nLen; nPos = nPos + 3;

                                                    // The PAN comes from its own field, not from track
                                                    // 2.
                                                    sPAN = sPANData;
                                                    // The expiry is built with the year part first, then
                                                    // the month part.
                                                    sEDATE = sYY + sMM;
                                                    // Three characters starting five after '=' in track
                                                    // 2, which skips the four characters right after the
                                                    // separator. With '=' at index 16 they are
                                                    // characters 21 to 23. A track 2 without '=' starts
                                                    // at index 4, and a track 2 too short throws.
                                                    sSvcCode = sTRK2.Substring(sTRK2.IndexOf('=') + 5, 3);

                                                    // A swiped read is queued with "00", so GetCardData
                                                    // succeeds without setting bEMVTrans.
                                                    Commands.Add(new VX810Command(VX810CommandEnum.CardImageResponse, "00"));
                                                }
                                                lProcessed = true;

                                                break;
                                            // Any other two-byte code throws; by now the frame has
                                            // already been removed from the buffer.
                                            default:
                                                //Unknown Command
                                                throw (new ArgumentException("Invalid Message Received in Buffer.", r_message));
                                        }
                                    }
                                    break;
                                }
                            }
                            else
                            {
                                // The closing byte was found, but the check digits have not
                                // arrived yet.
                                lMessageProcessed = false;
                            }
                        }
                        else
                        {
                            // No closing byte yet, so the partial frame waits for more text.
                            lMessageProcessed = false;
                        }
                    }
                    else
                    {
                        // Single-byte replies are queued with "00", so the senders' ACK test
                        // depends only on the kind; each takes three characters of the buffer.
                        if (c_message.Substring(0, 2) == "06")
                        {
                            Commands.Add(new VX810Command(VX810CommandEnum.ACK, "00"));
                            CommBuffer.Remove(0, 3);
                        }
                        else if (c_message.Substring(0, 2) == "15")
                        {
                            Commands.Add(new VX810Command(VX810CommandEnum.NACK, "00"));
                            CommBuffer.Remove(0, 3);
                        }
                        else if (c_message.Substring(0, 2) == "04")
                        {
                            Commands.Add(new VX810Command(VX810CommandEnum.CancelButton, "00"));
                            CommBuffer.Remove(0, 3);
                        }
                        else if (c_message.Substring(0, 2) == "05")
                        {
                            Commands.Add(new VX810Command(VX810CommandEnum.ENQ, "00"));
                            CommBuffer.Remove(0, 3);
                        }
                        else
                        {
                            // Anything else cannot be matched to a reply, so the whole buffer is
                            // dropped before throwing; the exception's parameter name is empty
                            // because r_message was just blanked.
                            r_message = "";
                            CommBuffer.Remove(0, CommBuffer.Length);
                            lMessageProcessed = false;
                            throw (new ArgumentException("Invalid Message Received in Buffer.", r_message));
                        }
                    }
                    // Keeps parsing while at least one byte's worth of text remains, refreshing
                    // c_message from what the removals left.
                    if (CommBuffer.Length >= 2)
                    {
                        c_message = CommBuffer.ToString();
                    }
                    else
                    { lMessageProcessed = false; }
                }
            }

            // Returns true whenever it does not throw.
            return true;
        }
        

        /// <summary>
        /// Reply queue, static and so shared by all instances. UnPackMessage fills it on the
        /// receive event and WaitForCommands drains it from the front; both work under a lock on
        /// this list.
        /// </summary>
        private static List<VX810Command> Commands;

        /// <summary>
        /// Received text not yet consumed; static, so shared by all instances.
        /// </summary>
        private static StringBuilder CommBuffer;

        /// <summary>
        /// Builds request frames. Each method writes a command code and its fields as hex text and
        /// returns the bytes from PackMessage. Numbers go as ASCII digits through StrToHex, while
        /// flags such as the debit byte are appended directly as hex digits.
        /// </summary>
        private static class MessageFactory
        {
            /// <summary>
            /// Used by KeepAlive, which waits only for an ACK.
            /// </summary>
            internal static byte[] Test()
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("3131");
                return PackMessage(msg.ToString());
            }
            internal static byte[] Reset()
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("433233");
                return PackMessage(msg.ToString());
            }
            internal static byte[] WaitICCRemoval()
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("493032");
                return PackMessage(msg.ToString());
            }
            /// <summary>
            /// Timeout as three digits and terminal record as two, then local date as yyMMdd and
            /// local time as HHmmss. For 60 and 1 the fields are "060" and "01" before hex
            /// conversion. A timeout above 999 produces more than three digits.
            /// </summary>
            internal static byte[] GetCardData(int nTimeout,int nTerminalRecord)
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("433030");
                msg.Append(StrToHex(nTimeout.ToString().PadLeft(3, '0')));
                msg.Append(StrToHex(nTerminalRecord.ToString().PadLeft(2, '0')));
                msg.Append(StrToHex(DateTime.Now.ToString("yyMMdd", System.Globalization.CultureInfo.InvariantCulture)));
                msg.Append(StrToHex(DateTime.Now.ToString("HHmmss", System.Globalization.CultureInfo.InvariantCulture)));
                return PackMessage(msg.ToString());
            }
            /// <summary>
            /// Debit flag byte, then amount and cash back in hundredths as 12 digits each, then an
            /// optional four-digit currency code. 12.34 becomes 1234 and then "000000001234".
            /// Convert.ToInt32 rounds to the nearest whole hundredth and throws beyond the Int32
            /// range.
            /// </summary>
            internal static byte[] ProcessAmount(bool bDebit,double nAmount,double nCashBackAmount = 0,string CurCode="")
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("433031");
                msg.Append((bDebit?"31":"30"));
                msg.Append(StrToHex(RightString(((Convert.ToInt32(nAmount * 100)).ToString().PadLeft(12, '0')), 12)));
                msg.Append(StrToHex(RightString(((Convert.ToInt32(nCashBackAmount * 100)).ToString().PadLeft(12, '0')), 12)));
                // A blank currency code leaves the field out entirely, which shortens the frame.
                if (CurCode.Trim() != "")
                {
                    msg.Append(StrToHex(CurCode.Trim().PadLeft(4, '0')));
                }

                return PackMessage(msg.ToString());
            }
            /// <summary>
            /// Issuer then acquirer record numbers, four digits each, so 3 becomes "0003".
            /// </summary>
            internal static byte[] RiskManagement(int IssNum,int AcqNum)
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("433032");
                msg.Append(StrToHex(IssNum.ToString().PadLeft(4, '0')));
                msg.Append(StrToHex(AcqNum.ToString().PadLeft(4, '0')));
                return PackMessage(msg.ToString());
            }
            /// <summary>
            /// The decision is sent as its decimal digits without padding, so the field width
            /// varies with the value.
            /// </summary>
            internal static byte[] GetCardCertificate(int TerminalDecision)
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("433033");
                msg.Append(StrToHex(TerminalDecision.ToString()));
                return PackMessage(msg.ToString());
            }
            /// <summary>
            /// Same layout as the certificate request: one unpadded decimal value.
            /// </summary>
            internal static byte[] CompleteTransaction(int HostDecision)
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("433034");
                msg.Append(StrToHex(HostDecision.ToString()));
                return PackMessage(msg.ToString());
            }
            /// <summary>
            /// Tag padded to four characters, then the value length as three digits, then the
            /// value. With ConvertToHex the value is first turned into hex text and the length
            /// counts that text, so "ABC" becomes "414243" with length "006".
            /// </summary>
            internal static byte[] AddTLV(string Tag, string Value, bool ConvertToHex=false)
            {
                StringBuilder msg = new StringBuilder(1024);

                if (ConvertToHex)
                {
                    Value = StrToHex(Value);
                }
                msg.Append("433139");
                msg.Append(StrToHex(Tag.PadLeft(4, '0')));
                msg.Append(StrToHex(Value.Length.ToString().PadLeft(3, '0')));
                msg.Append(StrToHex(Value));
                return PackMessage(msg.ToString());
            }
            /// <summary>
            /// Tags are padded to four characters and blank optional tags are skipped. The
            /// two-digit count is inserted after the command code once all tags have been counted,
            /// so three tags give count "03".
            /// </summary>
            internal static byte[] GetTLV(string Tag1, string Tag2="", string Tag3="", string Tag4="", string Tag5="", string Tag6 = "", string Tag7 = "", string Tag8 = "", string Tag9 = "", string Tag10 = "")
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("433230");
                msg.Append(StrToHex(Tag1.PadLeft(4, '0')));
                int nC = 1;
                if (Tag2.Trim() != "")
                {
                    msg.Append(StrToHex(Tag2.PadLeft(4, '0')));
                    nC++;
                }
                if (Tag3.Trim() != "")
                {
                    msg.Append(StrToHex(Tag3.PadLeft(4, '0')));
                    nC++;
                }
                if (Tag4.Trim() != "")
                {
                    msg.Append(StrToHex(Tag4.PadLeft(4, '0')));
                    nC++;
                }
                if (Tag5.Trim() != "")
                {
                    msg.Append(StrToHex(Tag5.PadLeft(4, '0')));
                    nC++;
                }
                if (Tag6.Trim() != "")
                {
                    msg.Append(StrToHex(Tag6.PadLeft(4, '0')));
                    nC++;
                }
                if (Tag7.Trim() != "")
                {
                    msg.Append(StrToHex(Tag7.PadLeft(4, '0')));
                    nC++;
                }
                if (Tag8.Trim() != "")
                {
                    msg.Append(StrToHex(Tag8.PadLeft(4, '0')));
                    nC++;
                }
                if (Tag9.Trim() != "")
                {
                    msg.Append(StrToHex(Tag9.PadLeft(4, '0')));
                    nC++;
                }
                if (Tag10.Trim() != "")
                {
                    msg.Append(StrToHex(Tag10.PadLeft(4, '0')));
                    nC++;
                }
                // Index 6 is right after the six-digit command code; the count is known only after
                // the tags above have been appended.
                msg.Insert(6,StrToHex(nC.ToString().PadLeft(2, '0')));
                return PackMessage(msg.ToString());
            }
            /// <summary>
            /// (30 + Status) is appended as hex digits, so Status 1 sends byte 31 and Status 0
            /// sends byte 30.
            /// </summary>
            internal static byte[] ToggleMSR(int Status)
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("5134"); // Q4
                msg.Append((30 + Status).ToString());
                return PackMessage(msg.ToString());
            }
            internal static byte[] Version()
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("313330");
                return PackMessage(msg.ToString());
            }
            /// <summary>
            /// An optional 1A byte goes before the message when ClearScreen is set; the text
            /// follows as its ASCII bytes in hex.
            /// </summary>
            internal static byte[] DisplayMessage(string Message,bool ClearScreen=false)
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("5A32");
                if (ClearScreen) { msg.Append("1A"); }
                msg.Append(BitConverter.ToString(Encoding.ASCII.GetBytes(Message)).Replace("-", ""));
                return PackMessage(msg.ToString());
            }
            /// <summary>
            /// A blank or whitespace message sends the command with no text.
            /// </summary>
            internal static byte[] IdlePrompt(string Message)
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("5A38");
                if (Message.Trim() != "")
                {
                    msg.Append(BitConverter.ToString(Encoding.ASCII.GetBytes(Message)).Replace("-", ""));
                }
                return PackMessage(msg.ToString());
            }
            /// <summary>
            /// Service code trimmed and padded to three digits, so "1" becomes "001".
            /// </summary>
            internal static byte[] CheckFallBack(string SvcCode)
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("433232");
                msg.Append(StrToHex(SvcCode.Trim().PadLeft(3, '0')));
                return PackMessage(msg.ToString());
            }
            /// <summary>
            /// Table number as two digits, so 0 becomes "00".
            /// </summary>
            internal static byte[] GetTableInformation(int TableNumber)
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("443031");
                msg.Append(StrToHex(TableNumber.ToString().PadLeft(2, '0')));
                return PackMessage(msg.ToString());
            }
            /// <summary>
            /// The script type's decimal digits are appended directly as hex digits, then 31 for
            /// sequence 1 or 30 otherwise, then the script text as ASCII hex when it is not blank.
            /// </summary>
            internal static byte[] SendScript(int ScriptType,string ScriptData,int ScriptLen,bool SecondPacket,int ScriptSequence)
            {
                StringBuilder msg = new StringBuilder(1024);
                msg.Append("433235");
                msg.Append(ScriptType.ToString());
                if (ScriptSequence == 1)
                {
                    msg.Append("31");
                }
                else
                {
                    msg.Append("30");
                }

                if (ScriptData.Trim() != "")
                {
                    msg.Append(BitConverter.ToString(Encoding.ASCII.GetBytes(ScriptData)).Replace("-", ""));
                }
                return PackMessage(msg.ToString());
            }
            
        }
        

        /// <summary>
        /// Static code-to-text table shared by all instances, filled by the constructor.
        /// </summary>
        private static Dictionary<string, string> ResponseCodes;

        #region "New Wait Functions"

        /// <summary>
        /// Time of the last finished exchange. WaitLapseToTransmit measures the gap from it, and
        /// most exit paths of the request methods stamp it.
        /// </summary>
        DateTime LastPinpadCommand = DateTime.Now;
        /// <summary>
        /// Minimum gap in milliseconds before the next request goes out.
        /// </summary>
        int PinpadInterCommandLapseMsec = 100;
        /// <summary>
        /// Pause in milliseconds before resending a frame that got a NACK or no ACK in time.
        /// </summary>
        int PinpadRetransmitLapseMsec = 50;
        /// <summary>
        /// Polls the reply queue for up to nTimeoutSecs seconds, taking the front item on each pass
        /// and returning it if its kind is one of the wanted ones. Unwanted items are taken off and
        /// dropped, so a leftover reply from an earlier request is consumed here. When time runs
        /// out it stores "TO" with its text and returns null.
        /// </summary>
        private VX810Command WaitForCommands(int nTimeoutSecs,
            VX810CommandEnum Command1,
            VX810CommandEnum Command2 = VX810CommandEnum.NONE,
            VX810CommandEnum Command3 = VX810CommandEnum.NONE,
            VX810CommandEnum Command4 = VX810CommandEnum.NONE,
            VX810CommandEnum Command5 = VX810CommandEnum.NONE)
        {
            VX810Command cmd = null;
            DateTime StartTime=DateTime.Now;
            TimeSpan Tt = DateTime.Now.Subtract(StartTime);
            // Whole seconds built from the seconds and minutes parts: 75.4 s gives 15 + 60 = 75.
            // The loop runs while elapsed <= nTimeoutSecs, so a 15-second wait can last up to just
            // under 16 seconds.
            int elapsed = Tt.Seconds + (Tt.Minutes * 60);
            bool found = false;
            while (elapsed <= nTimeoutSecs && !found)
            {
                // Locked against UnPackMessage, which adds to the same list from the receive
                // event.
                lock (Commands)
                {
                    if (Commands.Count != 0)
                    {
                        cmd = Commands[0];
                        // The item is removed before it is checked, so a non-matching reply is
                        // lost rather than left for a later wait.
                        Commands.RemoveAt(0);
                    }
                    if (cmd != null)
                    {
                        // A slot holding NONE is excluded by the checks below, so unused
                        // parameters cannot match.
                        if (cmd.Command == Command1)
                        {
                            found = true;
                        }
                        else if (cmd.Command == Command2 && Command2 != VX810CommandEnum.NONE)
                        {
                            found = true;
                        }
                        else if (cmd.Command == Command3 && Command3 != VX810CommandEnum.NONE)
                        {
                            found = true;
                        }
                        else if (cmd.Command == Command4 && Command4 != VX810CommandEnum.NONE)
                        {
                            found = true;
                        }
                        else if (cmd.Command == Command5 && Command5 != VX810CommandEnum.NONE)
                        {
                            found = true;
                        }
                        else
                        {
                            //unexpected command - ignore this
                        }
                        if(found)
                        {
                            return cmd;
                        }
                    }
                }
                Tt = DateTime.Now.Subtract(StartTime);
                elapsed = Tt.Seconds + (Tt.Minutes * 60);
            }
            // Reached only when no wanted reply arrived in time; callers see null.
            sLastResponseCode = "TO";
            if (!ResponseCodes.TryGetValue("TO", out sLastResponseMessage))
            { sLastResponseMessage = "ERROR CODE:TO"; }
            return null;
        }
        /// <summary>
        /// Sends the test frame once and waits 15 seconds for an ACK, without resending.
        /// UnPackMessage queues every ACK with "00", so any ACK counts as success.
        /// </summary>
        private bool KeepAlive()
        {
            this.WaitLapseToTransmit();
            ComPort.WriteData(MessageFactory.Test());
            VX810Command cmd = WaitForCommands(
                 15,
                 VX810CommandEnum.ACK);
            if (cmd != null)
            {
                if (cmd.ResponseCode == "00")
                {
                    LastPinpadCommand = DateTime.Now;
                    return true;
                }
            }
            // Failure also stamps the time, so the next request still keeps the minimum gap.
            LastPinpadCommand = DateTime.Now;
            return false;
        }
        /// <summary>
        /// Asks the device to wait for the chip card to be taken out, resending until ACKed, then
        /// waits 45 seconds for its reply. Unlike most senders it does not blank the stored error
        /// on entry.
        /// </summary>
        private bool WaitICCRemoval()
        {
            this.WaitLapseToTransmit();
            VX810Command cmd = null;
            bool bAck = false;
            bEMVTrans = false;
            int c_try = 1;
            // Send-and-ACK loop used by the request methods. A NACK or a wait that runs out costs
            // one try, sleeps PinpadRetransmitLapseMsec and resends. With nMaxComRetries at 5, the
            // fifth failure makes c_try 6 and the method returns false.
            do
            {
                ComPort.WriteData(MessageFactory.WaitICCRemoval());
                cmd = WaitForCommands(
                    45,
                    VX810CommandEnum.ACK,
                    VX810CommandEnum.NACK);
                if (cmd != null)
                {
                    if (cmd.Command == VX810CommandEnum.ACK && cmd.ResponseCode == "00")
                    { bAck = true; }
                    else
                    {
                        System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                        c_try++;
                        if (c_try > nMaxComRetries)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                    c_try++;
                    if (c_try > nMaxComRetries)
                    { return false; }
                }
            } while (!bAck);
            // 45 seconds for the card to leave the reader; a code other than "00", which the
            // parser turns into "99", is stored as the last error.
            cmd = WaitForCommands(
                 45,
                 VX810CommandEnum.WaitICCRemoval);
            if (cmd != null)
            {
                if (cmd.ResponseCode == "00")
                {
                    LastPinpadCommand = DateTime.Now;
                    return true;
                }
                sLastResponseCode = cmd.ResponseCode;
                if (!ResponseCodes.TryGetValue(cmd.ResponseCode, out sLastResponseMessage))
                { sLastResponseMessage = "ERROR CODE:" + cmd.ResponseCode; }
            }
            LastPinpadCommand = DateTime.Now;
            return false;
        }
        /// <summary>
        /// Blanks the parsed card and result fields, the EMV flag and the stored error, then sends
        /// the reset frame and waits 15 seconds for the reset reply. The fields are blanked before
        /// sending, so values from an earlier card are gone even if the reset fails.
        /// </summary>
        private bool ResetPinpad()
        {
            this.WaitLapseToTransmit();
            sAID = "";
            nAIDLen = 0;
            nPrefLen = 0;
            sPref = "";
            nAppLabelLen = 0;
            sAppLabel = "";
            nSvcCodeLen = 0;
            sSvcCode = "";
            nCHNameLen = 0;
            sCHName = "";
            sTRK1 = "";
            sTRK3 = "";
            nTRK2Len = 0;
            sTRK2 = "";
            nPANLen = 0;
            sPAN = "";
            nEDATELen = 0;
            sEDATE = "";
            nPANSeqLen = 0;
            sPANSeq = "";
            nAuthStatus = -1;
            nTVRLen = 0;
            sTVR = "";
            nTSILen = 0;
            sTSI = "";
            nCIDLen = 0;
            sCID = "";
            nAuthRspLen = 0;
            sAuthRsp = "";
            nSignatureRequired = -1;
            ScriptResults = "";
            sLastResponseCode = "";
            sLastResponseMessage = "";

            int c_try = 1;
            VX810Command cmd = null;
            bool bAck = false;
            bEMVTrans = false;
            do
            {
                ComPort.WriteData(MessageFactory.Reset());
                cmd = WaitForCommands(
                    15,
                    VX810CommandEnum.ACK,
                    VX810CommandEnum.NACK);
                if (cmd != null)
                {
                    if (cmd.Command == VX810CommandEnum.ACK && cmd.ResponseCode == "00")
                    { bAck = true; }
                    else
                    {
                        System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                        c_try++;
                        if (c_try > nMaxComRetries)
                        {
                            LastPinpadCommand = DateTime.Now;
                            return false;
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                    c_try++;
                    if (c_try > nMaxComRetries)
                    {
                        LastPinpadCommand = DateTime.Now;
                        return false;
                    }
                }
            } while (!bAck);
            // After the ACK, the reset reply itself is awaited separately for 15 seconds.
            cmd = WaitForCommands(
                 15,
                 VX810CommandEnum.Reset);
            if (cmd != null)
            {
                if (cmd.ResponseCode == "00")
                {
                    LastPinpadCommand = DateTime.Now;
                    return true;
                }
                sLastResponseCode = cmd.ResponseCode;
                if (!ResponseCodes.TryGetValue(cmd.ResponseCode, out sLastResponseMessage))
                { sLastResponseMessage = "ERROR CODE:" + cmd.ResponseCode; }
            }
            LastPinpadCommand = DateTime.Now;
            return false;

        }

        /// <summary>
        /// Rebuilds RequestedEMVTAGS in the order the tags are sent, then sends the request and
        /// waits 45 seconds for the tag reply, whose values UnPackMessage stores by position into
        /// that list. Tag1 is listed padded to four characters and the others trimmed, while the
        /// frame pads all of them.
        /// </summary>
        private bool GetTLV(string Tag1, string Tag2 = "", string Tag3 = "", string Tag4 = "", string Tag5 = "", string Tag6 = "", string Tag7 = "", string Tag8 = "", string Tag9 = "", string Tag10 = "")
        {
            this.WaitLapseToTransmit();
            sLastResponseCode = "";
            sLastResponseMessage = "";
            // Cleared before sending so the parser's stop count matches this request's tags.
            RequestedEMVTAGS.Clear();
            RequestedEMVTAGS.Add(new TLVClass(Tag1.PadLeft(4, '0'),""));
            if (Tag2.Trim() != "")
            { RequestedEMVTAGS.Add(new TLVClass(Tag2.Trim(), "")); }
            if (Tag3.Trim() != "")
            { RequestedEMVTAGS.Add(new TLVClass(Tag3.Trim(), "")); }
            if (Tag4.Trim() != "")
            { RequestedEMVTAGS.Add(new TLVClass(Tag4.Trim(), "")); }
            if (Tag5.Trim() != "")
            { RequestedEMVTAGS.Add(new TLVClass(Tag5.Trim(), "")); }
            if (Tag6.Trim() != "")
            { RequestedEMVTAGS.Add(new TLVClass(Tag6.Trim(), "")); }
            if (Tag7.Trim() != "")
            { RequestedEMVTAGS.Add(new TLVClass(Tag7.Trim(), "")); }
            if (Tag8.Trim() != "")
            { RequestedEMVTAGS.Add(new TLVClass(Tag8.Trim(), "")); }
            if (Tag9.Trim() != "")
            { RequestedEMVTAGS.Add(new TLVClass(Tag9.Trim(), "")); }
            if (Tag10.Trim() != "")
            { RequestedEMVTAGS.Add(new TLVClass(Tag10.Trim(), "")); }
            int c_try = 1;
            VX810Command cmd = null;
            bool bAck = false;
            do
            {
                ComPort.WriteData(MessageFactory.GetTLV(Tag1,Tag2,Tag3,Tag4,Tag5,Tag6,Tag7,Tag8,Tag9,Tag10));
                cmd = WaitForCommands(
                    15,
                    VX810CommandEnum.ACK,
                    VX810CommandEnum.NACK);
                if (cmd != null)
                {
                    if (cmd.Command == VX810CommandEnum.ACK && cmd.ResponseCode == "00")
                    { bAck = true; }
                    else
                    {
                        System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                        c_try++;
                        if (c_try > nMaxComRetries)
                        {
                            LastPinpadCommand = DateTime.Now;
                            return false;
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                    c_try++;
                    if (c_try > nMaxComRetries)
                    {
                        LastPinpadCommand = DateTime.Now;
                        return false;
                    }
                }
            } while (!bAck);
            // Tag replies get 45 seconds, longer than the 15 used for most replies.
            cmd = WaitForCommands(
                 45,
                 VX810CommandEnum.GETTLV);
            if (cmd != null)
            {
                if (cmd.ResponseCode == "00")
                {
                    LastPinpadCommand = DateTime.Now;
                    return true;
                }
                sLastResponseCode = cmd.ResponseCode;
                if (!ResponseCodes.TryGetValue(cmd.ResponseCode, out sLastResponseMessage))
                { sLastResponseMessage = "ERROR CODE:" + cmd.ResponseCode; }
            }



            LastPinpadCommand = DateTime.Now;
            return false;
        }
        /// <summary>
        /// Starts a card read, resending until ACKed, then waits nTimeout seconds for either a chip
        /// reply or a card image reply. A "00" reply of either kind returns true. A redirect image
        /// reply carries "20" or "21" and is stored as the last error.
        /// </summary>
        private bool GetCardData(int nTimeout,int nTerminalRecord)
        {
            this.WaitLapseToTransmit();
            int c_try = 1;
            VX810Command cmd = null;
            bool bAck = false;
            sLastResponseCode = "";
            sLastResponseMessage = "";
            bEMVTrans = false;
            do
            {
                ComPort.WriteData(MessageFactory.GetCardData(  nTimeout,  nTerminalRecord));
                cmd = WaitForCommands(
                    15,
                    VX810CommandEnum.ACK,
                    VX810CommandEnum.NACK);
                if (cmd != null)
                {
                    if (cmd.Command == VX810CommandEnum.ACK && cmd.ResponseCode == "00")
                    { bAck = true; }
                    else
                    {
                        System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                        c_try++;
                        if (c_try > nMaxComRetries)
                        {
                            LastPinpadCommand = DateTime.Now;
                            return false;
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                    c_try++;
                    if (c_try > nMaxComRetries)
                    {
                        LastPinpadCommand = DateTime.Now;
                        return false;
                    }
                }
            } while (!bAck);
            // The same nTimeout that was written into the request is used as the wait here.
            cmd = WaitForCommands(
                 nTimeout,
                 VX810CommandEnum.GetCardData,
                 VX810CommandEnum.CardImageResponse);
            if (cmd != null)
            {
                if (cmd.ResponseCode == "00")
                {
                    // Only the chip kind marks the read as EMV; a swiped card image also arrives
                    // with "00".
                    if (cmd.Command == VX810CommandEnum.GetCardData)
                    {
                        bEMVTrans = true;
                    }
                    LastPinpadCommand = DateTime.Now;
                    return true;
                }
                sLastResponseCode = cmd.ResponseCode;
                if (!ResponseCodes.TryGetValue(cmd.ResponseCode, out sLastResponseMessage))
                { sLastResponseMessage = "ERROR CODE:" + cmd.ResponseCode; }
            }
            LastPinpadCommand = DateTime.Now;
            return false;
        }
        /// <summary>
        /// Sends the amount request with the send-and-ACK loop, then waits 15 seconds for the
        /// amount reply, whose parsing fills the card fields that ProcessEMV copies.
        /// </summary>
        private bool ProcessAmount(bool bDebit,double nAmount, double nCashBackAmount = 0,string CurCode="")
        {
            this.WaitLapseToTransmit();
            int c_try = 1;
            VX810Command cmd = null;
            bool bAck = false;
            sLastResponseCode = "";
            sLastResponseMessage = "";
            do
            {
                ComPort.WriteData(MessageFactory.ProcessAmount(bDebit, nAmount, nCashBackAmount, CurCode));
                cmd = WaitForCommands(
                    15,
                    VX810CommandEnum.ACK,
                    VX810CommandEnum.NACK);
                if (cmd != null)
                {
                    if (cmd.Command == VX810CommandEnum.ACK && cmd.ResponseCode == "00")
                    { bAck = true; }
                    else
                    {
                        System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                        c_try++;
                        if (c_try > nMaxComRetries)
                        {
                            LastPinpadCommand = DateTime.Now;
                            return false;
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                    c_try++;
                    if (c_try > nMaxComRetries)
                    {
                        LastPinpadCommand = DateTime.Now;
                        return false;
                    }
                }
            } while (!bAck);
            cmd = WaitForCommands(
                 15,
                 VX810CommandEnum.ProcessAmount);
            if (cmd != null)
            {
                if (cmd.ResponseCode == "00")
                {
                    LastPinpadCommand = DateTime.Now;
                    return true;
                }
                sLastResponseCode = cmd.ResponseCode;
                if (!ResponseCodes.TryGetValue(cmd.ResponseCode, out sLastResponseMessage))
                { sLastResponseMessage = "ERROR CODE:" + cmd.ResponseCode; }
            }
            LastPinpadCommand = DateTime.Now;
            return false;
        }
        /// <summary>
        /// Same exchange for risk management; on a "00" reply, sTVR, sTSI and nSignatureRequired
        /// are already filled when this returns.
        /// </summary>
        private bool RiskManagement(int IssNum, int AcqNum)
        {
            this.WaitLapseToTransmit();
            int c_try = 1;
            VX810Command cmd = null;
            bool bAck = false;
            sLastResponseCode = "";
            sLastResponseMessage = "";
            do
            {
                ComPort.WriteData(MessageFactory.RiskManagement(IssNum, AcqNum));
                cmd = WaitForCommands(
                    15,
                    VX810CommandEnum.ACK,
                    VX810CommandEnum.NACK);
                if (cmd != null)
                {
                    if (cmd.Command == VX810CommandEnum.ACK && cmd.ResponseCode == "00")
                    { bAck = true; }
                    else
                    {
                        System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                        c_try++;
                        if (c_try > nMaxComRetries)
                        {
                            LastPinpadCommand = DateTime.Now;
                            return false;
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                    c_try++;
                    if (c_try > nMaxComRetries)
                    {
                        LastPinpadCommand = DateTime.Now;
                        return false;
                    }
                }
            } while (!bAck);
            cmd = WaitForCommands(
                 15,
                 VX810CommandEnum.RiskManagement);
            if (cmd != null)
            {
                if (cmd.ResponseCode == "00")
                {
                    LastPinpadCommand = DateTime.Now;
                    return true;
                }
                sLastResponseCode = cmd.ResponseCode;
                if (!ResponseCodes.TryGetValue(cmd.ResponseCode, out sLastResponseMessage))
                { sLastResponseMessage = "ERROR CODE:" + cmd.ResponseCode; }
            }
            LastPinpadCommand = DateTime.Now;
            return false;

        }
        /// <summary>
        /// Same exchange for the certificate step; success leaves sCID and sAuthRsp set from the
        /// reply.
        /// </summary>
        private bool GetCardCertificate(int TerminalDecision)
        {
            this.WaitLapseToTransmit();
            int c_try = 1;
            VX810Command cmd = null;
            bool bAck = false;
            sLastResponseCode = "";
            sLastResponseMessage = "";
            do
            {
                ComPort.WriteData(MessageFactory.GetCardCertificate(TerminalDecision));
                cmd = WaitForCommands(
                    15,
                    VX810CommandEnum.ACK,
                    VX810CommandEnum.NACK);
                if (cmd != null)
                {
                    if (cmd.Command == VX810CommandEnum.ACK && cmd.ResponseCode == "00")
                    { bAck = true; }
                    else
                    {
                        System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                        c_try++;
                        if (c_try > nMaxComRetries)
                        {
                            LastPinpadCommand = DateTime.Now;
                            return false;
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                    c_try++;
                    if (c_try > nMaxComRetries)
                    {
                        LastPinpadCommand = DateTime.Now;
                        return false;
                    }
                }
            } while (!bAck);
            cmd = WaitForCommands(
                 15,
                 VX810CommandEnum.GetCardCertificate);
            if (cmd != null)
            {
                if (cmd.ResponseCode == "00")
                {
                    LastPinpadCommand = DateTime.Now;
                    return true;
                }
                sLastResponseCode = cmd.ResponseCode;
                if (!ResponseCodes.TryGetValue(cmd.ResponseCode, out sLastResponseMessage))
                { sLastResponseMessage = "ERROR CODE:" + cmd.ResponseCode; }
            }
            LastPinpadCommand = DateTime.Now;
            return false;
        }
        /// <summary>
        /// Same exchange for completion; success leaves sCID, sAuthRsp and ScriptResults set from
        /// the reply.
        /// </summary>
        private bool CompleteTransaction(int HostDecision)
        {
            this.WaitLapseToTransmit();
            int c_try = 1;
            VX810Command cmd = null;
            bool bAck = false;
            sLastResponseCode = "";
            sLastResponseMessage = "";
            do
            {
                ComPort.WriteData(MessageFactory.CompleteTransaction(HostDecision));
                cmd = WaitForCommands(
                    15,
                    VX810CommandEnum.ACK,
                    VX810CommandEnum.NACK);
                if (cmd != null)
                {
                    if (cmd.Command == VX810CommandEnum.ACK && cmd.ResponseCode == "00")
                    { bAck = true; }
                    else
                    {
                        System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                        c_try++;
                        if (c_try > nMaxComRetries)
                        {
                            LastPinpadCommand = DateTime.Now;
                            return false;
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                    c_try++;
                    if (c_try > nMaxComRetries)
                    {
                        LastPinpadCommand = DateTime.Now;
                        return false;
                    }
                }
            } while (!bAck);
            cmd = WaitForCommands(
                 15,
                 VX810CommandEnum.CompleteTrasaction);
            if (cmd != null)
            {
                if (cmd.ResponseCode == "00")
                {
                    LastPinpadCommand = DateTime.Now;
                    return true;
                }
                sLastResponseCode = cmd.ResponseCode;
                if (!ResponseCodes.TryGetValue(cmd.ResponseCode, out sLastResponseMessage))
                { sLastResponseMessage = "ERROR CODE:" + cmd.ResponseCode; }
            }
            LastPinpadCommand = DateTime.Now;
            return false;
        }
        /// <summary>
        /// Same exchange for adding one tag; the reply carries only a code.
        /// </summary>
        private bool AddTLV(string Tag, string Value, bool ConvertToHex = false)
        {
            this.WaitLapseToTransmit();
            int c_try = 1;
            VX810Command cmd = null;
            bool bAck = false;
            sLastResponseCode = "";
            sLastResponseMessage = "";
            do
            {
                ComPort.WriteData(MessageFactory.AddTLV(Tag,Value, ConvertToHex));
                cmd = WaitForCommands(
                    15,
                    VX810CommandEnum.ACK,
                    VX810CommandEnum.NACK);
                if (cmd != null)
                {
                    if (cmd.Command == VX810CommandEnum.ACK && cmd.ResponseCode == "00")
                    { bAck = true; }
                    else
                    {
                        System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                        c_try++;
                        if (c_try > nMaxComRetries)
                        {
                            LastPinpadCommand = DateTime.Now;
                            return false;
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                    c_try++;
                    if (c_try > nMaxComRetries)
                    {
                        LastPinpadCommand = DateTime.Now;
                        return false;
                    }
                }
            } while (!bAck);
            cmd = WaitForCommands(
                 15,
                 VX810CommandEnum.ADDTLV);
            if (cmd != null)
            {
                if (cmd.ResponseCode == "00")
                {
                    LastPinpadCommand = DateTime.Now;
                    return true;
                }
                sLastResponseCode = cmd.ResponseCode;
                if (!ResponseCodes.TryGetValue(cmd.ResponseCode, out sLastResponseMessage))
                { sLastResponseMessage = "ERROR CODE:" + cmd.ResponseCode; }
            }
            LastPinpadCommand = DateTime.Now;
            return false;
        }
        /// <summary>
        /// Sends the stripe reader toggle and treats the ACK as the answer; no separate reply is
        /// awaited.
        /// </summary>
        private bool ToggleMSR(int Status)
        {
            this.WaitLapseToTransmit();
            int c_try = 1;
            VX810Command cmd = null;
            bool bAck = false;
            sLastResponseCode = "";
            sLastResponseMessage = "";
            do
            {
                ComPort.WriteData(MessageFactory.ToggleMSR(Status));
                cmd = WaitForCommands(
                    15,
                    VX810CommandEnum.ACK,
                    VX810CommandEnum.NACK);
                if (cmd != null)
                {
                    if (cmd.Command == VX810CommandEnum.ACK && cmd.ResponseCode == "00")
                    { bAck = true; }
                    else
                    {
                        System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                        c_try++;
                        if (c_try > nMaxComRetries)
                        {
                            LastPinpadCommand = DateTime.Now;
                            return false;
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                    c_try++;
                    if (c_try > nMaxComRetries)
                    {
                        LastPinpadCommand = DateTime.Now;
                        return false;
                    }
                }
            } while (!bAck);

            // The loop above ends only on an ACK coded "00", so this check passes whenever it is
            // reached.
            if (cmd != null)
            {
                if (cmd.ResponseCode == "00")
                {
                    LastPinpadCommand = DateTime.Now;
                    return true;
                }
                sLastResponseCode = cmd.ResponseCode;
                if (!ResponseCodes.TryGetValue(cmd.ResponseCode, out sLastResponseMessage))
                { sLastResponseMessage = "ERROR CODE:" + cmd.ResponseCode; }
            }
            LastPinpadCommand = DateTime.Now;
            return false;
        }
        /// <summary>
        /// Same ACK-only exchange as ToggleMSR; the screen text is confirmed by the ACK alone.
        /// </summary>
        private bool DisplayMessage(string Message,bool ClearScreen=false)
        {
            this.WaitLapseToTransmit();
            int c_try = 1;
            VX810Command cmd = null;
            bool bAck = false;
            sLastResponseCode = "";
            sLastResponseMessage = "";
            do
            {
                ComPort.WriteData(MessageFactory.DisplayMessage(Message,ClearScreen));
                cmd = WaitForCommands(
                    15,
                    VX810CommandEnum.ACK,
                    VX810CommandEnum.NACK);
                if (cmd != null)
                {
                    if (cmd.Command == VX810CommandEnum.ACK && cmd.ResponseCode == "00")
                    { bAck = true; }
                    else
                    {
                        System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                        c_try++;
                        if (c_try > nMaxComRetries)
                        {
                            LastPinpadCommand = DateTime.Now;
                            return false;
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                    c_try++;
                    if (c_try > nMaxComRetries)
                    {
                        LastPinpadCommand = DateTime.Now;
                        return false;
                    }
                }
            } while (!bAck);

            if (cmd != null)
            {
                if (cmd.ResponseCode == "00")
                {
                    LastPinpadCommand = DateTime.Now;
                    return true;
                }
                sLastResponseCode = cmd.ResponseCode;
                if (!ResponseCodes.TryGetValue(cmd.ResponseCode, out sLastResponseMessage))
                { sLastResponseMessage = "ERROR CODE:" + cmd.ResponseCode; }
            }
            LastPinpadCommand = DateTime.Now;
            return false;
        }
        private bool IdlePrompt(string MessageLine1,string MessageLine2=null,string MessageLine3=null,string MessageLine4=null,string MessageLine5=null)
        {
            this.WaitLapseToTransmit();
            int c_try = 1;
            VX810Command cmd = null;
            bool bAck = false;
            sLastResponseCode = "";
            sLastResponseMessage = "";
            string sIdleMessages = "";

            // Whitespace-only lines are not skipped; CenterString trims them and adds 16 spaces.
            if(MessageLine1!=null)
            {
                if (MessageLine1 != string.Empty)
                {
                    sIdleMessages = CenterString(MessageLine1, 16);
                }
            }
            if (MessageLine2 != null)
            {
                if (MessageLine2 != string.Empty)
                {
                    sIdleMessages = sIdleMessages + CenterString(MessageLine2, 16);
                }
            }
            if (MessageLine3 != null)
            {
                if (MessageLine3 != string.Empty)
                {
                    sIdleMessages = sIdleMessages + CenterString(MessageLine3, 16);
                }
            }
            if (MessageLine4 != null)
            {
                if (MessageLine4 != string.Empty)
                {
                    sIdleMessages = sIdleMessages + CenterString(MessageLine4, 16);
                }
            }
            if (MessageLine5 != null)
            {
                if (MessageLine5 != string.Empty)
                {
                    sIdleMessages = sIdleMessages + CenterString(MessageLine5, 16);
                }
            }
            do
            {
                ComPort.WriteData(MessageFactory.IdlePrompt(sIdleMessages));
                cmd = WaitForCommands(
                    15,
                    VX810CommandEnum.ACK,
                    VX810CommandEnum.NACK);
                if (cmd != null)
                {
                    if (cmd.Command == VX810CommandEnum.ACK && cmd.ResponseCode == "00")
                    { bAck = true; }
                    else
                    {
                        System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                        c_try++;
                        if (c_try > nMaxComRetries)
                        {
                            LastPinpadCommand = DateTime.Now;
                            return false;
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                    c_try++;
                    if (c_try > nMaxComRetries)
                    {
                        LastPinpadCommand = DateTime.Now;
                        return false;
                    }
                }
            } while (!bAck);

            if (cmd != null)
            {
                if (cmd.ResponseCode == "00")
                {
                    LastPinpadCommand = DateTime.Now;
                    return true;
                }
                sLastResponseCode = cmd.ResponseCode;
                if (!ResponseCodes.TryGetValue(cmd.ResponseCode, out sLastResponseMessage))
                { sLastResponseMessage = "ERROR CODE:" + cmd.ResponseCode; }
            }
            LastPinpadCommand = DateTime.Now;
            return false;
        }
        /// <summary>
        /// Sends the service code and waits 15 seconds for the fallback reply. Only a "00" answer
        /// returns true, which ProcessCard reads as fallback allowed.
        /// </summary>
        private bool CheckFallBack(string SvcCode)
        {
            this.WaitLapseToTransmit();
            int c_try = 1;
            VX810Command cmd = null;
            bool bAck = false;
            sLastResponseCode = "";
            sLastResponseMessage = "";
            do
            {
                ComPort.WriteData(MessageFactory.CheckFallBack(SvcCode));
                cmd = WaitForCommands(
                    15,
                    VX810CommandEnum.ACK,
                    VX810CommandEnum.NACK);
                if (cmd != null)
                {
                    if (cmd.Command == VX810CommandEnum.ACK && cmd.ResponseCode == "00")
                    { bAck = true; }
                    else
                    {
                        System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                        c_try++;
                        if (c_try > nMaxComRetries)
                        {
                            LastPinpadCommand = DateTime.Now;
                            return false;
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                    c_try++;
                    if (c_try > nMaxComRetries)
                    {
                        LastPinpadCommand = DateTime.Now;
                        return false;
                    }
                }
            } while (!bAck);

            cmd = WaitForCommands(
                 15,
                 VX810CommandEnum.CheckFallBack);
            if (cmd != null)
            {
                if (cmd.ResponseCode == "00")
                {
                    LastPinpadCommand = DateTime.Now;
                    return true;
                }
                sLastResponseCode = cmd.ResponseCode;
                if (!ResponseCodes.TryGetValue(cmd.ResponseCode, out sLastResponseMessage))
                { sLastResponseMessage = "ERROR CODE:" + cmd.ResponseCode; }
            }
            LastPinpadCommand = DateTime.Now;
            return false;
        }
        /// <summary>
        /// Blanks sTableInfo, then runs the send-and-ACK loop and a 15-second wait for the table
        /// reply; on "00" the parser has stored the table data in sTableInfo.
        /// </summary>
        private bool GetTableInformation(int TableNumber)
        {
            sTableInfo = "";
            this.WaitLapseToTransmit();
            int c_try = 1;
            VX810Command cmd = null;
            bool bAck = false;
            sLastResponseCode = "";
            sLastResponseMessage = "";
            do
            {
                ComPort.WriteData(MessageFactory.GetTableInformation(TableNumber));
                cmd = WaitForCommands(
                    15,
                    VX810CommandEnum.ACK,
                    VX810CommandEnum.NACK);
                if (cmd != null)
                {
                    if (cmd.Command == VX810CommandEnum.ACK && cmd.ResponseCode == "00")
                    { bAck = true; }
                    else
                    {
                        System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                        c_try++;
                        if (c_try > nMaxComRetries)
                        {
                            LastPinpadCommand = DateTime.Now;
                            return false;
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(PinpadRetransmitLapseMsec);
                    c_try++;
                    if (c_try > nMaxComRetries)
                    {
                        LastPinpadCommand = DateTime.Now;
                        return false;
                    }
                }
            } while (!bAck);

            cmd = WaitForCommands(
                 15,
                 VX810CommandEnum.GetTableInfo);
            if (cmd != null)
            {
                if (cmd.ResponseCode == "00")
                {
                    LastPinpadCommand = DateTime.Now;
                    return true;
                }
                sLastResponseCode = cmd.ResponseCode;
                if (!ResponseCodes.TryGetValue(cmd.ResponseCode, out sLastResponseMessage))
                { sLastResponseMessage = "ERROR CODE:" + cmd.ResponseCode; }
            }
            LastPinpadCommand = DateTime.Now;
            return false;
        }

        /// <summary>
        /// Blocks until more than PinpadInterCommandLapseMsec milliseconds have passed since
        /// LastPinpadCommand, sleeping 100 ms between checks. If the last command was 30 ms ago,
        /// one sleep brings the gap to about 130 ms and it returns; a gap already over 100 ms
        /// returns at once.
        /// </summary>
        public void WaitLapseToTransmit()
        {
            /*on Idle wait for Next TX Tiemout 100 mSec)*/
                TimeSpan T = DateTime.Now.Subtract(LastPinpadCommand);
                // Milliseconds built from the minutes, seconds and milliseconds parts of the span.
                long WaitLapse = T.Milliseconds + (T.Seconds * 1000) + (T.Minutes * 60000);

                while(!(WaitLapse > PinpadInterCommandLapseMsec))
                {
                    System.Threading.Thread.Sleep(100);
                    T = DateTime.Now.Subtract(LastPinpadCommand);
                    WaitLapse = T.Milliseconds + (T.Seconds * 1000) + (T.Minutes * 60000);
                }
        }
        #endregion

        /// <summary>
        /// Public entry for table reads, defaulting to table 0. sResult is set only on success and
        /// keeps its previous value otherwise.
        /// </summary>
        public bool GetTableInfo(ref string sResult, int TableNumber = 0)
        {
            if (GetTableInformation(TableNumber))
            {
                sResult = sTableInfo;
                return true;
            }
            else { return false; }
        }

        #region "Events"
        /// <summary>
        /// Parses under the Commands lock, so a waiting method never sees a half-updated queue. If
        /// UnPackMessage throws, the exception leaves the handler before the RX line is logged.
        /// </summary>
        public void OnCommDataReceived(object sender, PCComm.DataReceivedEventArgs data)
        {
            lock (Commands) { UnPackMessage(data.HexData); }
            this.LogMessage(this, new DebugLogEventArgs((DateTime.Now.ToString("H:mm:ss.fff") + ".RX:[" + data.HexData.Replace(" ", "") + "]\r\nASCII:" + PCComm.CommunicationManager.HexString2Ascii(data.HexData.Replace(" ", ""), true)), 'C'));
        }
        /// <summary>
        /// Logs each sent frame with level 'C', as hex and as the text HexString2Ascii gives with
        /// its second argument true.
        /// </summary>
        public void OnCommDataSent(object sender, PCComm.DataReceivedEventArgs data)
        {
            this.LogMessage(this, new DebugLogEventArgs((DateTime.Now.ToString("H:mm:ss.fff") + ".TX:[" + data.HexData.Replace(" ", "") + "]\r\nASCII:" + PCComm.CommunicationManager.HexString2Ascii(data.HexData.Replace(" ", ""), true)), 'C'));
        }
        /// <summary>
        /// Logs the port opening with the port name, level 'C'.
        /// </summary>
        public void OnCommPortOpen(object sender, PCComm.StatusEventArgs data)
        {
            this.LogMessage(this, new DebugLogEventArgs((DateTime.Now.ToString("H:mm:ss.fff") + ".Comm Port " + ComPort.PortName + " Opened"), 'C'));
        }
        /// <summary>
        /// Logs the port closing with the port name, level 'C'.
        /// </summary>
        public void OnCommPortClosed(object sender, PCComm.StatusEventArgs data)
        {
            this.LogMessage(this, new DebugLogEventArgs((DateTime.Now.ToString("H:mm:ss.fff") + ".Comm Port " + ComPort.PortName + " Closed"), 'C'));
        }
        #endregion
    }
}
