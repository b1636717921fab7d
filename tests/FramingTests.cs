/*
 * Unit tests of the VX810 framing. PackMessage turns hex digits into an STX…ETX frame followed by
 * an LRC byte. UnPackMessage takes chunks of spaced hex, the form the serial link delivers,
 * separating control bytes from reply frames that may span several chunks. The assembly attribute
 * turns off parallel test runs, because the driver tests share one serial line and one card file.
 */
using System;
using System.Text;
using PinPad.VX810;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PinPad.VX810.Tests
{
    public class FramingTests
    {
        // Bytes in the form the serial link hands them on: two hex digits and a space each.
        static string Spaced(string bytes)
        {
            // Example: "C2" gives "43 32 ".
            return BitConverter.ToString(Encoding.ASCII.GetBytes(bytes)).Replace("-", " ") + " ";
        }

        [Fact]
        public void PackMessageFramesWithLRC()
        {
            byte[] frame = PinpadVX810Class.PackMessage("433233");

            // The LRC is the XOR of every byte after STX up to and including ETX: 43^32=71,
            // 71^33=42, 42^03=41.
            Assert.Equal(new byte[] { 0x02, 0x43, 0x32, 0x33, 0x03, 0x41 }, frame);
            Assert.Equal(0x41, PinpadVX810Class.calculateLRC(frame, 1, 1));
        }

        [Fact]
        public void UnPackMessageSplitsChunksIntoControlBytesAndReplies()
        {
            PinpadVX810Class pinpad = new PinpadVX810Class();

            // The first chunk starts with control bytes, then begins a C00 reply. sAID is still
            // empty because the frame has no ETX yet.
            pinpad.UnPackMessage(Spaced("\x06\x15\x04\x05\u0002C0000007A000000"));
            Assert.Equal("", pinpad.sAID);
            // Joined with the first chunk, the reply reads: rc 00, tag 84 of 007 bytes
            // (A0000000031010), tag 9F12 of 000 bytes (hence the empty sPref), then tag 50 of 011
            // bytes.
            pinpad.UnPackMessage(Spaced("00310100000115649534120435245444954\x03"));
            // This chunk carries the frame's LRC byte, then a trailing ACK.
            pinpad.UnPackMessage(Spaced("\x7F\x06"));

            Assert.Equal("A0000000031010", pinpad.sAID);
            Assert.Equal("", pinpad.sPref);
            Assert.Equal("5649534120435245444954", pinpad.sAppLabel);
        }

        [Fact]
        public void UnPackMessageRejectsUnknownFramesAndBytes()
        {
            PinpadVX810Class pinpad = new PinpadVX810Class();

            // An unknown reply code and a lone byte that is not a known control byte both throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => pinpad.UnPackMessage(Spaced("\x02ZZZ00\x03\x00")));
            Assert.Throws<ArgumentException>(() => pinpad.UnPackMessage(Spaced("\x07")));
        }
    }
}
