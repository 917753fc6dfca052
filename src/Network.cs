/*
 * NetworkLogging turns a QSO record into one comma-delimited line and back, and NetworkBandAndChat
 * carries those lines between stations over TCP in messages that end with "<EOR>". Start picks the
 * role by comparing this host's name with ServerName: the named host listens, sends the whole log
 * to each new client and passes every message it reads to its own MessageReceived and to all
 * clients, while any other host connects and raises MessageReceived for each message from the
 * server. A client's outgoing text goes through SendFromClientToServer, which keeps it until a
 * write succeeds, and ConnectToServer does nothing while a connection is live, so a timer may call
 * it repeatedly. The clients list and QSOList.QSOlist are shared with background threads and
 * guarded by locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ZalleDor
{
    public static class NetworkLogging
    {
        public static bool TCPNetworkLogging;

        // This station is not the server
        internal static bool TCPNetworkClient;

        /// <summary>
        /// This text forms the XMLDATA payload of network ADD messages.
        /// </summary>
        public static string CreateStringRecord(VariablesQSORecord qso) => StringFunctions.CommaDelimit(qso.ToRow());

        public static VariablesQSORecord ParseStringRecord(string line) => VariablesQSORecord.FromRow(StringFunctions.ParseCommaDelimitedData(line));
    }

    public class NetworkBandAndChat
    {
        public static bool NetworkFunctionsEnabled;
        public static string ServerName = "localhost";
        public static int Port = 1200;
        internal static readonly string thisClientName = Dns.GetHostName();

        public event Action<string> MessageReceived;

        private TcpListener listener;
        private TcpClient server;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private string unsent;

        // The host named ServerName serves
        public void Start()
        {
            // The comparison ignores case, so "localhost" only matches a host of that name.
            NetworkLogging.TCPNetworkClient = !thisClientName.Equals(ServerName, StringComparison.OrdinalIgnoreCase);
            if (NetworkLogging.TCPNetworkClient)
                ConnectToServer();
            else
                listener = Listen(Port, clients, client =>
                {
                    // A client is first sent every logged QSO
                    lock (QSOList.QSOlist)
                        foreach (var qso in QSOList.QSOlist)
                            Write(client, "<BOR><NTWK><FROM>" + thisClientName + "</FROM><TRANSACTION>ADD</TRANSACTION><XMLDATA>" +
                                          NetworkLogging.CreateStringRecord(qso) + "</XMLDATA><EOR>");
                    // After the backlog each client gets its own background reader, and each
                    // complete message it sends goes through SendFromServerToClients, so the
                    // server logs it and echoes it to every client, the sender included.
                    new Thread(() => Read(client, "<EOR>", SendFromServerToClients)) { IsBackground = true }.Start();
                });
        }

        internal static TcpListener Listen(int port, List<TcpClient> clients, Action<TcpClient> accepted)
        {
            // IPAddress.Any accepts connections on every interface.
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        // The backlog is sent and the client added under the same lock WriteAll
                        // takes, so no broadcast can reach a new client before its backlog.
                        lock (clients)
                        {
                            accepted(client);
                            clients.Add(client);
                        }
                    }
                }
                catch (Exception)
                {
                    // The listener is stopped
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        internal void ConnectToServer()
        {
            if (server != null) return;
            try
            {
                // server is set before the empty send so that text queued while disconnected is
                // flushed at once.
                var connection = server = new TcpClient(ServerName, Port);
                SendFromClientToServer("");
                new Thread(() =>
                {
                    Read(connection, "<EOR>", MessageReceived);
                    // Clears server only if no newer connection has replaced it, which lets the
                    // next timer call reconnect.
                    if (server == connection) server = null;
                }) { IsBackground = true }.Start();
            }
            catch (Exception)
            {
                // tmrTCPCheckRequest tries again
                server = null;
            }
        }

        // Hands on each message that ends with end
        internal static void Read(TcpClient client, string end, Action<string> handle)
        {
            // Reads one character at a time and checks the cheap last-character match before
            // EndsWith; with end "<EOR>" only a '>' triggers the full test. Handed-on messages
            // include the terminator, and text after the last terminator is dropped when the
            // stream ends.
            var message = new StringBuilder();
            try
            {
                var reader = new StreamReader(client.GetStream());
                for (var c = reader.Read(); c >= 0; c = reader.Read())
                    if (message.Append((char)c)[message.Length - 1] == end[end.Length - 1] && message.ToString().EndsWith(end))
                    {
                        handle(message.ToString());
                        message.Clear();
                    }
            }
            catch (Exception)
            {
                // The connection is closed
            }

            // The client is closed however reading ended.
            client.Close();
        }

        internal static bool Write(TcpClient client, string message)
        {
            try
            {
                // Sent as UTF-8 with nothing added, so the caller supplies any terminator.
                var bytes = Encoding.UTF8.GetBytes(message);
                client.GetStream().Write(bytes, 0, bytes.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void WriteAll(List<TcpClient> clients, string message)
        {
            // Clients whose write fails are removed, so one broken connection doesn't stop
            // delivery to the rest.
            lock (clients) clients.RemoveAll(c => !Write(c, message));
        }

        internal static void Close(TcpListener listener, List<TcpClient> clients)
        {
            if (listener != null) listener.Stop();
            lock (clients)
            {
                clients.ForEach(c => c.Close());
                clients.Clear();
            }
        }

        public void SendFromServerToClients(string message)
        {
            // The server handles its own copy first, then relays it to every client.
            MessageReceived(message);
            WriteAll(clients, message);
        }

        // Kept until the server is reached
        public void SendFromClientToServer(string message)
        {
            // With no server or a failed write, Write returns false and the text stays queued; the
            // empty send made by ConnectToServer flushes it once a connection is made.
            unsent += message;
            if (Write(server, unsent)) unsent = "";
        }

        public void StopService()
        {
            // listener is null on a client and server is null on the server; Close and the null
            // check allow for both.
            Close(listener, clients);
            if (server != null) server.Close();
        }
    }
}
