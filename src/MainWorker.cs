/*
 * Holds the program's shared state and the steps that load and save it. Settings are the public,
 * non-readonly static fields of seven listed classes, stored as Class.Field=value lines in
 * invariant culture and restored through reflection and type converters. OpenSettings must run
 * first, as it creates the folder and sets userPathFile, which the log writer and backup read. The
 * log holds one text record per line: OpenLogFile rebuilds QSOList and the score totals from it,
 * AddRecord appends to it, and the list-view helpers draw rows from QSOList on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ZalleDor
{
    public static class MainWorker
    {
        internal static string userPathSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "FENVIDEX Software", "Africa-Int-DX");
        public static string userPathFile;
        public static bool AllowDuplicates;
        public static int RefreshRate = 1000;
        internal static int LastLoadedPrimaryKeyNumberIncrement;
        public static readonly TelnetWorker telnetWorker = new TelnetWorker();

        internal static int TotalQSOs;
        internal static double TotalPoints;

        // Class.field=value for each setting
        private static IEnumerable<FieldInfo> Settings()
        {
            // Only public static fields count, so readonly ones such as telnetWorker and internal
            // ones such as TotalQSOs are never saved.
            return new[] { typeof(Variables), typeof(MainWorker), typeof(NetworkLogging), typeof(NetworkBandAndChat),
                    typeof(RigInterface), typeof(DXFiltering), typeof(TelnetWorker) }
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static)).Where(f => !f.IsInitOnly && !f.IsLiteral);
        }

        /// <summary>
        /// The trailing = stops a field name from also matching lines for a longer name that starts
        /// with it.
        /// </summary>
        private static string SettingName(FieldInfo f) => f.DeclaringType.Name + "." + f.Name + "=";

        public static void OpenSettings()
        {
            Directory.CreateDirectory(userPathSettings);
            // Assigned before the loop, and userPathFile is itself a setting, so a saved
            // MainWorker.userPathFile line replaces this default.
            userPathFile = Path.Combine(userPathSettings, "LogData.txt");
            var file = Path.Combine(userPathSettings, "Settings.txt");
            var settings = Settings().ToList();
            foreach (var line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
            {
                // A line that names no listed field is ignored; a missing file leaves every field
                // at its initializer.
                var setting = settings.FirstOrDefault(f => line.StartsWith(SettingName(f)));
                try
                {
                    // The text after = goes through the field type's TypeConverter in invariant
                    // culture, the same way SaveSettings wrote it, so 1.5 reads back as 1.5 under
                    // any locale.
                    if (setting != null)
                        setting.SetValue(null, TypeDescriptor.GetConverter(setting.FieldType)
                            .ConvertFromInvariantString(line.Substring(SettingName(setting).Length)));
                }
                catch (Exception)
                {
                    // A line that doesn't convert is skipped
                }
            }
        }

        public static void SaveSettings()
        {
            // Null fields, such as fonts never set, are left out and keep their defaults on the
            // next load; the file is rewritten whole.
            File.WriteAllLines(Path.Combine(userPathSettings, "Settings.txt"), Settings().Where(f => f.GetValue(null) != null)
                .Select(f => SettingName(f) + TypeDescriptor.GetConverter(f.FieldType).ConvertToInvariantString(f.GetValue(null))));
        }

        public static void OpenLogFile(string path)
        {
            QSOList.QSOlist.Clear();
            TotalQSOs = 0;
            TotalPoints = 0;
            LastLoadedPrimaryKeyNumberIncrement = 0;
            foreach (var line in File.Exists(path) ? FileFunctions.ReadAsciiFile(path, true) : new List<string>())
            {
                var qso = NetworkLogging.ParseStringRecord(line);
                QSOList.QSOlist.Add(qso);
                UpdateScoreTotals(qso);
                // Tracks the highest key rather than the count: keys 3, 7, 5 leave 7.
                LastLoadedPrimaryKeyNumberIncrement = Math.Max(LastLoadedPrimaryKeyNumberIncrement, qso.fldPrimaryKey);
            }
        }

        public static void UpdateScoreTotals(VariablesQSORecord qso)
        {
            TotalQSOs++;
            TotalPoints += qso.fldPoints;
        }

        public static void OverrideMode(TextBox box) => box.Text = box.Text.Trim().ToUpper();

        // Index -1 is the top: the newest first
        public static void InsertCallInMainList(Form f, ListView lv, int index, VariablesQSORecord qso)
        {
            // Math.Max turns any negative index into 0, the top row; an index past the item count
            // makes Insert throw.
            f.Invoke((MethodInvoker)(() => lv.Items.Insert(Math.Max(0, index), new ListViewItem(qso.ToRow()))));
        }

        public static void ListCallsInMainList(Form f, ListView lv, int count = -1)
        {
            f.Invoke((MethodInvoker)(() =>
            {
                lv.Items.Clear();
                // A negative count lists every QSO; otherwise Skip keeps the last count entries
                // and Reverse puts the newest first. With 10 QSOs and count 3, entries 7, 8, 9
                // show as 9, 8, 7; a count above the total makes Skip's argument negative, which
                // skips nothing.
                lock (QSOList.QSOlist)
                    lv.Items.AddRange(QSOList.QSOlist.Skip(count < 0 ? 0 : QSOList.QSOlist.Count - count).Reverse()
                        .Select(q => new ListViewItem(q.ToRow())).ToArray());
            }));
        }

        public static void CheckStatusOfSavingThread(BackgroundWorker bw, Label label)
        {
            // On the UI thread, pumping messages lets the worker's completion be posted back so
            // IsBusy turns false; a plain sleep loop would never return.
            while (bw.IsBusy)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }

    public static class QSOList
    {
        public static List<VariablesQSORecord> QSOlist = new List<VariablesQSORecord>();
    }

    public class VariablesQSORecord
    {
        // In logHeaders' order; Date / Time holds both
        public int fldPrimaryKey;
        /// <summary>
        /// Field order is column order: Columns takes the first 65 fields by reflection, so adding,
        /// moving or removing a field shifts every later column.
        /// </summary>
        public string fldAge, fldARCI, fldBand, fldCall, fldCategory, fldCheck, fldClass, fldComments, fldComputerName,
            fldContestID, fldContinent, fldCountryDXCC, fldCountryWorked, fldCountyR, fldCountyS, fldCQZone, fldDateStr,
            fldFists, fldFrequency, fldFuture1, fldFuture2, fldGridR, fldGridS, fldIARUZone, fldInitials, fldIOTA,
            fldITUZone, fldLightHouse, fldMode, fldModeContest, fldNameR, fldNameS, fldOperator, fldOther1, fldOther2,
            fldOther3, fldOther4, fldOther5, fldOther6, fldOther7, fldOther8;
        public double fldPoints;
        public string fldPower, fldPrecedence, fldPrefix, fldPropMode, fldQSLConfByR, fldQSLConfByS, fldQSLR, fldQSLS,
            fldQTHGroup, fldRstR, fldRstS, fldSatName, fldSection, fldSerialNoR, fldSerialNoS, fldSPC, fldSPCNum, fldState,
            fldStation, fldTenTen, fldTimeOffStr, fldTransmitterID, fldTimeOnStr;

        /// <summary>
        /// Take(65) leaves out only the last field, fldTimeOnStr; ToRow folds it into column 17,
        /// fldDateStr, and FromRow splits it out again.
        /// </summary>
        private static readonly FieldInfo[] Columns = typeof(VariablesQSORecord).GetFields().Take(65).ToArray();

        public string[] ToRow()
        {
            var row = Columns.Select(c => Convert.ToString(c.GetValue(this), CultureInfo.InvariantCulture)).ToArray();
            row[17] = fldDateStr + " " + fldTimeOnStr;
            return row;
        }

        public static VariablesQSORecord FromRow(List<string> row)
        {
            var qso = new VariablesQSORecord();
            // A short row fills only its leading fields, the rest staying null or 0; text that
            // won't convert for column 0 (key) or 42 (points) throws FormatException.
            for (var i = 0; i < Columns.Length && i < row.Count; i++)
                Columns[i].SetValue(qso, Convert.ChangeType(row[i], Columns[i].FieldType, CultureInfo.InvariantCulture));
            // The added space guarantees at least two parts, so a date with no time, or a missing
            // column, gives an empty time; anything after a second space is dropped.
            var dateTime = (qso.fldDateStr + " ").Split(' ');
            qso.fldDateStr = dateTime[0];
            qso.fldTimeOnStr = dateTime[1];
            return qso;
        }
    }

    public static class AccessDatabaseManager
    {
        private static StreamWriter logFile;

        public static void AddRecord(VariablesQSORecord qso)
        {
            lock (QSOList.QSOlist)
            {
                // Opened on the first record in append mode; AutoFlush pushes each line to the
                // file at once.
                if (logFile == null) logFile = new StreamWriter(MainWorker.userPathFile, true) { AutoFlush = true };
                logFile.WriteLine(NetworkLogging.CreateStringRecord(qso));
                // Keeps the key high-water mark current by the same rule OpenLogFile uses.
                MainWorker.LastLoadedPrimaryKeyNumberIncrement = Math.Max(MainWorker.LastLoadedPrimaryKeyNumberIncrement, qso.fldPrimaryKey);
            }
        }

        public static void CloseMDBConnection()
        {
            lock (QSOList.QSOlist)
            {
                if (logFile != null) logFile.Close();
                logFile = null;
            }
        }
    }

    public static class ADIF
    {
        public static void FinalCheckBeforeAdding(ref VariablesQSORecord qso)
        {
            qso.fldCall = qso.fldCall.Trim().ToUpper();
            // With RecordRST off both reports are forced empty; with it on, only blank reports are
            // filled, 59 for mode PH and 599 for any other.
            var rst = !Variables.RecordRST ? "" : qso.fldModeContest == "PH" ? "59" : "599";
            if (!Variables.RecordRST || qso.fldRstR.Length == 0) qso.fldRstR = rst;
            if (!Variables.RecordRST || qso.fldRstS.Length == 0) qso.fldRstS = rst;
        }
    }

    public static class HistoryFile
    {
        // Call -> call, name, country, continent
        internal static Dictionary<string, List<string>> History = new Dictionary<string, List<string>>();

        public static void CreateHistoryFile()
        {
            // A later QSO for the same call overwrites the earlier one; History is not cleared
            // first, so calls loaded by OpenHistoryFile that are absent from the log are kept.
            foreach (var qso in QSOList.QSOlist)
                History[qso.fldCall] = new List<string> { qso.fldCall, qso.fldNameR, qso.fldCountryWorked, qso.fldContinent };
            File.WriteAllLines(Path.Combine(MainWorker.userPathSettings, "History.txt"), History.Values.Select(StringFunctions.CommaDelimit));
        }

        public static void OpenHistoryFile()
        {
            History.Clear();
            var path = Path.Combine(MainWorker.userPathSettings, "History.txt");
            if (File.Exists(path))
                foreach (var fields in FileFunctions.ReadAsciiFile(path, true).Select(StringFunctions.ParseCommaDelimitedData))
                    History[fields[0]] = fields;
        }
    }

    public static class Backup
    {
        // Nothing here starts a timed backup yet
        internal static readonly System.Timers.Timer BackupTimer = new System.Timers.Timer();

        public static void BackupOnClose()
        {
            if (!File.Exists(MainWorker.userPathFile)) return;
            var folder = Directory.CreateDirectory(Path.Combine(MainWorker.userPathSettings, "Backup")).FullName;
            // The yyyyMMdd_HHmmss_ prefix gives each close its own copy; two backups in the same
            // second overwrite, as overwrite is true.
            File.Copy(MainWorker.userPathFile, Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd_HHmmss_") +
                Path.GetFileName(MainWorker.userPathFile)), true);
        }

        public static void StopBackupTimer() => BackupTimer.Stop();
    }
}
