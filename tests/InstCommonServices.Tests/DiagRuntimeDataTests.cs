/*
 * Checks that turning on Windows event log output, which starts the write thread, does not also
 * switch debug output on.
 */
using Xunit;

namespace Agilent.SA.InstCommonServices.Tests
{
    public class DiagRuntimeDataTests
    {
        [Fact]
        public void StartingTheWriteThreadKeepsDebugOutputOff()
        {
            var diagStats = new ICSDiagRuntimeData();
            try
            {
                // Debug output is set off before the event log is enabled, so the assert sees only
                // the effect of starting the write thread.
                diagStats.DebugOutputEnabled = false;
                diagStats.LogToWindowEventLog = true;
                Assert.False(diagStats.DebugOutputEnabled);
            }
            finally
            {
                // all outputs off stops the write thread, which is not a background thread
                diagStats.LogToWindowEventLog = false;
                diagStats.DebugOutputEnabled = false;
            }
        }
    }
}
