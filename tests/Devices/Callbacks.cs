using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Quavilor.Tests.Support;
using Windows.Foundation.Collections;

namespace Quavilor.Tests.Devices
{
    /// <summary>
    /// Every callback the store app gets, kept in order whatever its name (StoreApp.WaitForCallback drops the
    /// callbacks of other names, and the program raises several of its callbacks from the thread pool, in no fixed
    /// order): it records them through the store app's CallbackAnswer, which sees each of them.
    /// </summary>
    internal sealed class Callbacks
    {
        private readonly List<ValueSet> _received = new List<ValueSet>();

        public Callbacks(StoreApp storeApp)
        {
            storeApp.CallbackAnswer = message =>
            {
                lock (_received)
                {
                    _received.Add(message);
                    Monitor.PulseAll(_received);
                }
                return null;
            };
        }

        /// <summary>The parameters of the callbacks of that name received so far, in order.</summary>
        public List<object[]> All(string methodName)
        {
            lock (_received)
            {
                return _received.Where(m => Equals(m["MethodName"], methodName))
                    .Select(m => Enumerable.Range(0, m.Count - 1).Select(i => StoreApp.Parameter(m, i)).ToArray())
                    .ToList();
            }
        }

        /// <summary>The first callback of that name whose parameters match (received before or within the time); null when none.</summary>
        public object[] WaitFor(string methodName, Func<object[], bool> match = null, int timeoutMilliseconds = 15000)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            lock (_received)
            {
                while (true)
                {
                    var found = All(methodName).FirstOrDefault(p => match == null || match(p));
                    if (found != null) return found;
                    var left = (int)(deadline - DateTime.Now).TotalMilliseconds;
                    if (left <= 0) return null;
                    Monitor.Wait(_received, left);
                }
            }
        }

        /// <summary>Forgets what was received so far.</summary>
        public void Clear()
        {
            lock (_received) _received.Clear();
        }
    }
}
