/*
 * Integration tests of the driver against the simulator. Each test writes a card file (a sample
 * card plus override lines), opens the driver on the simulator's line and then checks return
 * values, filled card data, logged frames and GetError. xUnit creates a new instance for each
 * test, so the constructor and Dispose wrap every test with a fresh driver and log. Many
 * assertions match the text of DebugLog messages, so changing a log wording breaks them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PinPad.Common;
using PinPad.VX810;
using Xunit;

namespace PinPad.VX810.Tests
{
    /// <summary>
    /// Each operation of PinpadVX810Class against the stand-in pinpad that test.sh starts:
    /// VX810_PORT is the driver's end of the line, VX810_CARD the card file the simulator reads at each frame,
    /// VX810_CARDS the folder of sample cards.
    /// </summary>
    public class PinpadDriverTests : IDisposable
    {
        static readonly string Port = Environment.GetEnvironmentVariable("VX810_PORT");
        static readonly string CardFile = Environment.GetEnvironmentVariable("VX810_CARD");
        static readonly string Cards = Environment.GetEnvironmentVariable("VX810_CARDS");

        readonly PinpadVX810Class pinpad = new PinpadVX810Class();
        readonly List<DebugLogEventArgs> log = new List<DebugLogEventArgs>();
        PinpadDataClass data = new PinpadDataClass();

        public PinpadDriverTests()
        {
            pinpad.nMaxComRetries = 1;
            // The lock is needed because the driver can raise DebugLog from its reader thread
            // while the test thread is reading the list.
            pinpad.DebugLog += (sender, e) => { lock (log) { log.Add(e); } };
        }

        public void Dispose()
        {
            // Runs after every test, including those that already closed the line; the result is
            // ignored.
            pinpad.Close();
        }

        // Presents a sample card (or none) with the given lines after it, and opens the line to the pinpad.
        void Present(string sample, params string[] lines)
        {
            // The extra lines come after the sample's lines, and the simulator keeps the last
            // value of a key. A line such as "rc.C02=99" therefore overrides the sample. A null
            // sample gives a file holding only the given lines.
            IEnumerable<string> card = sample == null ? new string[0] : File.ReadAllLines(Path.Combine(Cards, sample));
            // The simulator re-reads this file at every frame, so rewriting it in the middle of a
            // test changes the card for the next command.
            File.WriteAllLines(CardFile, card.Concat(lines));
            Assert.True(pinpad.Open(Port, "9600", "8", "None", "One"));
        }

        bool Logged(char type, string text)
        {
            // Matching is by substring, which is why the expected texts begin with the '.' found
            // inside the logged message.
            lock (log) { return log.Any(e => e.MessageType == type && e.Message.Contains(text)); }
        }

        void AssertError(string code, string message)
        {
            string errorCode = "", errorMessage = "";
            Assert.True(pinpad.GetError(ref errorCode, ref errorMessage));
            Assert.Equal(code, errorCode);
            Assert.Equal(message, errorMessage);
        }

        [Fact]
        public void OpenAndCloseTheLine()
        {
            Present(null, "type=none");
            Assert.True(Logged('C', ".Comm Port " + Port + " Opened"));
            Assert.True(pinpad.Close());
            Assert.True(Logged('C', ".Comm Port " + Port + " Closed"));

            // A fresh driver on a path that does not exist must return false from Open; nothing
            // was opened, so nothing needs closing.
            Assert.False(new PinpadVX810Class().Open(Port + ".missing", "9600", "8", "None", "One"));
        }

        [Fact]
        public void ResetSucceeds()
        {
            Present(null, "type=none");
            Assert.True(pinpad.Reset());
            Assert.True(Logged('I', ".PinPad Reset Success"));
        }

        [Fact]
        public void ResetRefusedGivesTheCode()
        {
            // Reset sends only C23, whose answer is taken from "rc.C23", so no card type is
            // needed.
            Present(null, "rc.C23=99");
            Assert.False(pinpad.Reset());
            Assert.True(Logged('E', ".PinPad Reset Failure.[99]FAIL"));
            AssertError("99", "FAIL");
        }

        [Fact]
        public void IdlePromptCentresLinesAndLeavesOutEmptyOnes()
        {
            Present(null, "type=none");
            Assert.True(pinpad.SetIdlePrompt("WELCOME", "", null, " GO "));
            // Each line is trimmed and centred in 16 characters, with the extra space on the
            // right. "WELCOME" gets 4 spaces before and 5 after; "GO" gets 7 on each side. The ""
            // and null lines produce nothing.
            Assert.True(Logged('C', "ASCII:<02>Z8    WELCOME            GO       <03>"));
        }

        [Fact]
        public void ShowMessageClearsTheScreen()
        {
            Present(null, "type=none");
            Assert.True(pinpad.ShowMessage("HELLO"));
            // The text log shows control bytes as <XX>; the 1A before the text comes ahead of the
            // message.
            Assert.True(Logged('C', "ASCII:<02>Z2<1A>HELLO<03>"));
        }

        [Fact]
        public void EveryFrameIsLoggedAsHexAndText()
        {
            Present(null, "type=none");
            pinpad.Reset();
            // Close is called before reading the log so every received chunk has already been
            // logged.
            pinpad.Close(); // joins the reader, which logs a chunk after unpacking it
            // This is the same C23 frame as in the PackMessage test; the final "A" is the LRC byte
            // 41 shown as text.
            Assert.True(Logged('C', ".TX:[024332330341]\r\nASCII:<02>C23<03>A"));
            string received;
            // The hex between the brackets is joined across all RX messages, because the reply can
            // arrive in several reads. Expected: ACK 06, then the frame C23 with rc 00, whose LRC
            // is 43^32^33^30^30^03 = 41.
            lock (log) { received = string.Concat(log.Where(e => e.Message.Contains(".RX:[")).Select(e => e.Message.Split('[', ']')[1])); }
            Assert.Equal("060243323330300341", received);
        }

        [Fact]
        public void ProcessCardReadsAChip()
        {
            // presented after the driver's 15-second line wait, within the 60 seconds the pad is told to wait
            Present("chip.txt", "delay.C00=17");
            Assert.Equal(PinPadProcessStatus.OK, pinpad.ProcessCard(ref data));
            Assert.True(data.EMVTrans);
            Assert.Equal("A0000000031010", data.ApplicationID);
            Assert.Equal("5649534120435245444954", data.ApplicationLabel);
            // Prefix comes from the 9F12 field of the C00 reply and ApplicationLabel from tag 50.
            // Both stay as hex, not decoded text.
            Assert.Equal("4352454449544F2044452056495341", data.Prefix);
            // A chip read gives entry mode 052; the swipe below gives 022.
            Assert.Equal("052", data.EntryMode);
        }

        [Fact]
        public void ProcessCardReadsASwipe()
        {
            // a swipe after a chip read, with no Reset between
            Present("chip.txt");
            Assert.Equal(PinPadProcessStatus.OK, pinpad.ProcessCard(ref data));
            // Replacing the file is enough to present a different card, since the simulator
            // re-reads it for the next frame.
            File.Copy(Path.Combine(Cards, "swipe.txt"), CardFile, true);
            // The sample swipe has service code 101 and the default C22 answer of 00, which gives
            // Fallback.
            Assert.Equal(PinPadProcessStatus.Fallback, pinpad.ProcessCard(ref data));
            Assert.False(data.EMVTrans);
            // Track 1 comes back without the '%' and '?' the pad wraps it in, and track 2 without
            // ';'. The expiry 2512 is taken from track 2 as YYMM.
            Assert.Equal("B4111111111111111^CARDHOLDER/VISA^25121011143804489000000", data.Track1);
            Assert.Equal("4111111111111111=25121011143804489", data.Track2);
            Assert.Equal("CARDHOLDER/VISA", data.CardHolderName);
            Assert.Equal("1111", data.Last4);
            Assert.Equal("4111111111111111", data.PAN);
            Assert.Equal("2512", data.ExpirationDate);
            Assert.Equal("101", data.ServiceCode);
            Assert.Equal("022", data.EntryMode);
        }

        [Theory]
        [InlineData("201", "00", PinPadProcessStatus.MagStripe_Only)]
        [InlineData("101", "25", PinPadProcessStatus.Err_Card_Not_Supported)]
        public void SwipeFallbackCheck(string serviceCode, string fallbackAnswer, PinPadProcessStatus expected)
        {
            // The service code is spliced into track 2 after the 2806 expiry. With 201 the result
            // is MagStripe_Only; with 101 and a C22 answer of 25 it is Err_Card_Not_Supported.
            Present("swipe.txt", "track2=5500000000000004=2806" + serviceCode + "000", "rc.C22=" + fallbackAnswer);
            Assert.Equal(expected, pinpad.ProcessCard(ref data));
            Assert.Equal(serviceCode, data.ServiceCode);
        }

        [Fact]
        public void NoCardTimesOut()
        {
            Present(null, "type=none");
            // With no card the simulator never answers C00, so the driver waits out its line
            // timeout; this test takes that long.
            Assert.Equal(PinPadProcessStatus.Timeout, pinpad.ProcessCard(ref data));
            AssertError("TO", "COMMAND TIMED OUT");
        }

        [Fact]
        public void ProcessEMVFillsTheCard()
        {
            Present("chip.txt");
            pinpad.ProcessCard(ref data);
            // In the C01 reply the simulator sends tags 84, 9F12, 50, 5F30, 5F20, 57, 5A, 5F24 and
            // 5F34 in that order. The asserts show the driver keeps them as sent: Track2 with the
            // 'D' separator, a six-digit expiry, the name as hex and a four-digit service code.
            Assert.Equal(PinPadProcessStatus.OK, pinpad.ProcessEMV(ref data, 12.34, 0, TransactionType.CREDIT, 1, 1, "0840"));
            Assert.Equal("4111111111111111", data.PAN);
            Assert.Equal("4111111111111111D25122011143804489", data.Track2);
            Assert.Equal("251231", data.ExpirationDate);
            Assert.Equal("43415244484F4C4445522F56495341", data.CardHolderName);
            Assert.Equal("0201", data.ServiceCode);
            Assert.Equal("01", data.PANSequenceNumber);
            // TVR and TSI come from tags 95 and 9B of the C02 reply, after its leading signature
            // flag.
            Assert.Equal("0000008000", data.TVR);
            Assert.Equal("E800", data.TSI);
            Assert.True(data.SignatureRequired);
        }

        [Fact]
        public void ProcessEMVFailsWhenRiskManagementFails()
        {
            Present("chip.txt", "rc.C02=99");
            pinpad.ProcessCard(ref data);
            // Card reading and C01 still succeed; only the refused C02 makes the whole call return
            // Error.
            Assert.Equal(PinPadProcessStatus.Error, pinpad.ProcessEMV(ref data, 12.34, 0, TransactionType.CREDIT, 1, 1, "0840"));
        }

        [Fact]
        public void GetEMVCardDataReadsTheTagsOfTheAmountSent()
        {
            Present("chip.txt");
            pinpad.ProcessCard(ref data);
            // The simulator echoes the amounts from the C01 frame, so these tags check what the
            // driver sent. 12.34 becomes "000000001234" (12 digits, in cents), cashback 1.5
            // becomes "000000000150", and the currency becomes 5F2A.
            pinpad.ProcessEMV(ref data, 12.34, 1.5, TransactionType.DEBIT, 1, 1, "0978");
            Assert.Equal(PinPadProcessStatus.OK, pinpad.GetEMVCardData(ref data, 1));
            // Decision 1 makes the simulator set 9F27 to 80, which the driver reports as CID.
            Assert.Equal("80", data.CID);
            // 22 is the number of tags the driver asks for in its C20 request.
            Assert.Equal(22, data.EMVTags.Count);
            Assert.Equal("000000001234", data.EMVTags["9F02"]);
            Assert.Equal("000000000150", data.EMVTags["9F03"]);
            Assert.Equal("0978", data.EMVTags["5F2A"]);
            Assert.Equal("A0000000031010", data.EMVTags["84"]);
        }

        [Fact]
        public void GetTableInfoReturnsATableAndRefusesAnUnknownOne()
        {
            Present("chip.txt");
            string table = "";
            Assert.True(pinpad.GetTableInfo(ref table, 1));
            Assert.Equal("5445524D494E414C20303120555344", table);
            // Table 7 has no "table.07" line in the card file, so the simulator answers 05, which
            // the driver reports as INVALID_CONFIG.
            Assert.False(pinpad.GetTableInfo(ref table, 7));
            AssertError("05", "INVALID_CONFIG");
        }
    }
}
