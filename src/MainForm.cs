using System;
using System.Windows.Forms;

namespace DNAIndexBuilder
{
    /// <summary>
    /// Shows the server's facts and the state of each TRANSACTIONS index; the button upgrades the
    /// indexes, and its menu holds the aggressive upgrade and the scheduled one.
    /// </summary>
    class MainForm : Form
    {
        private readonly DBHelper db = new DBHelper();
        internal readonly Label Facts = new Label { Dock = DockStyle.Top, Height = 120 };
        internal readonly ListView Indexes = new ListView { Dock = DockStyle.Fill, View = View.Details };
        internal readonly MenuButton UpgradeButton = new MenuButton { Text = "Upgrade", Dock = DockStyle.Bottom, Menu = new ContextMenuStrip() };

        public MainForm()
        {
            Text = "DNA Index Builder";
            Width = 600;
            Height = 450;
            Indexes.Columns.Add("Index", 250);
            Indexes.Columns.Add("Table", 150);
            Indexes.Columns.Add("State", 100);
            UpgradeButton.Click += (s, e) => Upgrade(false);
            UpgradeButton.Menu.Items.Add("Aggressive upgrade", null, (s, e) => Upgrade(true));
            UpgradeButton.Menu.Items.Add("Schedule upgrade", null, (s, e) =>
                MessageBox.Show(TaskScheduleHelper.ScheduleTask() ? "The upgrade task was registered." : "No task was registered."));
            Controls.AddRange(new Control[] { Indexes, Facts, UpgradeButton });
            ShowFacts();
            ShowIndexes();
        }

        private static string Kilobytes(bool ok, long size)
        {
            return ok ? String.Format("{0} KB", size) : "n/a";
        }

        private void ShowFacts()
        {
            string edition, version;
            int memSize, rows;
            long reserved, data, index;
            db.DataBaseVersionInfo(out edition, out version);
            db.DataBaseMemoryInfo(out memSize);
            bool sizeOk = db.DataBaseSizeInfo(out reserved, out data, out index);
            bool rowsOk = db.TransactionRowCount(out rows);
            Facts.Text = String.Format("Edition: {0}\nVersion: {1}\nMemory: {2}\nReserved: {3}\nData: {4}\nIndexes: {5}\nTRANSACTIONS rows: {6}\nTenant segregation: {7}",
                edition, version, Kilobytes(memSize > 0, memSize), Kilobytes(sizeOk, reserved), Kilobytes(sizeOk, data), Kilobytes(sizeOk, index),
                rowsOk ? rows.ToString() : "n/a", db.UsesTenants() ? "on" : "off");
        }

        private void ShowIndexes()
        {
            var ndxlist = IndexUpgrader.LoadDefinitions();
            Indexes.Items.Clear();
            foreach (DBIndex index in IndexUpgrader.ReadIndexes(db, ndxlist).Values)
            {
                Indexes.Items.Add(new ListViewItem(new[] { index.Name, index.TableName, index.State(ndxlist).ToString() }));
            }
        }

        private void Upgrade(bool aggressive)
        {
            IndexUpgrader.Upgrade(db, aggressive);
            ShowIndexes();
        }
    }
}
