/*
 * Drives Form1 in-process the way a user would: key presses go through the protected OnKeyPress by
 * reflection, and Until pumps the message loop while waiting for each result. Every test first
 * writes a fresh settings folder under the temp path from the saved defaults plus its own lines,
 * and clears the shared contact list. Loopback listeners and clients act as the DX cluster, the
 * network server or client and the API peer, and an HttpListener receives the web status posts.
 * Most assertions join several observed values into one string and compare it once.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZalleDor;

// One test thread, as Mono's forms want
[assembly: CollectionBehavior(DisableTestParallelization = true, MaxParallelThreads = 1)]

// Each job through Form1 as Program shows it, in a new settings folder, with loopback peers
public class JobTests : IDisposable
{
    /// <summary>
    /// Captured once by saving settings from an empty folder; Defaults is still null while this
    /// runs, which is why Settings falls back to its argument. The userPathFile line is dropped so
    /// each test keeps its own log path.
    /// </summary>
    private static readonly string[] Defaults = SaveDefaults();
    private static string Answered;
    private Form1 f;

    /// <summary>
    /// ToList copies the list first because closing a form removes it from OpenForms.
    /// </summary>
    public void Dispose() => Application.OpenForms.Cast<Form>().ToList().ForEach(form => form.Close());

    private static string[] SaveDefaults()
    {
        Settings(new string[0]);
        MainWorker.SaveSettings();
        return File.ReadAllLines(MainWorker.userPathSettings + "/Settings.txt").Where(l => !l.Contains("userPathFile")).ToArray();
    }

    private static string Settings(string[] settings, params string[] calls)
    {
        // A new GUID folder per call keeps files from one test away from the next.
        MainWorker.userPathSettings = Directory.CreateDirectory(Path.GetTempPath() + "/zalledor/" + Guid.NewGuid() + "/Africa-Int-DX").FullName;
        File.WriteAllLines(MainWorker.userPathSettings + "/Settings.txt", (Defaults ?? settings).Concat(settings));
        MainWorker.OpenSettings();
        // QSOlist is static, so contacts from an earlier test would otherwise remain.
        QSOList.QSOlist.Clear();
        // Each call becomes a 20 m contact worth one point in the country call + "land", so n
        // calls give n contacts, n points and n multipliers, with keys from 1.
        if (calls.Length > 0) File.WriteAllLines(MainWorker.userPathFile, calls.Select((c, i) => NetworkLogging.CreateStringRecord(
            new VariablesQSORecord { fldPrimaryKey = i + 1, fldCall = c, fldBand = "20", fldCountryWorked = c + "land", fldPoints = 1 })));
        return MainWorker.userPathSettings;
    }

    private void Start(params string[] settings)
    {
        Settings(settings);
        Open();
    }

    private void Open()
    {
        f = new Form1();
        f.Show();
        // The title showing "Unregistered" marks start-up as finished.
        Until(() => f.Text.Contains("Unregistered"));
    }

    // Starts again, as a new process would
    private void Restart()
    {
        // Closing saves the settings; loading the defaults before the saved file resets every
        // static value first, so only what was written to disk survives, as in a new process.
        f.Close();
        var file = MainWorker.userPathSettings + "/Settings.txt";
        var saved = File.ReadAllLines(file);
        File.WriteAllLines(file, Defaults);
        MainWorker.OpenSettings();
        File.WriteAllLines(file, saved);
        MainWorker.OpenSettings();
        Open();
    }

    private static void Until(Func<bool> done)
    {
        var ok = false;
        // Polls every 5 ms for up to nine seconds, pumping messages in between, and asserts the
        // last result.
        for (var end = DateTime.Now.AddSeconds(9); !(ok = done()) && DateTime.Now < end; Thread.Sleep(5)) Application.DoEvents();
        Assert.True(ok);
    }

    // Keys go to the box with the focus, or the one given
    private void Type(string keys, TextBox to = null)
    {
        foreach (var c in keys)
        {
            // Without a target, the focused box is looked up at each character, so keys that move
            // focus send what follows to the new box.
            var box = to ?? (TextBox)f.ActiveControl;
            var e = new KeyPressEventArgs(c);
            typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { e });
            // Unhandled characters are inserted as typing would insert them.
            if (!e.Handled) box.SelectedText = e.KeyChar.ToString();
            // Waiting for the background save after each key lets later checks read the log file.
            Until(() => !f.backgroundWorker1.IsBusy);
        }
    }

    // Answers the next dialog, keeping its type
    private static System.Windows.Forms.Timer Answer(DialogResult answer)
    {
        // Every 300 ms any modal form gets the answer and its type is recorded; the timer is
        // returned so a using block disposes it if no dialog appears.
        var timer = new System.Windows.Forms.Timer { Interval = 300, Enabled = true };
        timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(d => d.Modal).ToList().ForEach(d =>
        {
            Answered = d.GetType().Name;
            d.DialogResult = answer;
            timer.Dispose();
        });
        return timer;
    }

    private static TcpListener Listen(int port = 0)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return listener;
    }

    private static int FreePort()
    {
        var listener = Listen();
        // Port 0 lets the system choose; the listener is stopped so the program can bind that
        // port.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string Receive(TcpClient peer, string text)
    {
        var got = "";
        var bytes = new byte[65536];
        // Appends whatever bytes are waiting until the text appears, and returns all of it.
        Until(() => (got += peer.Available > 0 ? Encoding.UTF8.GetString(bytes, 0, peer.GetStream().Read(bytes, 0, bytes.Length)) : "").Contains(text));
        return got;
    }

    // Reads to the end that the program's close makes
    private static void Closed(TcpClient peer)
    {
        // Read returns 0 once the program closes its end; if that takes over nine seconds the
        // timeout exception fails the test.
        peer.ReceiveTimeout = 9000;
        while (peer.GetStream().Read(new byte[65536], 0, 65536) > 0)
        {
        }
    }

    private static void Send(TcpClient peer, string text) => peer.GetStream().Write(Encoding.UTF8.GetBytes(text), 0, Encoding.UTF8.GetByteCount(text));

    /// <summary>
    /// Column 4 of each row, the 20 m country count, the four score labels and the next serial.
    /// </summary>
    private string Show() => string.Join(" ", f.listView1.Items.Cast<ListViewItem>().Select(i => i.SubItems[4].Text)) + " " + f.lstCountryWorked20.Items.Count +
        " " + f.lblQSOs.Text + " " + f.lblPoints.Text + " " + f.lblMults.Text + " " + f.lblScorePoints.Text + " " + f.lblSerialNext.Text;

    [Fact]
    public void StartListsTheSavedLogNewestFirst()
    {
        Settings(new string[0], "K1ABC", "DL1AA");
        Open();
        // Two saved contacts list newest first, each one point and one country, so the score is 2
        // × 2 = 4 and the next serial 3.
        Assert.Matches(@"^1 DL1AA K1ABC 2 QSOs: 2 Points: 2 Mults: 2 4 3 \d\d:\d\d$", f.listView1.Columns[4].DisplayIndex + " " + Show() + " " + f.lblTimeUTC.Text);
    }

    [Fact]
    public void EnterLogsTheContact()
    {
        Start();
        // Spaces move through call, received, serial, sent, country, continent and points; Enter
        // logs three points in one country, for a score of 3, and returns focus to the call.
        Type("k1abc 59 12 599 Kenya AF 3\r");
        Assert.Equal("K1ABC 1 QSOs: 1 Points: 3 Mults: 1 3 2 True", Show() + f.txtEntryCountryWorked.Text + " " + (f.ActiveControl == f.txtEntryCall));
        Assert.Contains("\"K1ABC\"", File.ReadAllText(MainWorker.userPathFile));
    }

    [Fact]
    public void EntryKeys()
    {
        Start();
        Type("k1abc59 ");
        Variables.LeapOverRSTFields = true;
        Type("5", f.txtEntryCall);
        f.txtEntryClass.Text = "2A";
        Type("e", f.txtEntryClass);
        // Compares the call and RST boxes, whether the serial box has focus, and the class and
        // section boxes.
        Assert.Equal("K1ABC5 59 True 2A E", string.Join(" ", f.txtEntryCall.Text, f.txtEntryRSTR.Text, f.ActiveControl == f.txtEntrySerialNoR, f.txtEntryClass.Text, f.txtEntrySection.Text));
    }

    [Fact]
    public void EmptyCallsAndDupesAreRefusedUnlessAllowed()
    {
        Start();
        Type("\r");
        var refusals = f.lblDialogue.Text;
        Type("k1abc\rk1abc\r");
        f.allowDuplicatesToolStripMenuItem.PerformClick();
        Type("\r");
        // Expected: the empty call is refused, the second K1ABC is a dupe on 20 m CW, and after
        // allowing duplicates it is logged, making two contacts.
        Assert.Equal("Please enter a call. K1ABC is a dupe on 20 m CW. 2", refusals + " " + f.lblDialogue.Text + " " + QSOList.QSOlist.Count);
    }

    [Fact]
    public void EmptyRSTsFollowTheModeWhenRecorded()
    {
        Start();
        Type("k1abc 57\r");
        f.mnuMode.DropDownItems[1].PerformClick();
        Type("k1abc\r");
        f.recordRSTToolStripMenuItem.PerformClick();
        Type("dl1aa 57\r");
        // Pairs of received and sent RST: the CW contact with 57 typed sends 599, the SSB contact
        // with none gets 59 both ways, and once recording is off DL1AA keeps neither.
        Assert.Equal("57 599 59 59  ", string.Join(" ", QSOList.QSOlist.Select(q => q.fldRstR + " " + q.fldRstS)));
    }

    [Fact]
    public void TheTrialEndsAfterThirtyContacts()
    {
        // Thirty saved contacts; the next entry brings the splash dialog, the form is disposed,
        // and the log holds 31 lines.
        Settings(new string[0], Enumerable.Range(0, 30).Select(i => "K" + i).ToArray());
        Open();
        Answer(DialogResult.OK);
        Type("k1abc\r");
        Assert.Equal("frmSplash True True 31", Answered + " " + f.IsDisposed + " " + File.Exists(MainWorker.userPathSettings + "/Settings.txt") + " " +
            File.ReadAllLines(MainWorker.userPathFile).Length);
    }

    [Fact]
    public void CloseAndStartAgainKeepsSettingsPlaceAndColumns()
    {
        Start();
        Type("k1abc 599 1 599 Kenya\r");
        // Window position, a width, a column order, a setting and the flag to save the order, all
        // expected to survive the restart along with one backup file.
        f.Left = 40;
        f.listView1.Columns[4].Width = 222;
        f.listView1.Columns[13].DisplayIndex = 0;
        f.NeedToSaveColumnOrder = true;
        MainWorker.RefreshRate = 500;
        Restart();
        Assert.Equal("500 40 222 0 1", string.Join(" ", MainWorker.RefreshRate, f.Left, f.listView1.Columns[4].Width, f.listView1.Columns[13].DisplayIndex,
            Directory.GetFiles(MainWorker.userPathSettings + "/Backup").Length));
        // The history line holds call, an empty name, then the country.
        Assert.Contains("\"K1ABC\",\"\",\"Kenya\"", File.ReadAllText(MainWorker.userPathSettings + "/History.txt"));
    }

    [Fact]
    public void WatchListAnswersForACall()
    {
        // The watch list sits in a sibling ACLog folder; the quoted comment keeps its comma and
        // W1XYZ has none.
        File.WriteAllText(Directory.CreateDirectory(Settings(new string[0]) + "/../ACLog").FullName + "/WatchList.txt", "K1ABC, \"Old friend, Boston\"\nW1XYZ");
        using (Answer(DialogResult.OK)) WatchList.OpenWatchListFile();
        Assert.Equal("Old friend, BostonTrue True False", string.Join(" ", new[] { "K1ABC", "W1XYZ", "DL1AA" }.Select(c => WatchList.SearchWatchList(c) + WatchList.SearchWatchListBool(c))));
    }

    [Fact]
    public void BandAndModeMenus()
    {
        Start();
        // Band item 2 is "40" in the order 160, 80, 40, and mode item 1 is SSB, which is logged as
        // PH.
        f.mnuBand.DropDownItems[2].PerformClick();
        f.mnuMode.DropDownItems[1].PerformClick();
        Type("k1abc\r");
        Assert.Equal("40 m SSB True Red 40 PH", string.Join(" ", f.lblBand.Text, f.lblMode.Text, ((ToolStripMenuItem)f.mnuBand.DropDownItems[2]).Checked,
            f.lbl40.ForeColor.Name, QSOList.QSOlist[0].fldBand, QSOList.QSOlist[0].fldModeContest));
    }

    /// <summary>
    /// Checked and Enabled of every item in the Options menu, in order.
    /// </summary>
    private string Options() => string.Join(" ", f.recordRSTToolStripMenuItem.Owner.Items.OfType<ToolStripMenuItem>().Select(o => o.Checked + "" + o.Enabled));

    [Fact]
    public void OptionsTakeEffectAndAreSettings()
    {
        Start();
        // Reverse then Skip(1) clicks every option except the last, post-contest entry.
        f.recordRSTToolStripMenuItem.Owner.Items.OfType<ToolStripMenuItem>().Reverse().Skip(1).ToList().ForEach(o => o.PerformClick());
        var options = Options();
        Assert.True(Variables.FillFieldsWhenTabbingFromCall && !Variables.RecordRST);
        Restart();
        // Record RST is now off, so leap-over shows checked but disabled; the same states must
        // come back after the restart.
        Assert.Equal("TrueTrue TrueTrue FalseTrue TrueFalse TrueTrue TrueTrue TrueTrue FalseTrue", options);
        Assert.Equal(options, Options());
    }

    [Fact]
    public void PostContestEntryLogsTheTypedDateAndTime()
    {
        Start();
        f.postContestEntryToolStripMenuItem.PerformClick();
        f.txtEntryTimeOn.Text = "1234";
        // "?" does not parse, so the first Enter is refused; the valid date is then logged with
        // slashes along with the typed time.
        f.txtEntryDate.Text = "?";
        Type("k1abc\r");
        f.txtEntryDate.Text = "2026-03-01";
        Type("\r");
        Assert.Equal("True 2026/03/01 1234", f.txtEntryDate.Visible + " " + QSOList.QSOlist[0].fldDateStr + " " + QSOList.QSOlist[0].fldTimeOnStr);
    }

    [Fact]
    public void LeavingTheCallFillsEmptyFieldsFromHistory()
    {
        // Fields after the call are name, country and continent.
        File.WriteAllText(Settings(new[] { "Variables.FillFieldsWhenTabbingFromCall=True" }) + "/History.txt", "K1ABC,Bob,USA,NA");
        Open();
        f.txtEntryCountryWorked.Text = "Canada";
        Type("k1abc ");
        Assert.Equal("Bob Canada NA", f.txtEntryNameR.Text + " " + f.txtEntryCountryWorked.Text + " " + f.txtEntryContinent.Text);
    }

    [Fact]
    public void OpTimeGrowsOnlyWhileTracked()
    {
        Start("Variables.OperatingTime=01:00:00");
        f.btnOpTime.PerformClick();
        // One hour saved plus two seconds tracked, then the button stops tracking and the label
        // must stay put for two more seconds.
        Until(() => f.lblOpTime.Text == "Op time 1:00:02");
        f.btnOpTime.PerformClick();
        var end = DateTime.Now.AddSeconds(2);
        Until(() => DateTime.Now > end);
        Assert.Equal("Op time 1:00:02 Start tracking op time", f.lblOpTime.Text + " " + f.btnOpTime.Text);
    }

    [Fact]
    public void NewContestBacksUpAndEmptiesTheLogAfterYes()
    {
        Settings(new string[0], "K1ABC");
        Open();
        // No must leave the log as shown; Yes must empty it, remove the log file and leave exactly
        // one backup.
        Answer(DialogResult.No);
        f.mnuStartANewContestUsingTheCurrentDatabaseToolStripMenuItem.PerformClick();
        var before = Show();
        Answer(DialogResult.Yes);
        f.mnuStartANewContestUsingTheCurrentDatabaseToolStripMenuItem.PerformClick();
        Assert.Equal("K1ABC 1 QSOs: 1 Points: 1 Mults: 1 1 2 | 0 QSOs: 0 Points: 0 Mults: 0 0 1 False", before + " |" + Show() + " " + File.Exists(MainWorker.userPathFile));
        Assert.Single(Directory.GetFiles(MainWorker.userPathSettings + "/Backup"));
    }

    [Fact]
    public void AboutShowsTheLogo()
    {
        Start();
        Answer(DialogResult.OK);
        f.aboutToolStripMenuItem.PerformClick();
        Assert.Equal("frmFENVIDEXLogo", Answered);
    }

    /// <summary>
    /// The second spot has extra spaces and a comment; it is expected at row 0 with its watch-list
    /// note, the first spot at row 1 with none.
    /// </summary>
    private const string Spots = "DX de W1XYZ: 7010.0 DL1AA 1235Z\r\nDX de W1XYZ:    14025.0  K1ABC    CQ  1234Z\r\n";

    private TcpClient StartWithCluster(string setting = "")
    {
        // The cluster listens on a free port before the program starts, which connects and sends
        // the operator call.
        var port = FreePort();
        var cluster = Listen(port);
        var folder = Settings(new[] { setting, "TelnetWorker.Enabled=True", "Variables.userOperator=ZS1ABC", "TelnetWorker.Port=" + port }) + "/../ACLog";
        File.WriteAllText(Directory.CreateDirectory(folder).FullName + "/WatchList.txt", "K1ABC,Old friend");
        Open();
        var peer = cluster.AcceptTcpClient();
        Receive(peer, "ZS1ABC");
        return peer;
    }

    private string Entry() => f.txtEntryCall.Text + " " + f.txtEntryFrequency.Text + " " + f.lvDXSpot.SelectedIndices[0];

    [Fact]
    public void StartLogsInToTheClusterAndCloseLeavesIt()
    {
        var peer = StartWithCluster();
        Assert.True(f.lvDXSpot.Visible);
        f.Close();
        Closed(peer);
    }

    [Fact]
    public void SpotsAreListedWithTheirWatchListStatus()
    {
        Send(StartWithCluster(), Spots);
        Until(() => f.lvDXSpot.Items.Count == 2);
        var row = f.lvDXSpot.Items[0].SubItems;
        Assert.Equal("K1ABC 14025.0 Old friend CQ 1234 ", string.Join(" ", row[1].Text, row[2].Text, row[4].Text, row[5].Text, row[7].Text,
            f.lvDXSpot.Items[1].SubItems[4].Text));
    }

    [Fact]
    public void SpotDXOnEntryPostsTheContact()
    {
        var peer = StartWithCluster("Variables.SpotStationsOnEntry=True");
        f.txtEntryFrequency.Text = "14025.0";
        Type("k1abc\r");
        Receive(peer, "DX 14025.0 K1ABC");
    }

    [Fact]
    public void JumpToNextDXSpotFillsTheEntryBoxes()
    {
        Send(StartWithCluster("DXFiltering.JumpToNextDXSpotOnEntry=True"), Spots);
        Until(() => f.lvDXSpot.Items.Count == 2);
        // Logging a contact fills the entry from spot row 0, and the next Enter moves on to row 1.
        Type("zs6xx\r");
        var first = Entry();
        Type("\r");
        Assert.Equal("K1ABC 14025.0 0 DL1AA 7010.0 1", first + " " + Entry());
    }

    [Fact]
    public void AnUnreachableClusterIsReported()
    {
        Start("TelnetWorker.Enabled=True", "TelnetWorker.Port=" + FreePort());
        Until(() => f.lblDialogue.Text.Contains("not reachable"));
    }

    private TcpClient StartServer(params string[] calls)
    {
        // ServerName set to this host's name in capitals makes the program take the server role.
        Settings(new[] { "NetworkLogging.TCPNetworkLogging=True", "NetworkBandAndChat.ServerName=" + Dns.GetHostName().ToUpper(), "NetworkBandAndChat.Port=" + FreePort() }, calls);
        Open();
        return new TcpClient("localhost", NetworkBandAndChat.Port);
    }

    [Fact]
    public void TheServerLogsItsOwnAndItsClientsContacts()
    {
        var client = StartServer();
        Type("k1abc\r");
        Receive(client, "\"K1ABC\"");
        // A client's ADD is echoed back to it and logged by the server, so the log file gets a
        // second line.
        Send(client, "<BOR><NTWK><TRANSACTION>ADD</TRANSACTION><XMLDATA>\"2\",\"\",\"\",\"20\",\"DL1AA\"</XMLDATA><EOR>");
        Receive(client, "\"DL1AA\"");
        Until(() => f.listView1.Items.Count == 2);
        Assert.Equal(2, File.ReadAllLines(MainWorker.userPathFile).Length);
    }

    [Fact]
    public void AClientLogsThroughTheServer()
    {
        var port = FreePort();
        var server = Listen(port);
        // With ServerName left at its default the program connects as a client to this listener.
        Start("NetworkLogging.TCPNetworkLogging=True", "NetworkBandAndChat.Port=" + port);
        var peer = server.AcceptTcpClient();
        Type("k1abc\r");
        Assert.Empty(f.listView1.Items);
        // Nothing is listed until the message comes back from the server, as it would be relayed;
        // a client writes no log file.
        Send(peer, Receive(peer, "<EOR>"));
        Until(() => f.listView1.Items.Count == 1);
        Assert.False(File.Exists(MainWorker.userPathFile));
    }

    [Fact]
    public void ClientsGetTheWholeLogWhicheverStartsFirst()
    {
        // A new client first gets the server's whole saved log; then a client started before its
        // server queues its contact and delivers it once the server appears.
        Receive(StartServer("K1ABC", "DL1AA"), "\"DL1AA\"");
        f.Close();
        Start("NetworkLogging.TCPNetworkLogging=True", "NetworkBandAndChat.Port=" + FreePort());
        Type("k1abc\r");
        var server = Listen(NetworkBandAndChat.Port);
        Until(server.Pending);
        Receive(server.AcceptTcpClient(), "K1ABC");
    }

    [Fact]
    public void ClosingEitherStationClosesItsConnections()
    {
        // Only the test's first connection is closed; the server keeps serving the next one.
        StartServer().Close();
        var client = new TcpClient("localhost", NetworkBandAndChat.Port);
        Type("k1abc\r");
        Receive(client, "K1ABC");
        f.Close();
        Closed(client);
    }

    [Fact]
    public void TheApiSendsEveryTextThenEachChange()
    {
        Start("Variables.N3FJPTCPEnabled=True", "Variables.N3FJPTCPPort=" + FreePort());
        var api = new TcpClient("localhost", Variables.N3FJPTCPPort);
        // The API peer first receives every control's text, then one change message per edit, such
        // as the typed call and the band label.
        Receive(api, "<CONTROL>lblSerialNext</CONTROL><VALUE>1</VALUE>");
        Type("k");
        f.mnuBand.DropDownItems[0].PerformClick();
        Assert.Contains("<CONTROL>txtEntryCall</CONTROL><VALUE>K</VALUE>", Receive(api, "<CMD><CHANGE><CONTROL>lblBand</CONTROL><VALUE>160 m</VALUE></CMD>"));
        f.Close();
        Closed(api);
    }

    [Fact]
    public void TheWebStatusPostsEachScore()
    {
        var url = "http://localhost:" + FreePort() + "/";
        var web = new HttpListener();
        web.Prefixes.Add(url);
        web.Start();
        File.WriteAllText(Settings(new string[0]) + "/WebContestStatus.txt", "Enabled=true\nUrl=" + url);
        Open();
        Type("k1abc\r");
        // Waits for a post that carries "QSOs: 1"; with the receiver stopped afterwards, logging
        // must still work.
        for (var score = ""; !score.Contains("QSOs: 1&"); )
        {
            var post = web.GetContextAsync();
            Assert.True(post.Wait(9000));
            score = WebUtility.UrlDecode(new StreamReader(post.Result.Request.InputStream).ReadToEnd());
        }

        web.Stop();
        Type("dl1aa\r");
        Assert.Equal(2, QSOList.QSOlist.Count);
    }
}
