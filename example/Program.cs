/*
 * Runs one card transaction against the pinpad driver, taking the port name from the first
 * argument and the amount from the second. It opens the line, resets the pad, sets the idle and
 * amount prompts, then reads a card. For a chip card it also runs the EMV steps, and afterwards it
 * prints every card field, reads table 1 and closes. Report prints each step's outcome and, on
 * failure, the driver's error code and message. The exit code is 0 only when the card read
 * succeeded.
 */
using System;
using System.Globalization;
using PinPad.Common;
using PinPad.VX810;

namespace PinPad.Example
{
    /// <summary>
    /// Takes a card through the pinpad: Example.exe PORT AMOUNT
    /// </summary>
    static class Program
    {
        static PinpadVX810Class pinpad = new PinpadVX810Class();

        static bool Report(string step, bool ok, object result = null)
        {
            // When result is passed (a status enum or the table text) it is printed; otherwise the
            // bool itself is printed.
            Console.WriteLine("== " + step + ": " + (result ?? ok));
            string code = "", message = "";
            // The error is fetched only for a failed step, and printed only when GetError returns
            // true.
            if (!ok && pinpad.GetError(ref code, ref message))
            {
                Console.WriteLine("   GetError: [" + code + "] " + message);
            }
            return ok;
        }

        static void PrintData(PinpadDataClass data)
        {
            // Reflection prints each public scalar field by name. EMVTags is skipped here because
            // a dictionary's ToString gives only its type name, so its entries are printed one by
            // one below.
            foreach (System.Reflection.FieldInfo field in typeof(PinpadDataClass).GetFields())
            {
                if (field.Name != "EMVTags") { Console.WriteLine("   " + field.Name + " = " + field.GetValue(data)); }
            }
            foreach (var tag in data.EMVTags)
            {
                Console.WriteLine("   tag " + tag.Key + " = " + tag.Value);
            }
        }

        static int Main(string[] args)
        {
            // InvariantCulture makes "12.34" parse with a dot whatever the machine's locale.
            double amount = double.Parse(args[1], CultureInfo.InvariantCulture);
            pinpad.DebugLog += (sender, e) => Console.WriteLine("[" + e.MessageType + "] " + e.Message);

            if (!Report("Open", pinpad.Open(args[0], "9600", "8", "None", "One"))) { return 1; }
            Report("Reset", pinpad.Reset());
            Report("SetIdlePrompt", pinpad.SetIdlePrompt("WELCOME", "", "INSERT OR SWIPE"));
            Report("ShowMessage", pinpad.ShowMessage("AMOUNT " + amount.ToString("0.00", CultureInfo.InvariantCulture)));

            PinpadDataClass data = new PinpadDataClass();
            PinPadProcessStatus status = pinpad.ProcessCard(ref data);
            // MagStripe_Only and Fallback count as a successful read too; this flag alone decides
            // the exit code.
            bool ok = Report("ProcessCard", status == PinPadProcessStatus.OK || status == PinPadProcessStatus.MagStripe_Only || status == PinPadProcessStatus.Fallback, status);
            // The EMV steps run only when ProcessCard marked the read as a chip transaction.
            if (data.EMVTrans)
            {
                status = pinpad.ProcessEMV(ref data, amount, 0, TransactionType.CREDIT, 1, 1, "0840");
                if (Report("ProcessEMV", status == PinPadProcessStatus.OK, status))
                {
                    // The simulator treats terminal decision 1 as "go online" and answers with
                    // 9F27 = 80.
                    status = pinpad.GetEMVCardData(ref data, 1);
                    Report("GetEMVCardData", status == PinPadProcessStatus.OK, status);
                }
            }
            PrintData(data);

            string table = "";
            // Table 1 is read whatever the card outcome was.
            Report("GetTableInfo", pinpad.GetTableInfo(ref table, 1), table);
            Report("Close", pinpad.Close());
            return ok ? 0 : 1;
        }
    }
}
