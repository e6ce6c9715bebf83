// Replacement for the diagnostics part of the maker's library Agilent.SA.InstInterfaces:
// the runtime diagnostics log interface, its interval timers and trace switch.
using System.Diagnostics;

namespace Agilent.SA.InstInterfaces
{
    public enum DiagRuntimeCategory
    {
        Application,
        Framework,
        ApplicationComm,
    }

    public enum DiagRuntimeEntryType
    {
    }

    public enum DiagRuntimeSortBy
    {
    }

    public enum DiagRuntimeOutputFormat
    {
    }

    public interface IDiagRuntimeData
    {
        bool AddCodeMarker(DiagRuntimeCategory category, string desc, string paramInfo);
        bool AddElapsedMsIf(TraceLevel addLevel, DiagRuntimeCategory category, string desc, string paramInfo, double elapsedMs);
        bool LogToFile { get; set; }
        string LogFileName { get; set; }
    }

    /// <summary>
    /// Times a code segment from construction to the first Stop(), and reports the elapsed
    /// milliseconds to the IDiagRuntimeData registered in InstrumentServiceProvider.
    /// </summary>
    public class DiagRuntimeIntervalTimer
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly string _desc;
        private readonly DiagRuntimeCategory _category;
        private readonly TraceLevel _level;
        private readonly string _paramInfo;
        private bool _stopped;

        public DiagRuntimeIntervalTimer(string desc, DiagRuntimeCategory category, TraceLevel level, string paramInfo = null)
        {
            _desc = desc;
            _category = category;
            _level = level;
            _paramInfo = paramInfo;
        }

        public void Stop()
        {
            Stop(_paramInfo);
        }

        public void Stop(string paramInfo)
        {
            lock (_stopwatch)
            {
                if (_stopped)
                    return;
                _stopped = true;
                _stopwatch.Stop();
            }

            var diagData = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
            if (diagData != null)
                diagData.AddElapsedMsIf(_level, _category, _desc, paramInfo, _stopwatch.Elapsed.TotalMilliseconds);
        }
    }

    public class TrackedDiagRuntimeIntervalTimer : DiagRuntimeIntervalTimer
    {
        public TrackedDiagRuntimeIntervalTimer(string desc, DiagRuntimeCategory category, TraceLevel level, string paramInfo = null)
            : base(desc, category, level, paramInfo)
        {
        }
    }

    public class DiagTraceSwitch : TraceSwitch
    {
        public DiagTraceSwitch(string displayName, string description)
            : base(displayName, description)
        {
        }
    }
}
