// Stand-in for the Windows Runtime namespace Windows.System (the launcher: records what it is asked to launch).
using System;
using System.Collections.Generic;
using Windows.Foundation;

namespace Windows.System
{
    /// <summary>Records each URI it is asked to launch (in <see cref="LaunchedUris"/>); nothing is started.</summary>
    public static class Launcher
    {
        private static readonly List<Uri> Launched = new List<Uri>();

        /// <summary>The URIs launched so far, oldest first.</summary>
        public static IReadOnlyList<Uri> LaunchedUris
        {
            get { lock (Launched) return Launched.ToArray(); }
        }

        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            lock (Launched) Launched.Add(uri);
            return AsyncInfo.FromResult(true);
        }
    }
}
