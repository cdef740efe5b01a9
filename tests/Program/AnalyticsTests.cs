using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Quavilor.ValnoRia.Analytics;
using Quavilor.ValnoRia.Analytics.Events.NonUI;
using Xunit;

namespace Quavilor.Tests.Program
{
    public class AnalyticsTests
    {
        /// <summary>The analytics stand-in's record of what reached it (its Trace output).</summary>
        private sealed class AnalyticsRecord : TraceListener
        {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

            public override void Write(string message) { }

            public override void WriteLine(string message) { }

            public override void WriteLine(string message, string category)
            {
                if (category == "QuavilorAnalytics") Lines.Add(message);
            }

            public string WaitFor(string text)
            {
                string line;
                // Each TryTake waits up to 5 seconds. Lines that do not match are taken and
                // dropped, so the next WaitFor sees only lines after the match. Returns null if no
                // line arrives in time.
                while (Lines.TryTake(out line, 5000))
                {
                    if (line.Contains(text)) return line;
                }
                return null;
            }
        }

        /// <summary>
        /// As MainWindow initializes it, then a NonUI event as the notification code logs it (through the one queue).
        /// </summary>
        [Fact]
        public void Initialize_ThenNonUIEvent_ReachTheAnalyticsSdk()
        {
            var record = new AnalyticsRecord();
            // Trace.Listeners is shared by the whole process. The listener is removed in finally
            // so it does not collect other tests' output.
            Trace.Listeners.Add(record);
            try
            {
                ValnoRiaAnalytics.Initialize();
                Assert.NotNull(record.WaitFor("Initialize : TrackingId = YOUR_TRACKING_ID, ProductId = YOUR_PRODUCT_ID"));

                ValnoRiaAnalytics.Log(new HandshakeEventLog().AddConnectionType(NonUIEventLog.PhoneToPC));
                var line = record.WaitFor("Event : TrackingId = YOUR_TRACKING_ID, Screen = SF_PC_016, Event = 7100");
                Assert.NotNull(line);
                // PhoneToPC appears as the Connection Type dimension with value 1.
                Assert.Contains("CustomDimension = [Connection Type, 1]", line);
            }
            finally
            {
                Trace.Listeners.Remove(record);
            }
        }
    }
}
