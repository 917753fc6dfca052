/*
 * Loads a watch list from a text file into a shared static list, then answers lookups against it.
 * OpenWatchListFile finds the folder by changing part of the user settings path, clears the list,
 * and adds one record per line. SearchWatchList and SearchWatchListBool match on the call and
 * return its description or a flag, using whatever the last load left in the list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZalleDor
{
    public static class WatchList
    {
        // Watch List
        public static void OpenWatchListFile()
        {
            string filePath = MainWorker.userPathSettings;
            // Swaps that folder name in the settings path; a path without it stays unchanged.
            filePath = filePath.Replace("Africa-Int-DX", "ACLog");

            // Returns before the clear, so a missing folder keeps the previously loaded records.
            if (!ApplicationPath.DirectoryExists(filePath))
                return;

            filePath = filePath + @"\" + "WatchList.txt";

            try
            {
                // Cleared before the file check, so a missing file leaves the list empty.
                WatchListRecords.WatchlistRecords.Clear();

                if (ApplicationPath.FileExists(filePath))
                {
                    List<string> lines = FileFunctions.ReadAsciiFile(filePath, true);

                    // Each line holds one record: call, description.
                    foreach (string line in lines)
                    {
                        VariablesWatchListRecords record = new VariablesWatchListRecords();

                        List<string> parsedData = StringFunctions.ParseCommaDelimitedData(line);

                        record.Call = parsedData[0];
                        // A line with one field gets an empty description; "X1,note" gives call X1
                        // and description note.
                        record.Description = parsedData.Count > 1 ? parsedData[1] : "";
                        WatchListRecords.WatchlistRecords.Add(record);
                    }
                }
            }
            catch (Exception err)
            {
                // A failed line ends the load, keeping records added before it.
                MessageBox.Show(err.Message, "Error Opening Watch List", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// Exact, case-sensitive match; with duplicates the first record wins, and no match gives
        /// an empty string.
        /// </summary>
        public static string SearchWatchList(string Callsign)
        {
            // Find the item with Call Sign
            VariablesWatchListRecords item = WatchListRecords.WatchlistRecords
                .Find(c => c.Call == Callsign);

            // Check if item is found
            if (item != null)
            {
                return item.Description;
            }
            else
            {
                return "";
            }
        }
        public static bool SearchWatchListBool(string Callsign)
        {
            try
            {
                // Find the item with Call Sign
                VariablesWatchListRecords item = WatchListRecords.WatchlistRecords
                    .Find(c => c.Call == Callsign);

                // Check if item is found
                if (item != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                // Any exception during the lookup is reported as not found.
                return false;
            }
        }
    }

    public class WatchListRecords
    {
        /// <summary>
        /// Shared by the load and both lookups; a reload replaces its contents.
        /// </summary>
        public static List<VariablesWatchListRecords> WatchlistRecords = new List<VariablesWatchListRecords>();
    }

    public class VariablesWatchListRecords
    {
        public string Call;
        public string Description;
    }
    public class DXSpotsListACLog
    {
        // DX Spots
        public static List<VariablesWatchListRecords> DXSpotslist = new List<VariablesWatchListRecords>();
    }
}
