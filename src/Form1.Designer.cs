using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ZalleDor
{
    partial class Form1
    {
        private TextBox[] EntryBoxesShown;

        // Entry boxes: the first eleven shown, in tab order
        internal TextBox txtEntryCall, txtEntryRSTR, txtEntrySerialNoR, txtEntryRSTS, txtEntryCountryWorked, txtEntryContinent,
            txtEntryPoints, txtEntryNameR, txtEntryFrequency, txtEntryMode, txtEntryPower, txtEntryDate, txtEntryTimeOn, txtEntryAge, txtEntryARCI, txtEntryCategory, txtEntryCheck, txtEntryComments, txtEntryCountyR,
            txtEntryCQZone, txtEntryClass, txtEntryFists, txtEntryGrid, txtEntryIARUzone, txtEntryIOTA, txtEntryITUz,
            txtEntryLightHouse, txtEntryOther1, txtEntryOther2, txtEntryOther3, txtEntryOther4, txtEntryOther5,
            txtEntryOther6, txtEntryOther7, txtEntryOther8, txtEntryPrecedence, txtEntryPrefix, txtEntryPropMode,
            txtEntryQSLConfByR, txtEntryQSLConfByS, txtEntryQSLR, txtEntryQSLS, txtEntryQTHGroup, txtEntrySatName,
            txtEntrySection, txtEntrySPC, txtEntrySpcNum, txtEntryState, txtEntry1010, txtEntryTimeOff, txtEntryBand;

        internal Label lblEntryCall, lblDialogue, lblSmallDialogue, lblBand, lblMode, lblTimeUTC, lblSerialNext, lblScore,
            lblScorePoints, lblQSOs, lblPoints, lblMults, lblOpTime, lbl160, lbl80, lbl40, lbl20, lbl15, lbl10, labelSectionBottom;
        internal ListBox lstCountryWorked160, lstCountryWorked80, lstCountryWorked40, lstCountryWorked20,
            lstCountryWorked15, lstCountryWorked10;
        internal ListView listView1, lvDXSpot;
        internal Button btnOpTime;
        internal MenuStrip menuStrip1;
        internal ToolStripMenuItem mnuBand, mnuMode,
            mnuStartANewContestUsingTheCurrentDatabaseToolStripMenuItem, endToolStripMenuItem,
            allowDuplicatesToolStripMenuItem, listPreviousContactsToolStripMenuItem, recordRSTToolStripMenuItem,
            leapOverRSTFieldToolStripMenuItem, fillFieldsWhenTabbingFromCallToolStripMenuItem,
            spotDXOnEntryToolStripMenuItem, jumpToNextDXSpotOnEntryToolStripMenuItem,
            postContestEntryToolStripMenuItem, aboutToolStripMenuItem;
        internal Timer fileTimer = new Timer(), tmrOnStartAfterLoad = new Timer { Interval = 100 }, tmrTCPCheckRequest = new Timer { Interval = 5000 };
        internal BackgroundWorker backgroundWorker1 = new BackgroundWorker();
        internal ToolTip toolTip1 = new ToolTip();

        public Form1() => InitializeComponent();

        private void InitializeComponent()
        {
            Name = "Form1";

            // Each control and menu item is named after its field
            foreach (var field in GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (field.FieldType == typeof(ToolStripMenuItem))
                    field.SetValue(this, new ToolStripMenuItem { Name = field.Name });
                else if (typeof(Control).IsAssignableFrom(field.FieldType) && !typeof(Form).IsAssignableFrom(field.FieldType))
                {
                    var c = (Control)Activator.CreateInstance(field.FieldType);
                    c.Name = field.Name;
                    c.Visible = !(c is TextBox);
                    field.SetValue(this, c);
                    Controls.Add(c);
                }
            }

            EntryBoxesShown = new[] { txtEntryCall, txtEntryRSTR, txtEntrySerialNoR, txtEntryRSTS, txtEntryCountryWorked,
                txtEntryContinent, txtEntryPoints, txtEntryNameR, txtEntryFrequency, txtEntryMode, txtEntryPower,
                txtEntryDate, txtEntryTimeOn };
            for (var i = 0; i < EntryBoxesShown.Length; i++)
            {
                var shown = EntryBoxesShown[i];
                var name = "lbl" + shown.Name.Substring(3);
                var caption = Controls[name] ?? new Label { Name = name };
                caption.Bounds = new Rectangle(12 + i % 11 * 170, 64 + i / 11 * 50, 160, 20);
                shown.Bounds = new Rectangle(12 + i % 11 * 170, 84 + i / 11 * 50, 160, 24);
                shown.TabIndex = i;
                shown.Visible = caption.Visible = i < 11;
                Controls.Add(caption);
            }

            // Name, left, top, width, height
            foreach (var place in ("lblBand 12 32 100 24,lblMode 120 32 100 24,lblTimeUTC 230 32 100 24,lblSerialNext 340 32 100 24," +
                "btnOpTime 700 30 200 28,lblOpTime 910 32 200 24,lblDialogue 12 180 1880 24,lblSmallDialogue 12 206 1880 20," +
                "lblScore 12 230 80 24,lblScorePoints 100 230 180 24,lblQSOs 300 230 180 24,lblPoints 500 230 180 24," +
                "lblMults 700 230 180 24,listView1 12 260 1880 380,labelSectionBottom 12 840 1880 2,lvDXSpot 12 850 1880 150").Split(','))
            {
                var p = place.Split(' ').Skip(1).Select(int.Parse).ToArray();
                Controls[place.Split(' ')[0]].Bounds = new Rectangle(p[0], p[1], p[2], p[3]);
            }

            btnOpTime.Text = "Start tracking op time";
            lblScore.Text = "Score";
            lblSmallDialogue.Visible = lvDXSpot.Visible = false;

            var lists = new[] { lstCountryWorked160, lstCountryWorked80, lstCountryWorked40, lstCountryWorked20,
                lstCountryWorked15, lstCountryWorked10 };
            for (var i = 0; i < lists.Length; i++)
            {
                var band = lists[i].Name.Substring(16);
                Controls["lbl" + band].Bounds = new Rectangle(12 + i * 315, 650, 300, 24);
                Controls["lbl" + band].Text = band + " m";
                lists[i].Bounds = new Rectangle(12 + i * 315, 674, 300, 160);
                lists[i].Sorted = true;
                mnuBand.DropDownItems.Add(band, null, mnuBand_Click);
            }

            endToolStripMenuItem.Text = "&End";
            mnuBand.Text = "&Band";
            mnuMode.Text = "&Mode";
            foreach (var mode in new[] { "CW", "SSB", "RTTY" }) mnuMode.DropDownItems.Add(mode, null, mnuMode_Click);
            var options = new[] { allowDuplicatesToolStripMenuItem, listPreviousContactsToolStripMenuItem,
                recordRSTToolStripMenuItem, leapOverRSTFieldToolStripMenuItem, fillFieldsWhenTabbingFromCallToolStripMenuItem,
                spotDXOnEntryToolStripMenuItem, jumpToNextDXSpotOnEntryToolStripMenuItem, postContestEntryToolStripMenuItem };
            var optionTexts = ("Allow &Duplicates|&List Previous Contacts|&Record RST|&Leap over RST Field|&Fill Fields when Tabbing from Call|" +
                "&Spot DX on Entry|&Jump to Next DX Spot on Entry|&Post-Contest Entry").Split('|');
            for (var i = 0; i < options.Length; i++)
            {
                options[i].Text = optionTexts[i];
                options[i].CheckOnClick = true;
                options[i].Click += Options_Click;
            }

            menuStrip1.Items.AddRange(new ToolStripItem[]
            {
                new ToolStripMenuItem("&File", null, mnuStartANewContestUsingTheCurrentDatabaseToolStripMenuItem, endToolStripMenuItem),
                mnuBand, mnuMode, new ToolStripMenuItem("&Options", null, options), new ToolStripMenuItem("&Help", null, aboutToolStripMenuItem)
            });
            MainMenuStrip = menuStrip1;

            Load += Form1_Load;
            FormClosed += Form1_FormClosed;
            FormClosed += (s, e) => tmrTCPCheckRequest.Stop();
            txtEntryCall.KeyPress += txtEntryCall_KeyPress;
            txtEntryCall.Leave += txtEntryCall_Leave;
            txtEntryClass.KeyPress += txtEntryClass_KeyPress;
            txtEntrySection.KeyPress += txtEntrySection_KeyPress;
            listView1.ColumnWidthChanged += (s, e) => NeedToSaveColumnWidth |= !LoadingForm1;
            listView1.ColumnReordered += (s, e) => NeedToSaveColumnOrder |= !LoadingForm1;
            mnuStartANewContestUsingTheCurrentDatabaseToolStripMenuItem.Click += mnuStartANewContest_Click;
            endToolStripMenuItem.Click += endToolStripMenuItem_Click;
            aboutToolStripMenuItem.Click += (s, e) => DisplayLogo();
            btnOpTime.Click += (s, e) => btnOpTime.Text = (TrackOperatingTime = !TrackOperatingTime) ? "Stop tracking op time" : "Start tracking op time";
            fileTimer.Tick += fileTimer_Tick;
            tmrOnStartAfterLoad.Tick += tmrOnStartAfterLoad_Tick;
            tmrTCPCheckRequest.Tick += (s, e) => NBaC.ConnectToServer();
            backgroundWorker1.DoWork += (s, e) => AccessDatabaseManager.AddRecord((VariablesQSORecord)e.Argument);
        }
    }
}
