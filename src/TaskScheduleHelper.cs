using Microsoft.Win32.TaskScheduler;
using System;
using System.IO;
using System.Windows.Forms;

namespace DNAIndexBuilder
{
    public static class TaskScheduleHelper
    {
        public static bool ScheduleTask()
        {
            // The task runs this same executable with "-a", starting in its own folder.
            string curPath  = typeof(TaskScheduleHelper).Assembly.Location;

            using (var ts = new TaskService())
            {
                // Create a new task definition and assign properties
                DateTime dtStart = DateTime.Now.AddDays(1);
                // Starts at 2:00 tomorrow local time; the trigger only sets a single start time,
                // with no repetition.
                dtStart = new DateTime(dtStart.Year, dtStart.Month, dtStart.Day, 2, 0, 0);

                var t = ts.AddTask("dnaFusion V7 Index Upgrade", new TimeTrigger
                {
                    StartBoundary = dtStart,
                    Enabled = true
                }
                , new ExecAction(curPath, "-a", Path.GetDirectoryName(curPath))
                , null
                , null
                , TaskLogonType.InteractiveToken);


                // The task is saved only when the user accepts the dialog; cancelling leaves
                // nothing registered and the method returns false.
                TaskEditDialog tedit = new TaskEditDialog
                {
                    Editable = true,
                    RegisterTaskOnAccept = true
                };
                tedit.Initialize(t);
                return (tedit.ShowDialog() == DialogResult.OK);
            }
        }
    }
}
