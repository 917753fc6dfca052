/*
 * Runs the main window's behaviour once its controls exist: column layout files, colours and
 * fonts, band and mode menus, options, new contests, history fill, per-band multiplier lists,
 * scoring, checks before logging, clocks and contacts that arrive over the network. Band and mode
 * are kept in Variables, and each menu click writes the new value there, then refreshes the
 * checkmarks and labels from it. SectionLists links each band suffix to its country ListBox, so
 * the multiplier, colour and score methods can only run after PopulateMasterSectionList has filled
 * it. Contacts are read from and added to the shared QSOList.QSOlist, and score labels are rebuilt
 * from it and from MainWorker's totals.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZalleDor
{
    public partial class Form1
    {
        /// <summary>
        /// TrackOperatingTime is flipped by btnOpTime and read on every fileTimer tick;
        /// PostContestMode follows its menu checkmark; TCPEntryVerified is set once a network ADD
        /// has been logged.
        /// </summary>
        internal bool accessingDatabase, TCPEntryVerified, PostContestMode, TrackOperatingTime;
        /// <summary>
        /// LoadingForm1 starts true, so column resizes and reorders made while the form is being
        /// set up do not flag the layout for saving.
        /// </summary>
        internal bool LoadingForm1 = true, NeedToSaveColumnOrder, NeedToSaveColumnWidth;
        internal string LastEnteredCall;
        internal RigInterface RFI = new RigInterface();
        /// <summary>
        /// tmrTCPCheckRequest calls ConnectToServer on this object every five seconds until the
        /// form closes.
        /// </summary>
        internal NetworkBandAndChat NBaC = new NetworkBandAndChat();
        internal Form formNetworkDisplay = new Form { Text = "Network Display" };

        /// <summary>
        /// Keys are the ListBox names minus the 16-character prefix "lstCountryWorked", so
        /// "lstCountryWorked160" becomes "160"; the same suffix names the band menu items and the
        /// "lbl" + band header labels.
        /// </summary>
        internal Dictionary<string, ListBox> SectionLists;
        /// <summary>
        /// Set when the form is built, so the first tick measures from then.
        /// </summary>
        private DateTime lastTick = DateTime.UtcNow;

        // Column widths, and columns in display order
        private static int[] OpenColumnFile(string name)
        {
            // A missing file gives an empty array, and the callers then change nothing; the text
            // "80,120,60" gives {80, 120, 60}, while any entry that is not an integer makes
            // int.Parse throw.
            var path = Path.Combine(MainWorker.userPathSettings, name);
            return File.Exists(path) ? File.ReadAllText(path).Split(',').Select(int.Parse).ToArray() : new int[0];
        }

        /// <summary>
        /// Overwrites the file with values joined by commas and no trailing comma, which is the
        /// format OpenColumnFile splits.
        /// </summary>
        private void SaveColumnFile(string name, IEnumerable<int> values) => File.WriteAllText(Path.Combine(MainWorker.userPathSettings, name), string.Join(",", values));

        private void LoadColumnWidth() => ListviewManager.SetHeaderWidths(listView1, OpenColumnFile("ColumnWidth.txt"));

        private void LoadColumnOrder()
        {
            var order = OpenColumnFile("ColumnOrder.txt");
            // Entry i is the column index to show at position i, matching what SaveColumnOrder
            // writes; "3,0,1,2" puts column 3 first on screen, and each entry must be a valid
            // column index.
            for (var i = 0; i < order.Length; i++) listView1.Columns[order[i]].DisplayIndex = i;
        }

        /// <summary>
        /// Widths are written in column index order, not display order.
        /// </summary>
        private void SaveColumnWidth() => SaveColumnFile("ColumnWidth.txt", listView1.Columns.Cast<ColumnHeader>().Select(c => c.Width));

        /// <summary>
        /// Sorting by DisplayIndex and writing Index lists the columns as seen on screen: columns
        /// 0, 1, 2 shown as 2, 0, 1 give "2,0,1".
        /// </summary>
        private void SaveColumnOrder() => SaveColumnFile("ColumnOrder.txt", listView1.Columns.Cast<ColumnHeader>().OrderBy(c => c.DisplayIndex).Select(c => c.Index));

        private void AssignColors(bool includeForm)
        {
            // With includeForm false only labels and text boxes change.
            if (includeForm)
            {
                BackColor = Variables.FormColor;
                ForeColor = Variables.FormForeColor;
            }

            // Only the form's direct children are visited, which is where InitializeComponent adds
            // every label and text box.
            foreach (Control c in Controls)
                if (c is Label || c is TextBox)
                {
                    c.BackColor = c is Label ? Variables.LabelBackColor : Variables.TextBoxBackColor;
                    c.ForeColor = c is Label ? Variables.LabelForeColor : Variables.TextBoxForeColor;
                }
        }

        private void UpdateCustomizedColorsAndFonts()
        {
            listView1.Font = Variables.MainListFont;
            lvDXSpot.Font = Variables.DXListFont;
            foreach (Control c in Controls)
                if (c is Label || c is TextBox) c.Font = c is Label ? Variables.LabelFont : Variables.TextBoxFont;
        }

        private void ResizeCleanup()
        {
            // Keeps the right margin equal to the left one: with Left 12 and a client width of
            // 1904 the list is 1880 wide, and the DX spot list follows it.
            listView1.Width = ClientSize.Width - 2 * listView1.Left;
            lvDXSpot.Width = listView1.Width;
        }

        private void mnuBandCheckOnStartup()
        {
            // Also runs after every band click; only the item whose text equals currentBand is
            // checked, so a value outside the six band suffixes leaves none checked.
            foreach (ToolStripMenuItem item in mnuBand.DropDownItems) item.Checked = item.Text == Variables.currentBand;
            lblBand.Text = Variables.currentBand + " m";
        }

        private void mnuModeCheckOnStartup()
        {
            foreach (ToolStripMenuItem item in mnuMode.DropDownItems) item.Checked = item.Text == Variables.currentMode;
            lblMode.Text = Variables.currentMode;
        }

        private void mnuBand_Click(object sender, EventArgs e)
        {
            // The item's text is a band suffix such as "40", which becomes currentBand; the "40"
            // header then turns red.
            Variables.currentBand = ((ToolStripItem)sender).Text;
            mnuBandCheckOnStartup();
            ColorDXLabelHeadersForCurrentBand();
        }

        private void mnuMode_Click(object sender, EventArgs e)
        {
            Variables.currentMode = ((ToolStripItem)sender).Text;
            mnuModeCheckOnStartup();
        }

        private void Options_Click(object sender, EventArgs e)
        {
            // All eight option items share this handler, and CheckOnClick has already toggled the
            // clicked one, so every setting is re-read from its checkmark.
            MainWorker.AllowDuplicates = allowDuplicatesToolStripMenuItem.Checked;
            Variables.ListPreviousMatchesOnCallTab = listPreviousContactsToolStripMenuItem.Checked;
            Variables.RecordRST = recordRSTToolStripMenuItem.Checked;
            Variables.LeapOverRSTFields = leapOverRSTFieldToolStripMenuItem.Checked;
            // Leap-over keeps its checkmark but can only be changed while RST recording is on.
            leapOverRSTFieldToolStripMenuItem.Enabled = Variables.RecordRST;
            Variables.FillFieldsWhenTabbingFromCall = fillFieldsWhenTabbingFromCallToolStripMenuItem.Checked;
            Variables.SpotStationsOnEntry = spotDXOnEntryToolStripMenuItem.Checked;
            DXFiltering.JumpToNextDXSpotOnEntry = jumpToNextDXSpotOnEntryToolStripMenuItem.Checked;
            PostContestMode = postContestEntryToolStripMenuItem.Checked;
            // The date and time-on boxes and their captions show only in post-contest mode, where
            // PreLogCheck also demands a date that parses.
            txtEntryDate.Visible = txtEntryTimeOn.Visible = PostContestMode;
            Controls["lblEntryDate"].Visible = Controls["lblEntryTimeOn"].Visible = PostContestMode;
        }

        private void mnuStartANewContest_Click(object sender, EventArgs e)
        {
            // Any answer but Yes leaves the log as it is.
            if (MessageBox.Show("Back up and empty " + MainWorker.userPathFile + " to start a new contest?",
                    Constants.FullTitle, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // The order matters: the saving worker and the database connection are dealt with
            // before the backup and the delete, and the log is reopened before the lists, score
            // and main list are rebuilt from it.
            MainWorker.CheckStatusOfSavingThread(backgroundWorker1, lblDialogue);
            AccessDatabaseManager.CloseMDBConnection();
            Backup.BackupOnClose();
            File.Delete(MainWorker.userPathFile);
            MainWorker.OpenLogFile(MainWorker.userPathFile);
            UpdateMultiplierListsOnLoad();
            ColorSectionsWorkedOnLoad();
            UpdateScoreLabels();
            MainWorker.ListCallsInMainList(this, listView1);
        }

        private void txtEntryCall_Leave(object sender, EventArgs e)
        {
            List<string> history;
            // Nothing happens unless the option is on and the trimmed, upper-cased call is a key
            // in History; "k1abc " looks up "K1ABC".
            if (!Variables.FillFieldsWhenTabbingFromCall ||
                !HistoryFile.History.TryGetValue(txtEntryCall.Text.Trim().ToUpper(), out history)) return;
            // History entries from index 1 feed name, country and continent in that order, and
            // only empty boxes are filled: an entry "K1ABC,Bob,USA,NA" with "Canada" already typed
            // gives Bob, Canada, NA.
            var boxes = new[] { txtEntryNameR, txtEntryCountryWorked, txtEntryContinent };
            for (var i = 0; i < boxes.Length; i++)
                if (boxes[i].TextLength == 0) boxes[i].Text = history[i + 1];
        }

        private void AssignLabelsAndEventsOnLoad()
        {
            // The generic handler goes on every entry box except the three whose own key handlers
            // InitializeComponent attaches; a second call would attach it twice.
            foreach (Control c in Controls)
                if (c is TextBox && c.Name.StartsWith("txtEntry") && c != txtEntryCall && c != txtEntryClass && c != txtEntrySection)
                    c.KeyPress += ThisFormTxtEntryKeypressGeneric;
        }

        private void PopulateExchangeLabels()
        {
            // One caption for each of the 13 shown boxes, in order; the label name is the box name
            // without "txt", so txtEntryCall is captioned by lblEntryCall.
            var captions = new[] { "Call", "Rcvd", "# R", "Snt", "Country", "Cont", "Pts", "Name", "Freq", "Mode", "Pwr", "Date", "Time On" };
            for (var i = 0; i < captions.Length; i++) Controls["lbl" + EntryBoxesShown[i].Name.Substring(3)].Text = captions[i];
        }

        /// <summary>
        /// The form's ListBoxes are the six country lists, so the keys are "160", "80", "40", "20",
        /// "15" and "10".
        /// </summary>
        private void PopulateMasterSectionList() => SectionLists = Controls.OfType<ListBox>().ToDictionary(l => l.Name.Substring(16));

        private void UpdateMultiplierListsSingle(VariablesQSORecord qso)
        {
            ListBox list;
            // A contact adds a multiplier only with a non-empty country and a band that has a
            // list, and each country counts once per band, so Kenya on 20 m and on 40 m counts
            // twice.
            if (!string.IsNullOrEmpty(qso.fldCountryWorked) && SectionLists.TryGetValue(qso.fldBand, out list) &&
                !list.Items.Contains(qso.fldCountryWorked))
                list.Items.Add(qso.fldCountryWorked);
        }

        private void UpdateMultiplierListsOnLoad()
        {
            // Clearing first keeps a reload, such as after a new contest, from keeping countries
            // of the old log.
            foreach (var list in SectionLists.Values) list.Items.Clear();
            foreach (var qso in QSOList.QSOlist) UpdateMultiplierListsSingle(qso);
        }

        private void ColorSectionsWorkedOnLoad()
        {
            // A band header turns light green once its list holds any country.
            foreach (var section in SectionLists)
                Controls["lbl" + section.Key].BackColor = section.Value.Items.Count > 0 ? Color.LightGreen : Variables.LabelBackColor;
        }

        private void ColorDXLabelHeadersForCurrentBand()
        {
            foreach (var band in SectionLists.Keys)
                Controls["lbl" + band].ForeColor = band == Variables.currentBand ? Color.Red : Variables.LabelForeColor;
        }

        private void UpdateScoreLabels()
        {
            // Mults is the sum of countries across all bands, and the score is points times mults:
            // two contacts of one point in two countries give Points 2, Mults 2, score 4.
            var mults = SectionLists.Values.Sum(l => l.Items.Count);
            lblQSOs.Text = "QSOs: " + MainWorker.TotalQSOs;
            lblPoints.Text = "Points: " + MainWorker.TotalPoints;
            lblMults.Text = "Mults: " + mults;
            lblScorePoints.Text = (MainWorker.TotalPoints * mults).ToString();
            // The next serial is one more than the contacts held, so an empty log shows 1.
            lblSerialNext.Text = (QSOList.QSOlist.Count + 1).ToString();
            // The four label texts are copied to the web status and uploaded after every score
            // change.
            WebContestStatusUploader.LabelScore1 = lblQSOs.Text;
            WebContestStatusUploader.LabelScore2 = lblScorePoints.Text;
            WebContestStatusUploader.LabelScore3 = lblPoints.Text;
            WebContestStatusUploader.LabelScore4 = lblMults.Text;
            WebContestStatusUploader.Upload();
        }

        private bool PreLogCheck()
        {
            var call = txtEntryCall.Text.Trim().ToUpper();
            // The mode is the typed one, or else the current mode, reduced by PH_CWorDig; SSB
            // becomes PH, so dupes are matched by that class of mode rather than by the exact mode
            // name.
            var mode = RigInterface.PH_CWorDig(txtEntryMode.TextLength > 0 ? txtEntryMode.Text : Variables.currentMode);
            // Checks run in order and the first failure sets lblDialogue and returns false: an
            // empty call, then a dupe with the same call, current band and mode class, then a date
            // that does not parse in post-contest mode.
            if (call.Length == 0)
                lblDialogue.Text = "Please enter a call.";
            else if (!MainWorker.AllowDuplicates && QSOList.QSOlist.Exists(q => q.fldCall == call && q.fldBand == Variables.currentBand && q.fldModeContest == mode))
                lblDialogue.Text = call + " is a dupe on " + Variables.currentBand + " m " + mode + ".";
            else if (PostContestMode && !DateTime.TryParse(txtEntryDate.Text, out _))
                lblDialogue.Text = "Please enter a date.";
            else
                return true;
            return false;
        }

        private void UpdateClocks() => lblTimeUTC.Text = DateTime.UtcNow.ToString("HH:mm");

        /// <summary>
        /// Hours are not wrapped at 24: 25 h 30 min shows "Op time 25:30:00".
        /// </summary>
        private void UpdateTotalOperatingTime() => lblOpTime.Text = "Op time " + (int)Variables.OperatingTime.TotalHours + Variables.OperatingTime.ToString(@"\:mm\:ss");

        private void fileTimer_Tick(object sender, EventArgs e)
        {
            var now = DateTime.UtcNow;
            // lastTick moves on every tick, tracked or not, so time passed while tracking was off
            // is never added later.
            if (TrackOperatingTime) Variables.OperatingTime += now - lastTick;
            lastTick = now;
            UpdateClocks();
            UpdateTotalOperatingTime();
        }

        private void tmrOnStartAfterLoad_Tick(object sender, EventArgs e)
        {
            // Stopping first makes this start-up step run once.
            tmrOnStartAfterLoad.Stop();
            UpdateTitleBar();
            txtEntryCall.Focus();
        }

        private void endToolStripMenuItem_Click(object sender, EventArgs e) => Close();

        private void SubscribeRigInterface(RigInterface rig) => rig.StatusMessage += message => lblDialogue.Text = message;

        private void SubscribeCWSendingComplete() => CW.SendingComplete += (s, e) => lblSmallDialogue.Visible = false;

        private void SubscribeNetworkBandAndChat(NetworkBandAndChat network)
        {
            network.MessageReceived += NBaC_MessageReceived;
            // The handler is attached either way, but connections start only when network
            // functions or TCP logging are on.
            if (NetworkBandAndChat.NetworkFunctionsEnabled || NetworkLogging.TCPNetworkLogging) network.Start();
        }

        // Logs an ADD from the network
        private void NBaC_MessageReceived(string message)
        {
            // Messages arrive on socket reader threads, so the handler re-posts itself to the UI
            // thread before touching controls.
            if (InvokeRequired)
            {
                BeginInvoke((Action<string>)NBaC_MessageReceived, message);
                return;
            }

            // Adding 9 skips "<XMLDATA>"; a missing tag gives -1 + 9 = 8, which the check below
            // rejects. For "<XMLDATA>abc</XMLDATA>" start is 9, end is 12 and the payload is
            // "abc".
            var start = message.IndexOf("<XMLDATA>") + 9;
            var end = message.IndexOf("</XMLDATA>");
            if (message.IndexOf("<TRANSACTION>ADD</TRANSACTION>") < 0 || start < 9 || end < start) return;
            var qso = NetworkLogging.ParseStringRecord(message.Substring(start, end - start));
            // The lock matches the one the server's accept thread holds while sending the whole
            // log to a new client.
            lock (QSOList.QSOlist) QSOList.QSOlist.Add(qso);
            // Only the server station writes to the database; a client keeps network contacts in
            // memory.
            if (!NetworkLogging.TCPNetworkClient) AccessDatabaseManager.AddRecord(qso);
            ListCallsAPI();
            UpdateMultiplierListsSingle(qso);
            MainWorker.UpdateScoreTotals(qso);
            UpdateScoreLabels();
            // Keeps the largest primary key seen, whichever station logged it.
            MainWorker.LastLoadedPrimaryKeyNumberIncrement = Math.Max(MainWorker.LastLoadedPrimaryKeyNumberIncrement, qso.fldPrimaryKey);
            TCPEntryVerified = true;
        }

        private void SpotAndJumpToNextDX(VariablesQSORecord qso)
        {
            if (Variables.SpotStationsOnEntry) MainWorker.telnetWorker.SpotDX(qso);
            if (!DXFiltering.JumpToNextDXSpotOnEntry || lvDXSpot.Items.Count == 0) return;
            // Selection moves down one row and wraps after the last; with nothing selected it
            // starts at row 0. With three spots and row 2 selected, row 0 is next.
            var next = lvDXSpot.Items[lvDXSpot.SelectedIndices.Count == 0 ? 0 : (lvDXSpot.SelectedIndices[0] + 1) % lvDXSpot.Items.Count];
            lvDXSpot.SelectedIndices.Clear();
            next.Selected = true;
            // Sub-item 1 holds the spot's call and sub-item 2 its frequency.
            txtEntryCall.Text = next.SubItems[1].Text;
            txtEntryFrequency.Text = next.SubItems[2].Text;
        }

        private void SetToolTips()
        {
            toolTip1.SetToolTip(txtEntryCall, "Enter logs the contact, Space moves on");
        }
    }
}
