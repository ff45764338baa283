// Stand-in for the Windows Task Scheduler, which this machine lacks: only the members of
// namespace Microsoft.Win32.TaskScheduler that TaskScheduleHelper calls. Registering a task
// writes one file named after it into a Tasks folder under the user's local application data.
using System;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskLogonType
    {
        InteractiveToken = 3
    }

    public class TimeTrigger
    {
        public DateTime StartBoundary;
        public bool Enabled;
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path, Arguments, WorkingDirectory;
    }

    public class Task
    {
        public string Name;
        public TimeTrigger Trigger;
        public ExecAction Action;
        public TaskLogonType LogonType;

        internal void Register()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tasks");
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, Name), new[] {
                Trigger.StartBoundary.ToString("s"), Trigger.Enabled.ToString(), LogonType.ToString(),
                Action.Path, Action.Arguments, Action.WorkingDirectory });
        }
    }

    public class TaskService : IDisposable
    {
        /// <summary>
        /// Only builds the task; TaskEditDialog registers it when the user accepts.
        /// </summary>
        public Task AddTask(string path, TimeTrigger trigger, ExecAction action, string userId, string password, TaskLogonType logonType)
        {
            return new Task { Name = path, Trigger = trigger, Action = action, LogonType = logonType };
        }

        public void Dispose()
        {
        }
    }

    public class TaskEditDialog : Form
    {
        public bool Editable { get; set; }
        public bool RegisterTaskOnAccept { get; set; }

        public void Initialize(Task task)
        {
            Text = task.Name;
            var start = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Value = task.Trigger.StartBoundary, Enabled = Editable };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) =>
            {
                if (RegisterTaskOnAccept)
                {
                    task.Trigger.StartBoundary = start.Value;
                    task.Register();
                }
            };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            panel.Controls.AddRange(new Control[] { new Label { Text = task.Name, AutoSize = true }, start,
                new Label { Text = String.Format("{0} {1}", task.Action.Path, task.Action.Arguments), AutoSize = true }, ok, cancel });
            Controls.Add(panel);
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
