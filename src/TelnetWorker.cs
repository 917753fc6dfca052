/*
 * Connects to a DX cluster over telnet, logs in with the operator's call and reads lines on a
 * background thread. Each line that matches the spot pattern becomes a row at the top of the list
 * held in ResizeDXSpotting. Host, port and the enabled flag are static settings; each instance
 * owns its connection and spot counter.
 */
using System;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace ZalleDor
{
    public class TelnetWorker
    {
        public static bool Enabled;
        public static string Host = "localhost";
        public static int Port = 7300;

        // DX de SPOTTER: FREQ CALL COMMENT HHMMZ
        private static readonly Regex Spot = new Regex(@"DX de (\S+):\s+(\S+)\s+(\S+)\s*(.*?)\s*(\d{4})Z");

        private TcpClient client;
        private int spots;

        public bool TelnetEnabled() => Enabled;

        public void StartDXSpottingFormInvisibly()
        {
            WatchList.OpenWatchListFile();
            if (Enabled) OpenTelnet();
        }

        public void OpenTelnet()
        {
            try
            {
                client = new TcpClient(Host, Port);
                NetworkBandAndChat.Write(client, Variables.userOperator + "\r\n");
                // IsBackground lets the program exit while this read loop still waits on the
                // socket.
                new Thread(() => NetworkBandAndChat.Read(client, "\n", ListSpot)) { IsBackground = true }.Start();
            }
            catch (Exception err)
            {
                var f = ResizeDXSpotting.f;
                f.BeginInvoke((MethodInvoker)(() => f.Controls["lblDialogue"].Text = "The DX cluster " + Host + ":" + Port + " is not reachable: " + err.Message));
            }
        }

        private void ListSpot(string line)
        {
            var g = Spot.Match(line).Groups;
            // Groups: 2 frequency, 3 call, 4 comment, 5 time, placed in columns 2, 1, 5 and 7. The
            // counter advances even for lines that don't match.
            var row = new ListViewItem(new[] { (++spots).ToString(), g[3].Value, g[2].Value, "", WatchList.SearchWatchList(g[3].Value), g[4].Value, "",
                g[5].Value, "", "", "" });
            if (g[0].Success) ResizeDXSpotting.f.BeginInvoke((MethodInvoker)(() => ResizeDXSpotting.c.Items.Insert(0, row)));
        }

        public void CloseTelnet()
        {
            if (client != null) client.Close();
        }

        public void SpotDX(VariablesQSORecord qso)
        {
            if (qso.fldFrequency.Length > 0) NetworkBandAndChat.Write(client, "DX " + qso.fldFrequency + " " + qso.fldCall + "\r\n");
        }
    }
}
