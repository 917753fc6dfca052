/*
 * Loads saved settings before the main form is created, so it starts with them.
 */
using System;
using System.Windows.Forms;

namespace ZalleDor
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            MainWorker.OpenSettings();
            Application.Run(new Form1());
        }
    }
}
