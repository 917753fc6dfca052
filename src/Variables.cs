/*
 * Constants and mutable settings for the whole program: title, fonts, colours, form placement,
 * entry options, band, mode and operator. The public static fields of Variables and DXFiltering
 * are saved and restored by MainWorker's settings code; internal and readonly ones are not.
 */
using System;
using System.Drawing;

namespace ZalleDor
{
    public static class Constants
    {
        public const string ProgramVersion = "1.0";
        /// <summary>
        /// Built at compile time from ProgramVersion; both notice forms use it as their title.
        /// </summary>
        public const string FullTitle = "FENVIDEX's Africa All-Mode International DX Contest " + ProgramVersion;
    }

    public static class Variables
    {
        /// <summary>
        /// Internal, so these fonts are never written to the settings file.
        /// </summary>
        internal static Font RestoreTextBoxFont, RestoreFormFont, RestoreMainListFont, RestoreDXListFont, RestoreLabelFont;
        public static Font MainListFont, DXListFont, FormFont, LabelFont, TextBoxFont;
        public static Color FormColor, FormForeColor, LabelBackColor, LabelForeColor, ActiveTextBoxBackColor;
        public static Color TextBoxBackColor, TextBoxForeColor;

        public static double userFormSize = 1;
        public static int FormLocationX, FormLocationY, FormWidth, FormHeight;
        public static bool ResetFormWidthandHeight;

        public static bool ListPreviousMatchesOnCallTab, LeapOverRSTFields, SpotStationsOnEntry, FillFieldsWhenTabbingFromCall;
        public static bool RecordRST = true;
        public static bool N3FJPTCPEnabled;
        public static int N3FJPTCPPort = 1100;

        public static string currentBand = "20", currentMode = "CW";
        public static string userOperator = "", userInitials = "", userTransmitterID = "";
        public static TimeSpan OperatingTime;

        // Nothing registers: the trial stays in force
        public static readonly string userPasswordStatus = "", RegistrationCall = "";
    }

    public static class DXFiltering
    {
        public static bool JumpToNextDXSpotOnEntry;
    }
}
