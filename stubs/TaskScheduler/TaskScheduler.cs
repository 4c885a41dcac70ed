// Stand-in for the Windows Task Scheduler service, which this machine lacks (the TaskScheduler
// package reaches it only through Windows COM). Registered tasks are kept in a file in the user's
// local application data, one line a task: name, enabled, description and the programs it runs,
// so they outlive the program. Nothing is ever run at logon.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskRunLevel
    {
        LUA,
        Highest
    }

    public class Trigger
    {
    }

    public class LogonTrigger : Trigger
    {
        public string UserId { get; set; }
        public TimeSpan Delay { get; set; }
    }

    public class Action
    {
    }

    public class ExecAction : Action
    {
        public ExecAction(string path)
        {
            Path = path;
        }

        public string Path { get; set; }
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public List<Trigger> Triggers { get; } = new List<Trigger>();
        public List<Action> Actions { get; } = new List<Action>();
    }

    public class Task
    {
        private readonly TaskService service;
        private bool enabled;

        internal Task(TaskService service, string name, bool enabled, string description, string command)
        {
            this.service = service;
            this.Name = name;
            this.enabled = enabled;
            this.Description = description;
            this.Command = command;
        }

        public string Name { get; }
        internal string Description { get; }
        internal string Command { get; }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                service.save();
            }
        }

        /// <summary>
        /// True whenever the task is enabled. The package's IsActive also looks at the task's
        /// triggers, which this stub does not store.
        /// </summary>
        public bool IsActive
        {
            get { return enabled; }
        }
    }

    public class TaskFolder
    {
        private readonly TaskService service;

        internal TaskFolder(TaskService service)
        {
            this.service = service;
        }

        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            // Only the ExecAction paths are kept, joined with " ; ". The package's task also keeps
            // triggers, run level, action arguments and other settings, and this stub drops all of
            // them on registration.
            string command = string.Join(" ; ", definition.Actions.OfType<ExecAction>().Select(a => a.Path));
            Task task = new Task(service, path, true, definition.RegistrationInfo.Description ?? "", command);
            service.tasks.RemoveAll(t => t.Name == path);
            service.tasks.Add(task);
            service.save();
            return task;
        }

        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            if (service.tasks.RemoveAll(t => t.Name == name) == 0 && exceptionOnNotExists)
            {
                throw new FileNotFoundException("No task " + name);
            }
            service.save();
        }
    }

    public class TaskService
    {
        private static readonly Lazy<TaskService> instance = new Lazy<TaskService>(() => new TaskService());
        private readonly string storePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler", "tasks.txt");
        internal readonly List<Task> tasks = new List<Task>();

        private TaskService()
        {
            RootFolder = new TaskFolder(this);
            if (File.Exists(storePath))
            {
                foreach (string line in File.ReadAllLines(storePath))
                {
                    string[] fields = line.Split('\t').Select(Uri.UnescapeDataString).ToArray();
                    tasks.Add(new Task(this, fields[0], bool.Parse(fields[1]), fields[2], fields[3]));
                }
            }
        }

        public static TaskService Instance
        {
            get { return instance.Value; }
        }

        public TaskFolder RootFolder { get; }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        public Task GetTask(string taskPath)
        {
            return tasks.FirstOrDefault(t => t.Name == taskPath);
        }

        /// <summary>
        /// searchAllFolders is ignored. This stub has one flat list of tasks, so the name is
        /// matched against that list as GetTask does.
        /// </summary>
        public Task FindTask(string name, bool searchAllFolders = true)
        {
            return GetTask(name);
        }

        internal void save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(storePath));
            File.WriteAllLines(storePath, tasks.Select(t => string.Join("\t",
                new[] { t.Name, t.Enabled.ToString(), t.Description, t.Command }.Select(Uri.EscapeDataString))));
        }
    }
}
