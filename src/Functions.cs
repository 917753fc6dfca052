/*
 * Static helpers shared by the forms: list-view columns, entry boxes, form sizing and placement,
 * saved form bounds in a small XML file, CSV splitting and quoting, and text-file reading. Every
 * file helper here passes its path through ApplicationPath.Local first, so callers may write paths
 * with backslashes. Saved and loaded bounds both end in CheckForValidManualLocationAndSizeAndShow,
 * which can refuse bounds that fall off every screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;

namespace ZalleDor
{
    public static class ListviewManager
    {
        public static void SetHeaders(ListView lv, string[] headers, bool clear)
        {
            lv.View = View.Details;
            lv.FullRowSelect = true;
            if (clear) lv.Columns.Clear();
            foreach (var header in headers) lv.Columns.Add(header);
        }

        public static void SetHeaderWidths(ListView lv, int[] widths)
        {
            // Stops at the shorter of the two, so widths {100, 60} on three columns set only the
            // first two and leave the third alone.
            for (var i = 0; i < widths.Length && i < lv.Columns.Count; i++) lv.Columns[i].Width = widths[i];
        }
    }

    public static class FormFunctions
    {
        public static void ClearAllEntryTextBoxes(Form form)
        {
            // Only the form's direct children are visited, so entry boxes inside panels or group
            // boxes keep their text.
            foreach (Control c in form.Controls)
                if (c is TextBox && c.Name.StartsWith("txtEntry")) c.Text = "";
        }

        /// <summary>
        /// Invoke runs the change on the form's UI thread and blocks until it is done, so a worker
        /// thread may call this.
        /// </summary>
        public static void SetTimerEnableSafe(Form form, Timer timer, bool on) => form.Invoke((MethodInvoker)(() => timer.Enabled = on));

        public static void TabToNextField(object sender, KeyPressEventArgs e)
        {
            var c = (Control)sender;
            c.FindForm().SelectNextControl(c, true, true, false, true);
        }
    }

    public static class FormResize
    {
        // Shrunk to the screen's working area
        public static void Resize(Form form, double scale, int top, int width, int height, bool center)
        {
            form.ClientSize = new Size((int)(width * scale), (int)(height * scale));
            var area = Screen.FromControl(form).WorkingArea;
            // Math.Min caps the factor at 1, so a form that fits is never enlarged. Example: width
            // 800, height 600 and scale 1.25 give a 1000×750 client; on a 700-pixel-high working
            // area shrink becomes 700 over the full form height, below 1.
            var shrink = Math.Min(1, Math.Min((float)area.Width / form.Width, (float)area.Height / form.Height));
            form.Scale(new SizeF(shrink, shrink));
            form.Top = area.Top + top;
            if (center) form.Left = area.Left + (area.Width - form.Width) / 2;
        }

        public static void MakeFormPercentageSmaller(Form form, double percentage, bool fonts)
        {
            // Control.Scale resizes bounds but not fonts, so fonts also rebuilds the form font;
            // 0.9 turns a 10-point font into 9 points.
            form.Scale(new SizeF((float)percentage, (float)percentage));
            if (fonts) form.Font = new Font(form.Font.FontFamily, (float)(form.Font.Size * percentage));
        }

        public static void SaveFormLocationAndSize(Form form, string file, bool reset)
        {
            file = ApplicationPath.Local(file);
            if (reset)
                File.Delete(file);
            else
                new XElement("Form", new XElement("Left", form.Left), new XElement("Top", form.Top),
                    new XElement("Width", form.Width), new XElement("Height", form.Height)).Save(file);
        }

        public static bool OpenFormLocationAndSize(Form form, string file, bool locationOnly, bool checkScreen, bool center,
            bool show, double scale)
        {
            // A missing file returns false and leaves the form untouched; a file missing any of
            // the four elements makes the int casts throw.
            if (!ApplicationPath.FileExists(file)) return false;
            var x = XElement.Load(ApplicationPath.Local(file));
            return CheckForValidManualLocationAndSizeAndShow(form, (int)x.Element("Left"), (int)x.Element("Top"),
                (int)x.Element("Height"), (int)x.Element("Width"), locationOnly, checkScreen, show, "", center);
        }

        public static bool CheckForValidManualLocationAndSizeAndShow(Form form, int left, int top, int height, int width,
            bool locationOnly, bool checkScreen, bool show, string message, bool center)
        {
            var bounds = new Rectangle(left, top, locationOnly ? form.Width : width, locationOnly ? form.Height : height);
            // With checkScreen, bounds that overlap no screen's working area return false and the
            // form stays where it was, e.g. bounds saved on a monitor no longer attached.
            if (checkScreen && !Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds))) return false;
            form.Bounds = bounds;
            form.Visible |= show;
            return true;
        }
    }

    public static class ResizeDXSpotting
    {
        public static Form f;
        public static ListView c;

        public static void ResizeForDXSpotting()
        {
            c.Height = f.ClientSize.Height - c.Top;
            c.Visible = true;
        }
    }

    public static class StringFunctions
    {
        public static void CapitalForce(KeyPressEventArgs e) => e.KeyChar = char.ToUpper(e.KeyChar);

        public static int AsciiValueSingleCharacterString(string s) => s[0];

        public static List<string> ParseCommaDelimitedData(string line)
        {
            // Each match starts at the line start or right after a comma, skips leading spaces,
            // then takes a quoted field with doubled quotes or text up to the next comma. Quotes
            // are then stripped and "" collapsed: a,"b,""c""",  d yields a / b,"c" / d, and a
            // trailing comma adds an empty last field.
            return Regex.Matches(line, "(?<=^|,) *(\"(?:[^\"]|\"\")*\"|[^,]*)").Cast<Match>()
                .Select(m => m.Groups[1].Value.Trim()).Select(v => v.StartsWith("\"") ? v.Substring(1, v.Length - 2).Replace("\"\"", "\"") : v).ToList();
        }

        /// <summary>
        /// Every field is quoted and inner quotes doubled, and null becomes an empty field, so
        /// ParseCommaDelimitedData reads back the same strings.
        /// </summary>
        public static string CommaDelimit(IEnumerable<string> fields) => string.Join(",", fields.Select(s => "\"" + (s ?? "").Replace("\"", "\"\"") + "\""));
    }

    public static class FileFunctions
    {
        public static List<string> ReadAsciiFile(string path, bool skipBlank)
        {
            return File.ReadAllLines(ApplicationPath.Local(path)).Where(l => !skipBlank || l.Trim().Length > 0).ToList();
        }
    }

    public static class ApplicationPath
    {
        // Paths joined with \ on this system
        internal static string Local(string path) => path.Replace('\\', Path.DirectorySeparatorChar);

        public static bool FileExists(string path) => File.Exists(Local(path));

        public static bool DirectoryExists(string path) => Directory.Exists(Local(path));
    }
}
