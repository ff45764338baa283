using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DNAIndexBuilder
{
    /// <summary>
    /// Runs the program's code against the SQL Server stand-in, started for each test on a port of
    /// its own.
    /// </summary>
    public class IndexBuilderTests : IDisposable
    {
        private static int port = 14330;
        private Process standIn;

        private static string BaseFile(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        private void Start(string seed)
        {
            Dispose();
            port++;
            standIn = Process.Start(new ProcessStartInfo("mono", String.Format("\"{0}\" {1} \"{2}\"", BaseFile("SqlServer.exe"), port, seed)) { UseShellExecute = false, RedirectStandardOutput = true });
            standIn.StandardOutput.ReadLine();
            DBHelper.connString = String.Format("Data Source=127.0.0.1,{0};Initial Catalog=DNAFusion;Integrated Security=SSPI", port);
        }

        public void Dispose()
        {
            if (standIn != null)
                standIn.Kill();
            standIn = null;
        }

        /// <summary>
        /// The states that the window lists, ordered by index name: card, old, reader, time.
        /// </summary>
        private static string States(MainForm form)
        {
            return String.Join(" ", form.Indexes.Items.Cast<ListViewItem>().OrderBy(i => i.Text).Select(i => i.SubItems[2].Text));
        }

        [Fact]
        public void WindowShowsServerFacts()
        {
            Start(BaseFile("seed.sql"));
            string facts = new MainForm().Facts.Text;
            Assert.DoesNotContain("n/a", facts);
            Assert.Contains("Edition: Stand-in Edition", facts);
            Assert.Contains("Data: 40 KB", facts);
            Assert.Contains("TRANSACTIONS rows: 4", facts);
            Assert.Contains("Tenant segregation: on", facts);

            Start(Path.GetTempFileName());
            facts = new MainForm().Facts.Text;
            Assert.Contains("TRANSACTIONS rows: n/a", facts);
            Assert.Contains("Tenant segregation: off", facts);
        }

        [Fact]
        public void WindowListsEveryIndexWithItsState()
        {
            Start(BaseFile("seed.sql"));
            Assert.Equal("OutOfSync Deleted Missing Normal", States(new MainForm()));
        }

        [Fact]
        public void UpgradeButtonAndAggressiveItemBuildTheIndexes()
        {
            Start(BaseFile("seed.sql"));
            using (var form = new MainForm())
            {
                form.Show();
                form.UpgradeButton.PerformClick();
                Assert.Equal("Normal Deleted Normal Normal", States(form));
                form.UpgradeButton.Menu.Items[0].PerformClick();
                Assert.Equal("Normal Deleted Normal Aggressive", States(form));
            }
        }

        [Fact]
        public void UnattendedRunUpgradesThroughTheDsn()
        {
            Start(BaseFile("seed.sql"));
            string registry = Path.Combine(Path.GetTempPath(), "registry" + port);
            string dsn = Path.Combine(registry, "LocalMachine/software/wow6432node/odbc/odbc.ini/npowerdnah");
            Directory.CreateDirectory(dsn);
            File.WriteAllText(Path.Combine(dsn, "values.xml"), String.Format(
                "<values><value name=\"Database\" type=\"string\">DNAFusion</value><value name=\"Server\" type=\"string\">127.0.0.1,{0}</value></values>", port));
            var info = new ProcessStartInfo("mono", String.Format("\"{0}\" -a", BaseFile("DNAIndexBuilder.exe"))) { UseShellExecute = false };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            Process.Start(info).WaitForExit();
            Assert.Equal("Normal Deleted Normal Normal", States(new MainForm()));
        }

        [Fact]
        public void DefinitionsDecideEachState()
        {
            var ndxlist = new Dictionary<string, IndexInfo>();
            IndexUpgrader.LoadStatement(ndxlist, "CREATE NONCLUSTERED INDEX IX_A ON TRANSACTIONS (K1, K2)", false);
            IndexInfo info = ndxlist["ix_a"];
            Assert.Equal(new[] { "K1", "K2" }, info.KeyColumns);
            Assert.True(info.KeysMatch(new[] { "k1", "K2" }));
            Assert.False(info.KeysMatch(new[] { "K2", "K1" }));
            Assert.False(info.KeysMatch(new[] { "K1" }));

            var index = new DBIndex("IX_A", "TRANSACTIONS");
            Assert.Equal(IndexState.Missing, index.State(ndxlist));
            Assert.Equal(IndexState.Deleted, new DBIndex("IX_B", "TRANSACTIONS").State(ndxlist));
            index.AddColumn("K1", 1);
            index.AddColumn("K2", 2);
            Assert.Equal(IndexState.Normal, index.State(ndxlist));
            index.AddColumn("C1", 0);
            Assert.Equal(IndexState.OutOfSync, index.State(ndxlist));

            IndexUpgrader.LoadStatement(ndxlist, "CREATE NONCLUSTERED INDEX IX_A ON TRANSACTIONS (K1, K2) INCLUDE (C1)", true);
            Assert.Equal(new[] { 2, 0, 2, 1 }, new[] { info.NKeyCount, info.NIncludeCount, info.AKeyCount, info.AIncludeCount });
            Assert.Equal(IndexState.Aggressive, index.State(ndxlist));
        }

        private class PressableMenuButton : MenuButton
        {
            public void Press(int x)
            {
                // As a real press does, the button takes the mouse capture before OnMouseDown.
                var e = new MouseEventArgs(MouseButtons.Left, 1, x, 5, 0);
                Capture = true;
                OnMouseDown(e);
                OnMouseUp(e);
            }
        }

        [Fact]
        public void MenuButtonOpensMenuOnlyFromItsStrip()
        {
            using (var form = new Form())
            {
                int clicks = 0;
                var button = new PressableMenuButton { Width = 100, Menu = new ContextMenuStrip() };
                button.Menu.Items.Add("Item");
                button.Click += (s, e) => clicks++;
                form.Controls.Add(button);
                form.Show();

                button.Press(90);
                Assert.True(button.Menu.Visible);
                Assert.Equal(0, clicks);
                button.Menu.Close();

                button.Press(10);
                Assert.False(button.Menu.Visible);
                Assert.Equal(1, clicks);
            }
        }

        private static bool Schedule(bool accept)
        {
            var timer = new Timer { Interval = 200, Enabled = true };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.OfType<TaskEditDialog>().FirstOrDefault();
                if (dialog != null)
                {
                    timer.Stop();
                    ((Button)(accept ? dialog.AcceptButton : dialog.CancelButton)).PerformClick();
                }
            };
            return TaskScheduleHelper.ScheduleTask();
        }

        [Fact]
        public void ScheduleTaskRegistersOnlyWhenAccepted()
        {
            string task = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tasks", "dnaFusion V7 Index Upgrade");
            File.Delete(task);
            Assert.False(Schedule(false));
            Assert.False(File.Exists(task));

            Assert.True(Schedule(true));
            string[] lines = File.ReadAllLines(task);
            File.Delete(task);
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(2).ToString("s"), lines[0]);
            Assert.EndsWith("DNAIndexBuilder.exe", lines[3]);
            Assert.Equal("-a", lines[4]);
        }
    }
}
