// Stand-in for the Windows Runtime namespace Windows.ApplicationModel.Background (the registered background tasks; none unless added).
using System;
using System.Collections.Generic;

namespace Windows.ApplicationModel.Background
{
    public interface IBackgroundTaskRegistration
    {
        string Name { get; }
    }

    /// <summary>The app's background tasks: empty unless a test registers one with <see cref="Register"/>.</summary>
    public sealed class BackgroundTaskRegistration : IBackgroundTaskRegistration
    {
        private static readonly Dictionary<Guid, IBackgroundTaskRegistration> Tasks = new Dictionary<Guid, IBackgroundTaskRegistration>();

        private BackgroundTaskRegistration(string name)
        {
            Name = name;
            TaskId = Guid.NewGuid();
        }

        internal Guid TaskId { get; }

        public string Name { get; }

        public static IReadOnlyDictionary<Guid, IBackgroundTaskRegistration> AllTasks
        {
            get { lock (Tasks) return new Dictionary<Guid, IBackgroundTaskRegistration>(Tasks); }
        }

        /// <summary>Registers a background task of the given name (as the store app would).</summary>
        public static BackgroundTaskRegistration Register(string name)
        {
            var task = new BackgroundTaskRegistration(name);
            lock (Tasks) Tasks[task.TaskId] = task;
            return task;
        }
    }
}
