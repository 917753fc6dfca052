/*
 * Serves a TCP text interface that mirrors named controls of the main form: each client gets a
 * CHANGE command for every control when it connects, then one for each control whose change
 * handler is UpdateAllTextboxChanges. Initialize must run before Open, since the connect callback
 * reads the form and control list. Separately, four score labels can be posted as form values to a
 * configured web address on a pool thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace ZalleDor
{
    public static class N3FJPTCP
    {
        private static Form form;
        private static List<Control> controls;
        private static Label dialogue;

        // Nothing here answers the API's rig commands yet
        private static RigInterface rig;

        private static TcpListener listener;
        private static readonly List<TcpClient> clients = new List<TcpClient>();

        public static void Initialize(Form f, List<Control> controlSets, Label dialogueLabel, RigInterface rigInterface)
        {
            form = f;
            controls = controlSets;
            dialogue = dialogueLabel;
            rig = rigInterface;
        }

        // A client first gets every control's text
        public static void Open()
        {
            try
            {
                // BeginInvoke reads the controls' text on the UI thread without blocking the
                // caller.
                listener = NetworkBandAndChat.Listen(Variables.N3FJPTCPPort, clients, client => form.BeginInvoke((MethodInvoker)(() =>
                    controls.ForEach(c => NetworkBandAndChat.Write(client, Change(c))))));
                dialogue.Text = "The TCP API is listening on port " + Variables.N3FJPTCPPort + ".";
            }
            catch (Exception err)
            {
                dialogue.Text = "The TCP API can't listen on port " + Variables.N3FJPTCPPort + ": " + err.Message;
            }
        }

        /// <summary>
        /// A control named N holding V produces
        /// &lt;CMD&gt;&lt;CHANGE&gt;&lt;CONTROL&gt;N&lt;/CONTROL&gt;&lt;VALUE&gt;V&lt;/VALUE&gt;&lt;/CMD&gt;
        /// followed by CR LF.
        /// </summary>
        private static string Change(Control c) => "<CMD><CHANGE><CONTROL>" + c.Name + "</CONTROL><VALUE>" + c.Text + "</VALUE></CMD>\r\n";

        public static void UpdateAllTextboxChanges(object sender, EventArgs e) => NetworkBandAndChat.WriteAll(clients, Change((Control)sender));

        public static void Close() => NetworkBandAndChat.Close(listener, clients);
    }

    public static class WebContestStatusUploader
    {
        public static string LabelScore1, LabelScore2, LabelScore3, LabelScore4;
        internal static bool Enabled;
        internal static string Url;

        // Enabled=true and Url=... in WebContestStatus.txt
        public static void LoadPreferences()
        {
            var path = Path.Combine(MainWorker.userPathSettings, "WebContestStatus.txt");
            var lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            // Only an exact Enabled=true line turns uploads on; a missing file leaves them off,
            // and Url falls back to empty.
            Enabled = Array.IndexOf(lines, "Enabled=true") >= 0;
            Url = (Array.Find(lines, l => l.StartsWith("Url=")) ?? "Url=").Substring(4);
        }

        public static void Upload()
        {
            // Values are taken now on the calling thread, so later label changes don't alter this
            // upload.
            var values = new NameValueCollection
            {
                { "LabelScore1", LabelScore1 }, { "LabelScore2", LabelScore2 }, { "LabelScore3", LabelScore3 }, { "LabelScore4", LabelScore4 }
            };
            if (Enabled)
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        new WebClient().UploadValues(Url, values);
                    }
                    catch (Exception)
                    {
                        // The next score tries again
                    }
                });
        }
    }
}
