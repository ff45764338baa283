using System;
using System.Windows.Forms;

namespace DNAIndexBuilder
{
    static class Program
    {
        /// <summary>
        /// With -a, what the scheduled task runs, upgrades the indexes with no window; otherwise
        /// opens the main window.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "-a")
            {
                IndexUpgrader.Upgrade(new DBHelper(), false);
                return;
            }

            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
