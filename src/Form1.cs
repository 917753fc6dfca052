/*
 * Builds and runs the main contest-logging window. Form1_Load sets up the main log and DX spotting
 * list columns, restores colors, fonts, size and position, shows the window, then calls OnStart.
 * OnStart opens the rig port, network, telnet spotting, log data, timers and the N3FJPTCP mirror
 * of the entry controls. The keypress handlers turn Space into a tab and Enter into a call to
 * LogTheContact. LogTheContact builds a record from the entry boxes, then lists, scores and saves
 * it in the background, or sends it over TCP. The accessingDatabase flag, fileTimer and the shared
 * Variables and QSOList values link these paths, and CloseForm1Routine stops each service and
 * saves state on exit.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZalleDor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs once when the form loads. The column index positions used below depend on the exact
        /// order in which headers are added.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // Setup Title Bar
            Text = Constants.FullTitle;

            // Create Main Log Headers and Width Sizes
            var logHeaders = new List<string>();
            // Each width is added straight after its header, so the two lists stay the same length
            // and index N of one matches index N of the other. A width of 0 leaves that column
            // present but not visible, so 12 of the 65 columns start out visible.
            var logWidths = new List<int>();
            logHeaders.Add("Rec");
            logWidths.Add(90);
            logHeaders.Add("Age");
            logWidths.Add(0);
            logHeaders.Add("ARCI");
            logWidths.Add(0);
            logHeaders.Add("Bnd");
            logWidths.Add(90);
            logHeaders.Add("Call");
            logWidths.Add(120);
            logHeaders.Add("Category");
            logWidths.Add(0);
            logHeaders.Add("Check");
            logWidths.Add(0);
            logHeaders.Add("Class");
            logWidths.Add(0);
            logHeaders.Add("Comments");
            logWidths.Add(0);
            logHeaders.Add("PC Name");
            logWidths.Add(0);
            logHeaders.Add("Contest ID");
            logWidths.Add(0);
            logHeaders.Add("Cont");
            logWidths.Add(0);
            logHeaders.Add("DXCC");
            logWidths.Add(0);
            logHeaders.Add("Country");
            logWidths.Add(150);
            logHeaders.Add("County R");
            logWidths.Add(0);
            logHeaders.Add("County S");
            logWidths.Add(0);
            logHeaders.Add("CQz");
            logWidths.Add(0);
            logHeaders.Add("Date   /   Time");
            logWidths.Add(180);
            logHeaders.Add("Fists");
            logWidths.Add(0);
            logHeaders.Add("Frequency");
            logWidths.Add(0);
            logHeaders.Add("Future1");
            logWidths.Add(0);
            logHeaders.Add("Future2");
            logWidths.Add(0);
            logHeaders.Add("Grid R");
            logWidths.Add(0);
            logHeaders.Add("Grid S");
            logWidths.Add(0);
            logHeaders.Add("IARUz");
            logWidths.Add(0);
            logHeaders.Add("Init");
            logWidths.Add(0);
            logHeaders.Add("IOTA");
            logWidths.Add(0);
            logHeaders.Add("ITUz");
            logWidths.Add(0);
            logHeaders.Add("Lighthouse");
            logWidths.Add(0);
            logHeaders.Add("Mode");
            logWidths.Add(0);
            // The trailing space makes this header differ from the "Mode" at index 29. This is
            // index 30, the visible 80-wide mode column that the DisplayIndex line below moves.
            logHeaders.Add("Mode ");
            logWidths.Add(80);
            logHeaders.Add("Name R");
            logWidths.Add(0);
            logHeaders.Add("Name S");
            logWidths.Add(0);
            logHeaders.Add("Op");
            logWidths.Add(0);
            logHeaders.Add("Other 1");
            logWidths.Add(0);
            logHeaders.Add("Other 2");
            logWidths.Add(0);
            logHeaders.Add("Other 3");
            logWidths.Add(0);
            logHeaders.Add("Other 4");
            logWidths.Add(0);
            logHeaders.Add("Other 5");
            logWidths.Add(0);
            logHeaders.Add("Other 6");
            logWidths.Add(0);
            logHeaders.Add("Other 7");
            logWidths.Add(0);
            logHeaders.Add("Other 8");
            logWidths.Add(0);
            logHeaders.Add("Pnts");
            logWidths.Add(80);
            logHeaders.Add("Pwr Snt");
            logWidths.Add(0);
            logHeaders.Add("Prec");
            logWidths.Add(0);
            logHeaders.Add("Pfx");
            logWidths.Add(0);
            logHeaders.Add("Prop Mode");
            logWidths.Add(0);
            logHeaders.Add("R Conf By");
            logWidths.Add(0);
            logHeaders.Add("S Conf By");
            logWidths.Add(0);
            logHeaders.Add("R");
            logWidths.Add(0);
            logHeaders.Add("S");
            logWidths.Add(0);
            logHeaders.Add("QTH Grp");
            logWidths.Add(0);
            logHeaders.Add("Rcvd");
            logWidths.Add(80);
            logHeaders.Add("Snt");
            logWidths.Add(80);
            logHeaders.Add("Sat Name");
            logWidths.Add(0);
            logHeaders.Add("Sec");
            logWidths.Add(0);
            logHeaders.Add("# R");
            logWidths.Add(90);
            logHeaders.Add("# S");
            logWidths.Add(90);
            logHeaders.Add("SPC");
            logWidths.Add(0);
            logHeaders.Add("SPC #");
            logWidths.Add(0);
            logHeaders.Add("ST");
            logWidths.Add(0);
            logHeaders.Add("Station");
            logWidths.Add(0);
            logHeaders.Add("10-10");
            logWidths.Add(0);
            logHeaders.Add("Off");
            logWidths.Add(0);
            logHeaders.Add("TrnID");
            logWidths.Add(90);

            // Setup Main Log and Headers
            ListviewManager.SetHeaders(listView1, logHeaders.ToArray(), true);
            // From here on the columns are addressed by position, for example index 4 is Call and
            // index 52 is Rcvd, counted from the add order above.
            ListviewManager.SetHeaderWidths(listView1, logWidths.ToArray());
            // Rec keeps display slot 0, and these lines place Call, Rcvd, # R, Snt, # S, Country,
            // Date / Time, Bnd and Mode into slots 1 to 9 to the right of it.
            listView1.Columns[4].DisplayIndex = 1; // Call
            listView1.Columns[52].DisplayIndex = 2; // Rcvd
            listView1.Columns[56].DisplayIndex = 3; // # R
            listView1.Columns[53].DisplayIndex = 4; // Snt
            listView1.Columns[57].DisplayIndex = 5; // # S
            listView1.Columns[13].DisplayIndex = 6; // Country
            listView1.Columns[17].DisplayIndex = 7; // Date / Time
            listView1.Columns[3].DisplayIndex = 8; // Bnd
            listView1.Columns[30].DisplayIndex = 9; // Mode

            // Right alignment is applied to the numeric columns by the same index positions.
            listView1.Columns[3].TextAlign = HorizontalAlignment.Right; // Bnd
            listView1.Columns[19].TextAlign = HorizontalAlignment.Right; // Frequency
            listView1.Columns[43].TextAlign = HorizontalAlignment.Right; // Pwr Snt
            listView1.Columns[56].TextAlign = HorizontalAlignment.Right; // # R
            listView1.Columns[57].TextAlign = HorizontalAlignment.Right; // # S
            listView1.Columns[59].TextAlign = HorizontalAlignment.Right; // SPC #
            listView1.Columns[64].TextAlign = HorizontalAlignment.Right; // TrnID
            listView1.Columns[42].TextAlign = HorizontalAlignment.Right; // Pnts

            // Load Settings
            LoadColumnWidth();
            // Called only after the headers, widths and display order above exist, so the columns
            // they touch are already in place.
            LoadColumnOrder();

            // Create DX Spotting Headers and Width Sizes
            var dxHeaders = new List<string>();
            // Uses the same paired-list pattern as the main log. Rec gets width 0 here, so the
            // spotting list starts with Call as its first visible column.
            var dxWidths = new List<int>();
            dxHeaders.Add("Rec");
            dxWidths.Add(0);
            dxHeaders.Add("Call");
            dxWidths.Add(180);
            dxHeaders.Add("Frequency");
            dxWidths.Add(150);
            dxHeaders.Add("QTH");
            dxWidths.Add(180);
            dxHeaders.Add("Status");
            dxWidths.Add(180);
            dxHeaders.Add("Comments");
            dxWidths.Add(450);
            dxHeaders.Add("Prefix");
            dxWidths.Add(90);
            dxHeaders.Add("Time");
            dxWidths.Add(90);
            dxHeaders.Add("Continent");
            dxWidths.Add(70);
            dxHeaders.Add("Bearing");
            dxWidths.Add(90);
            dxHeaders.Add("Distance");
            dxWidths.Add(90);

            // Setup DX List and Headers
            ListviewManager.SetHeaders(lvDXSpot, dxHeaders.ToArray(), true);
            ListviewManager.SetHeaderWidths(lvDXSpot, dxWidths.ToArray());
            // Right-aligns Frequency, Bearing and Distance and centers Status and Continent, by
            // index in the dxHeaders order.
            lvDXSpot.Columns[2].TextAlign = HorizontalAlignment.Right;
            lvDXSpot.Columns[4].TextAlign = HorizontalAlignment.Center;
            lvDXSpot.Columns[8].TextAlign = HorizontalAlignment.Center;
            lvDXSpot.Columns[9].TextAlign = HorizontalAlignment.Right;
            lvDXSpot.Columns[10].TextAlign = HorizontalAlignment.Right;

            // Clear the Text Boxes
            FormFunctions.ClearAllEntryTextBoxes(this);

            // Resize is given a fixed base size of 1904 by 1014 for the form.
            FormResize.Resize(this, 1, 0, 1904, 1014, false);

            // The fonts are captured before any customized font is applied, so these hold the
            // fonts the form had before customizing.
            Variables.RestoreTextBoxFont = txtEntryCall.Font;
            Variables.RestoreFormFont = Font;
            Variables.RestoreMainListFont = listView1.Font;
            Variables.RestoreDXListFont = lvDXSpot.Font;
            Variables.RestoreLabelFont = lblEntryCall.Font;

            // A stored main list font means customized colors and fonts exist, so they are applied
            // to the form.
            if (Variables.MainListFont != null)
            {
                AssignColors(true);
                UpdateCustomizedColorsAndFonts();
                txtEntryCall.BackColor = Variables.ActiveTextBoxBackColor;
            }
            else
            {
                // Otherwise the current control colors and fonts are copied into Variables, so
                // later code that reads them sees the form's own look.
                Variables.FormColor = BackColor;
                Variables.FormForeColor = lblScorePoints.ForeColor;
                Variables.LabelBackColor = lblScore.BackColor;
                Variables.LabelForeColor = lblScorePoints.ForeColor;
                Variables.ActiveTextBoxBackColor = txtEntryCall.BackColor;
                Variables.MainListFont = listView1.Font;
                Variables.DXListFont = lvDXSpot.Font;
                Variables.FormFont = lblScorePoints.Font;
                Variables.LabelFont = lblScore.Font;
                Variables.TextBoxBackColor = txtEntryCall.BackColor;
                Variables.TextBoxForeColor = txtEntryCall.ForeColor;
                Variables.TextBoxFont = txtEntryCall.Font;
            }

            // Shrinks only for a factor strictly between 0.2 and 1. For example 0.8 shrinks the
            // form, while 1.0 or 0.1 leaves it unchanged.
            if ((Variables.userFormSize < 1) & (Variables.userFormSize > 0.2))
                FormResize.MakeFormPercentageSmaller(this, Variables.userFormSize, true); // We already have a font size that needs to be adjusted.

            // Only Set Size and Location from config files if we aren't setting the location manually
            if (Variables.FormHeight > 100 && Variables.FormWidth > 100)
            {
                // Width and height must both be over 100. If loading the saved XML placement for
                // this form's Name fails, the manual X/Y/height/width values from Variables are
                // checked and used instead.
                if (!FormResize.OpenFormLocationAndSize(this, MainWorker.userPathSettings + @"\" + Name + ".xml",
                        false, true, false, true, Variables.userFormSize))
                    FormResize.CheckForValidManualLocationAndSizeAndShow(this, Variables.FormLocationX,
                        Variables.FormLocationY,
                        Variables.FormHeight, Variables.FormWidth, false, true, true, "", false);
            }

            // Setup Resize Classes
            ResizeDXSpotting.f = this;
            // ResizeDXSpotting works through these two shared static references, so they must be
            // set before ResizeForDXSpotting runs.
            ResizeDXSpotting.c = lvDXSpot;
            if (MainWorker.telnetWorker.TelnetEnabled())
                ResizeDXSpotting.ResizeForDXSpotting();

            ResizeCleanup();

            // The six band lists get the same height, which runs from just below the 160 label
            // down to the top of labelSectionBottom.
            lstCountryWorked160.Height = labelSectionBottom.Top - (lbl160.Top + lbl160.Height);
            lstCountryWorked80.Height = lstCountryWorked160.Height;
            lstCountryWorked40.Height = lstCountryWorked160.Height;
            lstCountryWorked20.Height = lstCountryWorked160.Height;
            lstCountryWorked15.Height = lstCountryWorked160.Height;
            lstCountryWorked10.Height = lstCountryWorked160.Height;

            // DoEvents lets pending layout and paint messages run before the form is shown.
            Application.DoEvents();

            Visible = true;

            Application.DoEvents();

            // Start the program AFTER visible equals true otherwise the EXE will lose focus.
            OnStart();

            // Cleared only after OnStart returns, so code checking LoadingForm1 sees true during
            // the whole startup.
            LoadingForm1 = false; // Done Loading

            Application.DoEvents();

            // Assure that we are visible. Sometimes OnStart or a subprocess will fade out the form.
            Visible = true;

            // Each visible score label's text is copied into a numbered uploader slot: QSOs to 1,
            // ScorePoints to 2, Points to 3 and Mults to 4.
            if (lblQSOs.Visible) WebContestStatusUploader.LabelScore1 = lblQSOs.Text;
            if (lblPoints.Visible) WebContestStatusUploader.LabelScore3 = lblPoints.Text;
            if (lblMults.Visible) WebContestStatusUploader.LabelScore4 = lblMults.Text;
            if (lblScorePoints.Visible) WebContestStatusUploader.LabelScore2 = lblScorePoints.Text;
        }

        /// <summary>
        /// Called once from Form1_Load after the form is visible. It starts the rig, network,
        /// spotting, log, timers and TCP mirroring, in that order.
        /// </summary>
        private void OnStart()
        {
            mnuBandCheckOnStartup();
            mnuModeCheckOnStartup();
            allowDuplicatesToolStripMenuItem.Checked = MainWorker.AllowDuplicates;
            aboutToolStripMenuItem.Text = "About FENVIDEX's Africa All-Mode International DX Contest " +
                                          Constants.ProgramVersion;
            // Labels and events are assigned before the section list and tooltips are built.
            AssignLabelsAndEventsOnLoad();

            PopulateMasterSectionList();
            SetToolTips();

            SubscribeRigInterface(RFI);
            // The port is opened only when a rig is selected. If OpenPort returns false, ClosePort
            // is called at once so the interface is not left half open.
            if (RigInterface.RigName != "None" && !RFI.OpenPort())
            {
                RFI.ClosePort();
            }

            // Show and Hide this form so it is more available for API calls
            formNetworkDisplay.ShowInTaskbar = false;
            // The form is shown and hidden at zero opacity and outside the taskbar, so it does not
            // flash on screen, and then both settings are restored.
            formNetworkDisplay.Opacity = 0;
            formNetworkDisplay.Show();
            formNetworkDisplay.Hide();
            formNetworkDisplay.Opacity = 100;
            formNetworkDisplay.ShowInTaskbar = true;
            formNetworkDisplay.Visible = true; // Mono shows it again when ShowInTaskbar changes
            formNetworkDisplay.Visible = false;

            SubscribeNetworkBandAndChat(NBaC);

            // If the network is enabled and running a client that is not also a server, we're going to wait until we receive the sync signal that we are connected to the server
            if (NetworkBandAndChat.NetworkFunctionsEnabled)
            {
                // A host whose name differs from the configured server name is a client, so it
                // shows a waiting message until the server answers.
                if (System.Net.Dns.GetHostName() != NetworkBandAndChat.ServerName)
                    lblDialogue.Text = "Attempting to connect to " + NetworkBandAndChat.ServerName +
                                       " for band status and messaging options.  If " + NetworkBandAndChat.ServerName +
                                       " is inaccessible or you are not currently running this program on the server, please wait and this client will unlock momentarily.";
                Application.DoEvents();
            }


            SubscribeCWSendingComplete();

            // Starts the DX spotting form without showing it.
            MainWorker.telnetWorker.StartDXSpottingFormInvisibly();

            mnuStartANewContestUsingTheCurrentDatabaseToolStripMenuItem.Text =
                "Start a New Contest with the &Current Database File: (" + MainWorker.userPathFile + ")";

            listPreviousContactsToolStripMenuItem.Checked = Variables.ListPreviousMatchesOnCallTab;
            leapOverRSTFieldToolStripMenuItem.Checked = Variables.LeapOverRSTFields;
            recordRSTToolStripMenuItem.Checked = Variables.RecordRST;
            leapOverRSTFieldToolStripMenuItem.Enabled = Variables.RecordRST;
            jumpToNextDXSpotOnEntryToolStripMenuItem.Checked = DXFiltering.JumpToNextDXSpotOnEntry;
            spotDXOnEntryToolStripMenuItem.Checked = Variables.SpotStationsOnEntry;
            fillFieldsWhenTabbingFromCallToolStripMenuItem.Checked = Variables.FillFieldsWhenTabbingFromCall;


            UpdateClocks();

            UpdateTotalOperatingTime();

            PopulateExchangeLabels();

            WebContestStatusUploader.LoadPreferences();


            ColorDXLabelHeadersForCurrentBand();

            // A network connect doesn't require us to load the log. All calls are sync with the server.
            if (!((NetworkLogging.TCPNetworkLogging) && (NetworkLogging.TCPNetworkClient)))
            {
                lblDialogue.Text = "Loading Log Data!";
                Application.DoEvents();
                MainWorker.OpenLogFile(MainWorker.userPathFile);
                // Closed right after loading, and LogTheContact later saves through the background
                // worker.
                AccessDatabaseManager.CloseMDBConnection();
                UpdateMultiplierListsOnLoad();
                ColorSectionsWorkedOnLoad();
                UpdateScoreLabels();
                MainWorker.ListCallsInMainList(this, listView1);
            }

            HistoryFile.OpenHistoryFile();

            fileTimer.Interval = MainWorker.RefreshRate;
            // GC.KeepAlive keeps fileTimer from being collected before this point, and the timer
            // is then started.
            GC.KeepAlive(fileTimer);
            fileTimer.Enabled = true;
            tmrOnStartAfterLoad.Enabled = true;

            // Enable TCP networking timer -- no priors with this for TCP, will enable it right away.
            if ((NetworkLogging.TCPNetworkLogging) && (NetworkLogging.TCPNetworkClient))
            {
                // TCP clients start the request timer right away, because no local log load comes
                // before it.
                tmrTCPCheckRequest.Enabled = true;
            }

            // Setup N3FJPTCP.
            // Connect the Multicaster Object
            List<Control> ControlSets = new List<Control>();

            // Looks only at the form's top-level Controls, so controls inside containers are not
            // found here.
            foreach (Control c in Controls)
            {
                // Picks TextBox or ComboBox controls whose names begin with "txtEntry", plus
                // lblDialogue and lblSerialNext. These are added to the mirrored set and also get
                // the change handler.
                if ((c is TextBox || c is ComboBox || c.Name == "lblDialogue" || c.Name == "lblSerialNext") &&
                    (c.Name.Substring(0, 8) == "txtEntry" || c.Name == "lblDialogue" || c.Name == "lblSerialNext"))
                {
                    ControlSets.Add(c);
                    c.TextChanged += N3FJPTCPControlChange;
                }

                // lblBand and lblMode get the change handler but are not in ControlSets.
                if (c.Name == "lblBand" || c.Name == "lblMode") c.TextChanged += N3FJPTCPControlChange;
            }

            // Initialize runs even when N3FJPTCP is disabled, and the connection is opened only if
            // Variables.N3FJPTCPEnabled is set.
            N3FJPTCP.Initialize(this, ControlSets, lblDialogue, RFI);

            if (Variables.N3FJPTCPEnabled) N3FJPTCP.Open();
        }

        /// <summary>
        /// The handler stays attached whether or not the feature is on. The flag is checked on
        /// every change, so turning N3FJPTCP on or off takes effect without resubscribing.
        /// </summary>
        private void N3FJPTCPControlChange(object sender, EventArgs e)
        {
            if (Variables.N3FJPTCPEnabled) N3FJPTCP.UpdateAllTextboxChanges(sender, e);
        }


        // ====================================================
        // Thread Safe API Calling
        // ====================================================
        public void ListCallsAPI(int count = -1)
        {
            // Passes count through unchanged to MainWorker.ListCallsInMainList, with -1 as the
            // default.
            MainWorker.ListCallsInMainList(this, listView1, count);
        }

        /// <summary>
        /// Calls FormFunctions.SetTimerEnableSafe for fileTimer rather than setting Enabled
        /// directly. With no argument it disables the timer.
        /// </summary>
        public void SetFileTimerAPI(bool e = false)
        {
            FormFunctions.SetTimerEnableSafe(this, fileTimer, e);
        }


        /// <summary>
        /// Shows the logo form as a modal dialog, so this call returns only when that dialog
        /// closes.
        /// </summary>
        private void DisplayLogo()
        {
            try
            {
                var logo = new frmFENVIDEXLogo();
                logo.ShowDialog();
            }
            catch (Exception exception)
            {
                // Any exception from creating or showing the dialog is shown as text in
                // lblDialogue instead of being thrown.
                lblDialogue.Text = exception.ToString();
            }

            Application.DoEvents();
        }

        private void UpdateTitleBar()
        {
            // The title shows "Unregistered" unless userPasswordStatus equals the fixed string
            // compared here. When it does, the title includes RegistrationCall.
            if (Variables.userPasswordStatus != "11.4")
                Text = "FENVIDEX's Africa All-Mode International DX Contest " + Constants.ProgramVersion +
                       "                                                 Unregistered                                                          www.fenvidex.example";
            else
                Text = "FENVIDEX's Africa All-Mode International DX Contest " + Constants.ProgramVersion +
                       "                                                 Registered to: " +
                       Variables.RegistrationCall +
                       "                                          www.fenvidex.example";
        }

        /// <summary>
        /// Entry point for logging, called from the Enter key in the entry boxes. It refuses to run
        /// while a save is still in progress.
        /// </summary>
        public void LogTheContact()
        {
            // accessingDatabase is set from the start of a save until its end, so an Enter press
            // that comes back in during this method's DoEvents calls gets a beep instead of a
            // second record.
            if (accessingDatabase)
            {
                System.Media.SystemSounds.Beep.Play();
                lblDialogue.Text =
                    "I wasn't ready to log this contact yet because I was still attempting to save the previous entry.  The delay is most likely due to a slow network connection.  Please try again.";
                return;
            }

            // A busy background worker means the previous record's save thread is still writing.
            if (backgroundWorker1.IsBusy)
            {
                System.Media.SystemSounds.Beep.Play();
                lblDialogue.Text =
                    "I'm unable to log the contact.  There is a lock on the database.  Please wait a moment and try again.  If the problem persists, please close and restart this program.";
                return;
            }

            // This flag and the disabled fileTimer are both put back after the PreLogCheck block,
            // whether or not a record was made.
            accessingDatabase = true;

            // Disable fileTimer while logging
            fileTimer.Enabled = false;

            // Check for Custom Logging Rules Here
            if (PreLogCheck()) // If it fails, don't enter the log but return back to the user
            {
                // Create Log Entry
                var qso = new VariablesQSORecord();

                // The lock on QSOList.QSOlist and on the new record covers only the Age
                // assignment. The other fields are set outside it.
                lock (QSOList.QSOlist)
                {
                    lock (qso)
                    {
                        qso.fldAge = txtEntryAge.Text;
                    }
                }

                qso.fldARCI = txtEntryARCI.Text;
                qso.fldBand = Variables.currentBand;
                qso.fldCall = txtEntryCall.Text;
                qso.fldCategory = txtEntryCategory.Text;
                qso.fldCheck = txtEntryCheck.Text;
                qso.fldComments = txtEntryComments.Text;

                qso.fldComputerName = System.Net.Dns.GetHostName();
                // The contest ID is a fixed string, not taken from any entry box.
                qso.fldContestID = "SARL-DX";
                qso.fldContinent = txtEntryContinent.Text;
                qso.fldCountryWorked = txtEntryCountryWorked.Text;
                qso.fldCountryDXCC = "";
                qso.fldCountyR = txtEntryCountyR.Text;
                qso.fldCountyS = "";
                qso.fldCQZone = txtEntryCQZone.Text;
                qso.fldClass = txtEntryClass.Text;
                qso.fldFists = txtEntryFists.Text;
                qso.fldFrequency = txtEntryFrequency.Text;
                qso.fldFuture1 = "";
                qso.fldFuture2 = "";
                qso.fldGridR = txtEntryGrid.Text;
                qso.fldGridS = "";
                qso.fldIARUZone = txtEntryIARUzone.Text;
                qso.fldInitials = Variables.userInitials;
                qso.fldIOTA = txtEntryIOTA.Text;
                qso.fldITUZone = txtEntryITUz.Text;
                qso.fldLightHouse = txtEntryLightHouse.Text;

                // OverrideMode runs first so it can change txtEntryMode before the empty check
                // below.
                MainWorker.OverrideMode(txtEntryMode);

                // An empty mode box falls back to the current rig mode.
                if ((txtEntryMode.TextLength > 0))
                    qso.fldMode = txtEntryMode.Text;
                else
                    qso.fldMode = Variables.currentMode;

                // Set Mode Contest Any legit mode can be used here
                qso.fldModeContest = RigInterface.PH_CWorDig(qso.fldMode);

                qso.fldNameR = txtEntryNameR.Text;
                qso.fldNameS = "";
                qso.fldOperator = Variables.userOperator;
                qso.fldOther1 = txtEntryOther1.Text;
                qso.fldOther2 = txtEntryOther2.Text;
                qso.fldOther3 = txtEntryOther3.Text;
                qso.fldOther4 = txtEntryOther4.Text;
                qso.fldOther5 = txtEntryOther5.Text;
                qso.fldOther6 = txtEntryOther6.Text;
                qso.fldOther7 = txtEntryOther7.Text;
                qso.fldOther8 = txtEntryOther8.Text;
                // The key is the last loaded key plus one. For example, a last key of 41 gives 42.
                qso.fldPrimaryKey = MainWorker.LastLoadedPrimaryKeyNumberIncrement + 1;
                // Text that does not parse leaves Points as 0. For example, "12.5" gives 12.5,
                // while "" or "x" gives 0.
                if (!double.TryParse(txtEntryPoints.Text, out qso.fldPoints)) qso.fldPoints = 0;
                qso.fldPower = txtEntryPower.Text;
                qso.fldPrecedence = txtEntryPrecedence.Text;
                qso.fldPrefix = txtEntryPrefix.Text;
                qso.fldPropMode = txtEntryPropMode.Text;
                qso.fldQSLConfByR = txtEntryQSLConfByR.Text;
                qso.fldQSLConfByS = txtEntryQSLConfByS.Text;
                qso.fldQSLR = txtEntryQSLR.Text;
                qso.fldQSLS = txtEntryQSLS.Text;
                qso.fldQTHGroup = txtEntryQTHGroup.Text;
                qso.fldRstR = txtEntryRSTR.Text;
                qso.fldRstS = txtEntryRSTS.Text;
                qso.fldSatName = txtEntrySatName.Text;
                qso.fldSection = txtEntrySection.Text;
                qso.fldSerialNoR = txtEntrySerialNoR.Text;
                // The sent serial is taken from the lblSerialNext label, not from a text box.
                qso.fldSerialNoS = lblSerialNext.Text;
                qso.fldSPC = txtEntrySPC.Text;
                qso.fldSPCNum = txtEntrySpcNum.Text;
                qso.fldState = txtEntryState.Text;
                qso.fldStation = NetworkBandAndChat.thisClientName;
                qso.fldTenTen = txtEntry1010.Text;
                qso.fldTransmitterID = Variables.userTransmitterID;

                var TimeNow = DateTime.UtcNow;

                // During the contest the date is the current UTC date and the time is read from
                // the UTC clock label. In post-contest mode both come from the entry boxes.
                if (!PostContestMode)
                {
                    qso.fldDateStr = TimeNow.ToString(@"yyyy/MM/dd");
                    qso.fldTimeOnStr = lblTimeUTC.Text;
                }
                else
                {
                    // Convert.ToDateTime parses with the current culture and throws on text it
                    // cannot parse.
                    var dateT = Convert.ToDateTime(txtEntryDate.Text);
                    qso.fldDateStr = dateT.ToString(@"yyyy/MM/dd");
                    qso.fldTimeOnStr = txtEntryTimeOn.Text;
                }

                qso.fldTimeOffStr = txtEntryTimeOff.Text;

                // Passed by ref, so FinalCheckBeforeAdding may change the record or replace it
                // before it is used below.
                ADIF.FinalCheckBeforeAdding(ref qso);

                // The call is saved before the boxes are cleared below.
                LastEnteredCall = txtEntryCall.Text;

                ClearLocalAllEntryTextBoxes();
                txtEntryCall.Focus();
                SpotAndJumpToNextDX(qso);

                // Save in memory so it can be displayed on the main form immediately this won't be done if in network mode, we need to wait for the ADD transaction to completely
                // return in the sync command so that the new ID for this record is carried over
                if (!NetworkLogging.TCPNetworkLogging)
                {
                    // Without TCP logging the record is added to memory and shown at once. It is
                    // inserted as one row, or the whole list is rebuilt when previous matches are
                    // listed.
                    QSOList.QSOlist.Add(qso);
                    if (!Variables.ListPreviousMatchesOnCallTab)
                        MainWorker.InsertCallInMainList(this, listView1, -1, qso);
                    else
                        MainWorker.ListCallsInMainList(this, listView1);
                    Application.DoEvents();

                    UpdateMultiplierListsSingle(qso);
                    MainWorker.UpdateScoreTotals(qso);
                    UpdateScoreLabels();
                    Application.DoEvents();
                }

                // Send it over the TCP wire
                if (NetworkLogging.TCPNetworkLogging)
                {
                    // The ADD message wraps the record's XML string between <BOR> and <EOR>. The
                    // server broadcasts it to its clients, and a client sends it to the server.
                    TCPEntryVerified = false;
                    if (!NetworkLogging.TCPNetworkClient)
                        NBaC.SendFromServerToClients("<BOR><NTWK><FROM>" + System.Net.Dns.GetHostName() +
                                                     "</FROM><TRANSACTION>ADD</TRANSACTION><XMLDATA>" +
                                                     NetworkLogging.CreateStringRecord(qso) + "</XMLDATA><EOR>");
                    else
                        NBaC.SendFromClientToServer("<BOR><NTWK><FROM>" + System.Net.Dns.GetHostName() +
                                                    "</FROM><TRANSACTION>ADD</TRANSACTION><XMLDATA>" +
                                                    NetworkLogging.CreateStringRecord(qso) +
                                                    "</XMLDATA><EOR>");
                }

                // Save to Text dataFile
                // Wait for the thread to close before allowing the next entry.
                MainWorker.CheckStatusOfSavingThread(backgroundWorker1, lblDialogue);

                // If not running NTWK, start the saving thread
                if (!NetworkLogging.TCPNetworkLogging && !backgroundWorker1.IsBusy)
                    backgroundWorker1.RunWorkerAsync(qso);
            }

            // Restart fileTimer.
            fileTimer.Enabled = true;
            // This is reached on every path, so the next call is no longer blocked.
            accessingDatabase = false;

            // Start Op Timer
            if (!TrackOperatingTime)
            {
                // The first call to LogTheContact starts op-time tracking, even when PreLogCheck
                // refused the record.
                TrackOperatingTime = true;
                btnOpTime.Text = @"Stop tracking op time";
            }

            // With an unmatched status and more than 30 records in memory, a modal splash is
            // shown. Both conditions are checked again after it closes, because the splash may
            // change them.
            if (Variables.userPasswordStatus != "11.4" && QSOList.QSOlist.Count > 30)
            {
                // Stop the Timer and Open the Splash Screen
                fileTimer.Enabled = false; // Stop the timer, 
                var splash = new frmSplash();
                splash.ShowDialog();
                if (Variables.userPasswordStatus != "11.4" && QSOList.QSOlist.Count > 30)
                {
                    // Ending the program since we have blown past our 30 log QSO maximum
                    // Only call this form if we are really going to end
                    object tempsender = null;
                    // The menu handler is called directly with null sender and event args.
                    EventArgs te = null;
                    endToolStripMenuItem_Click(tempsender, te);
                }

                // The timer restarts only if the end handler above returned.
                fileTimer.Enabled = true; // Restart the timer
            }
        }

        /// <summary>
        /// Clears only these entry boxes. Others, such as txtEntryClass, txtEntrySection and the
        /// Other boxes, keep their text after a contact is logged.
        /// </summary>
        public void ClearLocalAllEntryTextBoxes()
        {
            txtEntryCall.Text = "";
            txtEntryNameR.Text = "";
            txtEntrySpcNum.Text = "";
            txtEntryMode.Text = "";
            txtEntryBand.Text = "";
            txtEntryFrequency.Text = "";
            txtEntryContinent.Text = "";
            txtEntryCountryWorked.Text = "";
            txtEntryState.Text = "";
            txtEntryRSTR.Text = "";
            txtEntryRSTS.Text = "";
            txtEntryPower.Text = "";
            txtEntryPoints.Text = "";
            txtEntrySerialNoR.Text = "";
        }

        private void OpenTelnet()
        {
            MainWorker.telnetWorker.OpenTelnet();
        }

        private void CloseTelnet()
        {
            MainWorker.telnetWorker.CloseTelnet();
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // All shutdown work is done in CloseForm1Routine.
            CloseForm1Routine();
        }

        private void CloseForm1Routine()
        {
            // Disable FileTimer
            fileTimer.Enabled = false;
            // The file timer and op-time tracking are stopped first, so neither runs while
            // services shut down.
            TrackOperatingTime = false;
            lblDialogue.Text = "73 de Sam, FENVIDEX!";
            Application.DoEvents();

            // Each flag is cleared before its save runs, so that setting is saved only once.
            if (NeedToSaveColumnOrder)
            {
                NeedToSaveColumnOrder = false;
                SaveColumnOrder();
            } // Save any settings that get changed

            if (NeedToSaveColumnWidth)
            {
                NeedToSaveColumnWidth = false;
                SaveColumnWidth();
            }

            N3FJPTCP.Close();
            FormResize.SaveFormLocationAndSize(this, MainWorker.userPathSettings + @"\" + Name + ".xml",
                Variables.ResetFormWidthandHeight);
            RFI.ClosePort();
            NBaC.StopService();
            MainWorker.telnetWorker.CloseTelnet();
            if (CW.processingCWBuffer)
            {
                CW.StopSendingNow();
                Application.DoEvents();
            }

            if (Winkey.WinkeyOpen) Winkey.CloseWinkey();
            AccessDatabaseManager.CloseMDBConnection();

            // A minimized form, or a set reset flag, stores zeros. On the next load these zeros
            // fail the over-100 check in Form1_Load, so the manual placement is skipped.
            if (WindowState == FormWindowState.Minimized || Variables.ResetFormWidthandHeight)
            {
                Variables.FormLocationX = 0;
                Variables.FormLocationY = 0;
                Variables.FormWidth = 0;
                Variables.FormHeight = 0;
            }
            else
            {
                Variables.FormLocationX = Left;
                Variables.FormLocationY = Top;
                Variables.FormWidth = Width;
                Variables.FormHeight = Height;
            }

            RFI.ClosePort();
            Backup.StopBackupTimer();

            // Called after the location and size fields above are set.
            MainWorker.SaveSettings();
            Backup.BackupOnClose();
            HistoryFile.CreateHistoryFile();

            // Close API client
            N3FJPAPIClient.CloseClient();
            Application.DoEvents();
        }

        /// <summary>
        /// Runs before the key is added to the text, so the tests below look at the call as it was
        /// before this key.
        /// </summary>
        private void txtEntryCall_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (txtEntryCall.Text.Length == 0)
            {
                lblDialogue.Text = "";
                // An empty call box clears the dialogue text and sets its background to RGB (0,
                // 192, 192).
                lblDialogue.BackColor = System.Drawing.Color.FromArgb(0, 192, 192);
            }

            StringFunctions.CapitalForce(e);
            // If the generic handler consumed a Space or Enter, KeyChar is now char.MinValue, so
            // the digit test below cannot match.
            ThisFormTxtEntryKeypressGeneric(sender, e);

            // Fast RST Entry Jump for All Mode DX
            if (e.KeyChar > 0x2f && e.KeyChar < 0x3a && txtEntryCall.TextLength > 2 &&
                txtEntryCall.Text.IndexOf("/") == -1)
            {
                // When the key is '0' to '9', the call is longer than 2 characters and contains no
                // '/', this looks for a digit in the call. The search runs from the second-to-last
                // character down to index 1, and index 0 is never checked.
                var j = -1;
                for (var k = txtEntryCall.TextLength - 2; k > 0; k--)
                {
                    if (int.TryParse(txtEntryCall.Text.Substring(k, 1), out _))
                    {
                        j = k;
                        break;
                    }
                }

                // The test below needs the call's last character to be an uppercase letter A–Z
                // (ASCII 65 to 90).
                var l = StringFunctions.AsciiValueSingleCharacterString(txtEntryCall.Text.Substring(txtEntryCall.TextLength - 1, 1));
                // Example: in "ZS6AB", typing '5' finds the '6' at index 2 and the last character
                // is 'B', so with RSTR empty, the caret at the end and leap-over off, '5' starts
                // the RST. In "ZS6", typing '5' stays in the call, because no digit is found and
                // the last character is not a letter.
                if ((txtEntryRSTR.TextLength == 0) && (j > -1) && (l > 64) && (l < 91) &&
                    (txtEntryCall.SelectionStart == txtEntryCall.TextLength) && !Variables.LeapOverRSTFields)
                {
                    txtEntryRSTR.Text = e.KeyChar.ToString();
                    txtEntryRSTR.SelectionLength = 0;
                    txtEntryRSTR.SelectionStart = txtEntryRSTR.TextLength;
                    // The key is consumed, so the digit goes into RSTR and not into the call.
                    e.KeyChar = char.MinValue;
                    e.Handled = true;
                    txtEntryRSTR.Focus();
                }
            }
        }

        private void txtEntryClass_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Backspace returns before CapitalForce and the generic handler see it.
            if (e.KeyChar == (char)Keys.Back) return; //Otherwise we can't deleted in text boxes
            StringFunctions.CapitalForce(e);
            ThisFormTxtEntryKeypressGeneric(sender, e);
            // When the class has at least 2 characters, its last character is above ASCII 64,
            // Section is empty and the key was not consumed, the typed key starts the Section. For
            // example, class "2A" plus 'W' gives Section "W". Class "12" keeps 'W', because its
            // last character is '2'.
            if (txtEntryClass.TextLength > 1 && txtEntrySection.TextLength == 0 && !e.Handled && StringFunctions.AsciiValueSingleCharacterString(txtEntryClass.Text.Substring(txtEntryClass.TextLength - 1, 1)) > 64)
            {
                txtEntrySection.Text = e.KeyChar.ToString();
                txtEntrySection.SelectionLength = 0;
                txtEntrySection.SelectionStart = txtEntrySection.TextLength;
                e.KeyChar = char.MinValue;
                e.Handled = true;
                txtEntrySection.Focus();
            }
        }

        private void txtEntrySection_KeyPress(object sender, KeyPressEventArgs e)
        {
            StringFunctions.CapitalForce(e);
            ThisFormTxtEntryKeypressGeneric(sender, e);
        }

        /// <summary>
        /// Shared by the entry-box keypress handlers. Space moves to the next field and Enter logs
        /// the contact, and both keys are consumed so they never reach the text.
        /// </summary>
        private void ThisFormTxtEntryKeypressGeneric(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Space)
            {
                e.KeyChar = char.MinValue;
                e.Handled = true;
                FormFunctions.TabToNextField(sender, e);
            }

            // Because the Space branch zeroes KeyChar, at most one of these two branches runs per
            // key.
            if (e.KeyChar == (char)Keys.Return)
            {
                e.KeyChar = char.MinValue;
                e.Handled = true;
                LogTheContact();
            }

            // The small dialogue label is hidden on any key, but only while no CW is being sent or
            // buffered.
            if (!CW.keyboardSending && !CW.processingCWBuffer)
            {
                lblSmallDialogue.Visible = false;
            }
        }
    }
}
