// Stand-in for the Windows Runtime namespace Windows.ApplicationModel.Background (the registered background tasks: none).
using System;
using System.Collections.Generic;

namespace Windows.ApplicationModel.Background
{
    public interface IBackgroundTaskRegistration
    {
        string Name { get; }
    }

    /// <summary>The app's background tasks: none here.</summary>
    public sealed class BackgroundTaskRegistration
    {
        public static IReadOnlyDictionary<Guid, IBackgroundTaskRegistration> AllTasks => new Dictionary<Guid, IBackgroundTaskRegistration>();
    }
}
