using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.ValnoRia.Analytics;
using Quavilor.ValnoRia.Analytics.Events.NonUI;
using Xunit;

namespace Quavilor.Tests.Connection
{
    public class AnalyticsTests
    {
        /// <summary>What the analytics SDK stand-in records (it traces each event under its category).</summary>
        private sealed class Recorder : TraceListener
        {
            public readonly List<string> Lines = new List<string>();

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
            }

            public override void WriteLine(string message, string category)
            {
                if (category == "QuavilorAnalytics")
                {
                    lock (Lines) Lines.Add(message);
                }
            }
        }

        [Fact]
        public async Task Log_HandsTheSdkANonUIEvent_WithTheDimensionsItsClassBuilds()
        {
            var recorder = new Recorder();
            Trace.Listeners.Add(recorder);
            try
            {
                ValnoRiaAnalytics.Log(new FlowHistoryFileSentEventLog(FlowHistoryFileEventLog.Fail, 3).AddConnectionType(NonUIEventLog.PhoneToPC));

                string line = null;
                for (int i = 0; i < 250 && line == null; i++)
                {
                    await Task.Delay(20);
                    lock (recorder.Lines) line = recorder.Lines.FirstOrDefault(x => x.Contains("Event = 7080"));
                }
                Assert.NotNull(line);
                Assert.Contains("Screen = SF_PC_016", line);
                Assert.Contains("Value = 3", line);
                Assert.Contains("CustomDimension = [File Transfer Result, 1][Connection Type, 1]", line);
            }
            finally
            {
                Trace.Listeners.Remove(recorder);
            }
        }
    }
}
