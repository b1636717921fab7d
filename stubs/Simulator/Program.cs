// Stand-in for the VX810 pinpad, not the device: it reads the driver's frames from its end of the
// socat pseudo-terminal pair, NACKs a frame whose LRC is wrong, ACKs the rest and answers each command
// that PinpadVX810Class sends, laid out as UnPackMessage parses it. The card presented, the response
// code a command is to answer with ("rc.C23=99") and the seconds it takes to answer ("delay.C00=17")
// are read from the card file at each frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PinPad.VX810.Simulator
{
    static class Program
    {
        const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NACK = 0x15;
        const string FS = "\x1C";

        static Stream input, output;
        static Dictionary<string, string> card;
        static Dictionary<string, string> transaction = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            output = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            List<byte> frame = new List<byte>();
            int b;
            while ((b = input.ReadByte()) != -1)
            {
                if (frame.Count == 0 && b != STX) { continue; }
                frame.Add((byte)b);
                if (frame.Count > 2 && frame[frame.Count - 2] == ETX)
                {
                    Receive(frame.ToArray(), args[1]);
                    frame.Clear();
                }
            }
        }

        static byte LRC(byte[] frame)
        {
            byte lrc = 0;
            for (int i = 1; i < frame.Length - 1; i++) { lrc ^= frame[i]; }
            return lrc;
        }

        static void Receive(byte[] frame, string cardFile)
        {
            if (LRC(frame) != frame[frame.Length - 1])
            {
                Write(new byte[] { NACK });
                return;
            }
            Write(new byte[] { ACK });
            card = ReadCard(cardFile);
            string reply = Answer(Encoding.ASCII.GetString(frame, 1, frame.Length - 3));
            if (reply != null)
            {
                byte[] packed = Encoding.ASCII.GetBytes("\x02" + reply + "\x03\0");
                packed[packed.Length - 1] = LRC(packed);
                Write(packed);
            }
        }

        static void Write(byte[] data)
        {
            output.Write(data, 0, data.Length);
            output.Flush();
        }

        static Dictionary<string, string> ReadCard(string cardFile)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string entry in File.ReadAllLines(cardFile))
            {
                int nEq = entry.IndexOf('=');
                if (!entry.StartsWith("#") && nEq > 0) { values[entry.Substring(0, nEq).Trim()] = entry.Substring(nEq + 1).Trim(); }
            }
            return values;
        }

        static string Card(string key, string sDefault)
        {
            string value;
            return card.TryGetValue(key, out value) ? value : sDefault;
        }

        // A tag's value (hex) from what the driver sent, else from the card: its length in bytes, then the hex digits.
        static string Field(string tag)
        {
            string value;
            if (!transaction.TryGetValue(tag, out value)) { value = Card(tag, ""); }
            return (value.Length / 2).ToString("D3") + value;
        }

        static string Answer(string msg)
        {
            string code = msg.Substring(0, msg.StartsWith("Z") ? 2 : 3);
            string rc = Card("rc." + code, "00");
            System.Threading.Thread.Sleep(1000 * int.Parse(Card("delay." + code, "0")));
            string decision;
            switch (code)
            {
                case "Z2":
                    Console.WriteLine("[screen] " + msg.Substring(2).TrimStart('\x1A'));
                    return null;
                case "Z8":
                    for (int i = 2; i < msg.Length; i += 16) { Console.WriteLine("[idle]   " + msg.Substring(i, Math.Min(16, msg.Length - i))); }
                    return null;
                case "C23":
                case "C22":
                    return code + rc;
                case "C00":
                    transaction.Clear();
                    transaction["9A"] = msg.Substring(8, 6);
                    if (Card("type", "none") == "chip")
                    {
                        return code + rc + (rc == "00" ? Field("84") + Field("9F12") + Field("50") : "");
                    }
                    return Card("type", "none") == "swipe" ? CardImage() : null;
                case "C01":
                    transaction["9C"] = "0" + msg[3];
                    transaction["9F02"] = msg.Substring(4, 12);
                    transaction["9F03"] = msg.Substring(16, 12);
                    if (msg.Length >= 32) { transaction["5F2A"] = msg.Substring(28, 4); }
                    return code + rc + (rc != "00" ? "" : Field("84") + Field("9F12") + Field("50") + Field("5F30") + Field("5F20")
                        + Field("57") + Field("5A") + Field("5F24") + Field("5F34") + Card("authstatus", "0"));
                case "C02":
                    return code + rc + (rc == "00" ? Card("signature", "0") + Field("95") + Field("9B") : "");
                case "C03":
                    // terminal decision: 0 decline offline (AAC), 1 go online (ARQC), 2 approve offline (TC)
                    decision = msg.Substring(3);
                    transaction["9F27"] = decision == "2" ? "40" : decision == "1" ? "80" : "00";
                    transaction["8A"] = decision == "2" ? "5931" : decision == "1" ? "" : "5A31";
                    return code + rc + (rc == "00" ? Field("9F27") + Field("8A") : "");
                case "C20":
                    StringBuilder tags = new StringBuilder(code + rc);
                    for (int i = 5; rc == "00" && i + 4 <= msg.Length; i += 4)
                    {
                        string tag = msg.Substring(i, 4);
                        tags.Append(Field(tag.StartsWith("00") ? tag.Substring(2) : tag));
                    }
                    return tags.ToString();
                case "D01":
                    string table = Card("table." + msg.Substring(3, 2), null);
                    if (table == null && rc == "00") { rc = "05"; }
                    return code + rc + (rc == "00" ? msg.Substring(3, 2) + FS + table.Length.ToString("D3") + table : "");
                default:
                    return null;
            }
        }

        // The "81" card image of a swipe: status, then track 2, track 1, name, last 4, MM, YY, DD, PAN and a last block, each closed by FS.
        static string CardImage()
        {
            string track2 = Card("track2", ""), track1 = Card("track1", "");
            string pan = track2.Split('=')[0], expiry = track2.Split('=')[1];
            return "8100" + FS + ";" + track2 + FS + "%" + track1 + "?" + FS + track1.Split('^')[1] + FS + pan.Substring(pan.Length - 4) + FS
                + expiry.Substring(2, 2) + FS + expiry.Substring(0, 2) + FS + FS + pan + FS + FS;
        }
    }
}
