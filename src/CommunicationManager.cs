/*
 * Serial transport for the pinpad driver. OpenPort builds a SerialPort from the string settings,
 * opens it and starts a background reader thread, which raises OnDataReceived with each chunk as
 * spaced upper-case hex. WriteData writes raw bytes on the caller's thread and raises OnDataSent
 * in the same hex form. ClosePort stops the reader by clearing bReading and joining the thread
 * before closing the port, so no Read is left running on a closed port. The settings fields are
 * read only by OpenPort, so they must be set before it is called. The two static helpers turn
 * unspaced hex into text or into the spaced form.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace PCComm
{
    public class DataReceivedEventArgs : EventArgs
    {
        /// <summary>Each byte as two upper-case hex digits followed by a space.</summary>
        public string HexData;

        public DataReceivedEventArgs(string sHexData)
        {
            HexData = sHexData;
        }
    }

    public class StatusEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The serial link: writes what it is given and reads the port on a background thread,
    /// handing on each chunk that arrives (SerialPort.DataReceived is never raised under Mono).
    /// </summary>
    public class CommunicationManager
    {
        public enum TransmissionType { Hex }

        public delegate void DataReceivedHandler(object sender, DataReceivedEventArgs data);
        public delegate void StatusEventHandler(object sender, StatusEventArgs data);

        public event DataReceivedHandler OnDataReceived;
        public event DataReceivedHandler OnDataSent;
        public event StatusEventHandler OnPortOpen;
        public event StatusEventHandler OnPortClosed;

        public TransmissionType CurrentTransmissionType = TransmissionType.Hex;
        public string PortName = "";
        public string BaudRate = "9600";
        public string DataBits = "8";
        public string Parity = "None";
        public string StopBits = "One";

        private SerialPort comPort;
        private Thread readThread;
        private volatile bool bReading;

        public bool OpenPort()
        {
            // Parse errors are not caught: a non-numeric baud rate or data bits throws
            // FormatException, and Enum.Parse throws ArgumentException for a name it does not know
            // (it is case-sensitive, so "None" works but "none" does not).
            comPort = new SerialPort(PortName, Int32.Parse(BaudRate), (System.IO.Ports.Parity)Enum.Parse(typeof(System.IO.Ports.Parity), Parity),
                Int32.Parse(DataBits), (System.IO.Ports.StopBits)Enum.Parse(typeof(System.IO.Ports.StopBits), StopBits));
            // The 100 ms timeout makes Read throw TimeoutException regularly, so the reader loop
            // re-checks bReading at least that often and ClosePort's Join does not wait
            // indefinitely.
            comPort.ReadTimeout = 100;
            try
            {
                // Only IOException and UnauthorizedAccessException are turned into false; any
                // other exception propagates. After such a failure comPort stays assigned but
                // closed, so a later ClosePort returns false.
                comPort.Open();
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }

            // The flag is set before the thread starts, otherwise the loop could exit at once. A
            // background thread does not keep the process alive.
            bReading = true;
            readThread = new Thread(ReadPort);
            readThread.IsBackground = true;
            readThread.Start();
            if (OnPortOpen != null) { OnPortOpen(this, new StatusEventArgs()); }
            return true;
        }

        public bool ClosePort()
        {
            // A second call, or a call after a failed open, returns false without touching the
            // thread.
            if (comPort == null || !comPort.IsOpen) { return false; }
            bReading = false;
            // Join returns only after the reader has left its loop, including any OnDataReceived
            // handler still running. Callers can therefore rely on every received chunk having
            // been handled once ClosePort returns.
            readThread.Join();
            comPort.Close();
            if (OnPortClosed != null) { OnPortClosed(this, new StatusEventArgs()); }
            return true;
        }

        public void WriteData(byte[] data)
        {
            comPort.Write(data, 0, data.Length);
            if (OnDataSent != null) { OnDataSent(this, new DataReceivedEventArgs(ByteToHex(data, data.Length))); }
        }

        private void ReadPort()
        {
            byte[] buffer = new byte[1024];
            while (bReading)
            {
                int nRead;
                try
                {
                    // Read returns between 1 and 1024 bytes, cut wherever the port delivers them.
                    // A single reply frame can therefore span several OnDataReceived events, and
                    // those handlers run on this thread.
                    nRead = comPort.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException) { continue; }
                if (OnDataReceived != null) { OnDataReceived(this, new DataReceivedEventArgs(ByteToHex(buffer, nRead))); }
            }
        }

        private static string ByteToHex(byte[] data, int nLength)
        {
            // Example: bytes 02 43 become "02-43" and then "02 43 ", so each byte takes exactly
            // three characters, including the trailing space.
            return BitConverter.ToString(data, 0, nLength).Replace("-", " ") + " ";
        }

        /// <summary>
        /// Hex digits without spaces to text; bShowControl writes bytes outside printable ASCII as &lt;XX&gt;.
        /// </summary>
        public static string HexString2Ascii(string sHex, bool bShowControl)
        {
            StringBuilder text = new StringBuilder(sHex.Length / 2);
            // A trailing odd digit is ignored, and a pair that is not hex makes Convert.ToByte
            // throw FormatException. For example, "4332" gives "C2", and with bShowControl "0203"
            // gives "<02><03>".
            for (int i = 0; i + 1 < sHex.Length; i += 2)
            {
                byte b = Convert.ToByte(sHex.Substring(i, 2), 16);
                if (bShowControl && (b < 0x20 || b > 0x7E)) { text.Append("<" + sHex.Substring(i, 2) + ">"); }
                else { text.Append((char)b); }
            }
            return text.ToString();
        }

        /// <summary>
        /// Hex digits without spaces to the form of HexData: each byte followed by a space.
        /// </summary>
        public static string HexStringSpacer(string sHex)
        {
            // Example: "0243" gives "02 43 ".
            StringBuilder spaced = new StringBuilder(sHex.Length * 3 / 2);
            for (int i = 0; i + 1 < sHex.Length; i += 2)
            {
                spaced.Append(sHex, i, 2).Append(' ');
            }
            return spaced.ToString();
        }
    }
}
