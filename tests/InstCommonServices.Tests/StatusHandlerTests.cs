/*
 * Posts an empty status, waits past the reset delay, then samples process CPU time to show the
 * reset thread is waiting rather than spinning.
 */
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Agilent.SA.InstCommonServices.Tests
{
    public class StatusHandlerTests
    {
        [Fact]
        public void ResetThreadWaitsAgainAfterAnEmptyStatus()
        {
            new StatusHandler();
            StatusHandler.PostStatusMessage(string.Empty);
            Thread.Sleep(32000); // past the 30 second reset delay

            Process process = Process.GetCurrentProcess();
            double cpuSeconds = process.TotalProcessorTime.TotalSeconds;
            Thread.Sleep(2000);
            // Process caches its counters, so without Refresh the second reading would equal the
            // first.
            process.Refresh();
            // A thread spinning in a loop would use close to the full 2 seconds.
            Assert.True(process.TotalProcessorTime.TotalSeconds - cpuSeconds < 1.0);
        }
    }
}
