/*
 * Holds the radio and keyer hooks: a serial port for the rig, a mode classifier, and stop or close
 * calls for CW, Winkey and an API client. Rig and port names are static settings shared by every
 * instance, while each RigInterface owns its own SerialPort.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;

namespace ZalleDor
{
    public class RigInterface
    {
        public static string RigName = "None";
        public static string PortName = "COM1";

        public event Action<string> StatusMessage;

        private SerialPort port;

        public static string PH_CWorDig(string mode)
        {
            mode = mode.ToUpper();
            // CW stays CW, the voice modes listed become PH, and anything else, an empty string
            // included, becomes DIG; rtty gives DIG.
            return mode == "CW" ? "CW" : Array.IndexOf(new[] { "SSB", "USB", "LSB", "AM", "FM", "PH" }, mode) >= 0 ? "PH" : "DIG";
        }

        // Nothing here talks to the rig yet
        public bool OpenPort()
        {
            try
            {
                port = new SerialPort(PortName);
                port.Open();
            }
            catch (Exception err)
            {
                // StatusMessage is raised directly, so it needs a subscriber.
                StatusMessage(RigName + " on " + PortName + ": " + err.Message);
            }

            return port.IsOpen;
        }

        public void ClosePort()
        {
            if (port != null) port.Close();
        }
    }

    public static class CW
    {
        // Nothing here keys CW yet
        internal static bool keyboardSending, processingCWBuffer;

        public static event EventHandler SendingComplete;

        public static void StopSendingNow()
        {
            keyboardSending = false;
            processingCWBuffer = false;
            // Both flags are cleared before the event, so handlers already see sending stopped;
            // the sender is null.
            if (SendingComplete != null) SendingComplete(null, EventArgs.Empty);
        }
    }

    public static class Winkey
    {
        // Nothing here opens a Winkeyer yet
        internal static bool WinkeyOpen;

        public static void CloseWinkey() => WinkeyOpen = false;
    }

    public static class N3FJPAPIClient
    {
        // Nothing here opens the API client yet
        internal static TcpClient client;

        public static void CloseClient()
        {
            if (client != null) client.Close();
            client = null;
        }
    }
}
