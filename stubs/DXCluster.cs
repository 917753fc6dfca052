// A DX cluster stand-in for trying DX spotting, not a real cluster: on loopback (port 7300 or the argument)
// it asks each client's call, then sends every "DX freq call comment" posted to all as a "DX de" spot.
// Build: mcs stubs/DXCluster.cs    Run: mono stubs/DXCluster.exe 7300
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public static class DXCluster
{
    private static readonly List<StreamWriter> clients = new List<StreamWriter>();

    public static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 7300);
        listener.Start();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)).Start();
        }
    }

    private static void Serve(TcpClient client)
    {
        var reader = new StreamReader(client.GetStream());
        var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
        try
        {
            writer.Write("login: ");
            var call = reader.ReadLine().Trim().ToUpper();
            lock (clients) clients.Add(writer);
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                var p = line.Trim().Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
                // Any line other than a DX post is dropped without a reply, unlike a real cluster,
                // which answers other commands.
                if (p.Length < 3 || p[0].ToUpper() != "DX") continue;
                var spot = "DX de " + call + ": " + p[1] + " " + p[2].ToUpper() + " " + (p.Length > 3 ? p[3] : "") + " " + DateTime.UtcNow.ToString("HHmm") + "Z";
                lock (clients) clients.ForEach(c => c.WriteLine(spot));
            }
        }
        catch (Exception)
        {
            // The client has gone
        }

        lock (clients) clients.Remove(writer);
        client.Close();
    }
}
