/*
 * Gates diagnostic reporting on the level of the shared main-window trace switch and sends
 * whatever passes to the diagnostics service from the instrument service provider. The reporting
 * methods build a marker description from the caller's debug name plus a state or segment name.
 * They pass it to AddCodeMarker under the ApplicationComm category, and return silently when the
 * level is too low or no service is available. The timer factories return null unless the switch
 * allows tracing, so callers must handle a null timer. DebugReportAndLogStatus also publishes its
 * message to the message logger.
 */
using System;
using System.Diagnostics;
using System.Windows;

using Agilent.SA.InstInterfaces;
using Agilent.SA.SystemInternal;

namespace Agilent.SA.InstCommonServices
{
    internal static class DiagStatsUtils
    {
        /// <summary>
        /// Cached service reference; it stays null, and the provider is asked again on each call,
        /// for as long as the provider has none to give.
        /// </summary>
        private static IDiagRuntimeData m_diagStats = null;

        public static IDiagRuntimeData GetDiagStats()
        {
            if (m_diagStats == null) {
                m_diagStats = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
            }
            return m_diagStats;
        }


        /// <summary>
        /// Returns null unless the switch traces Info; the timer's name is the caller's debug name,
        /// a space, then the segment name, e.g. "Parser Load".
        /// </summary>
        public static DiagRuntimeIntervalTimer ConditionallyCreateDiagTimer(IDebugNamed fromClass, string codeSegmentName)
        {
            TrackedDiagRuntimeIntervalTimer itemTimer = null;
            if (InstCommonMainWindow.DebugSwitch.TraceInfo) {
                itemTimer = new TrackedDiagRuntimeIntervalTimer(fromClass.DebugName + " " + codeSegmentName, DiagRuntimeCategory.ApplicationComm, TraceLevel.Verbose);
            }

            return itemTimer;
        }

        /// <summary>
        /// The gate uses a level the caller chooses, but the timer itself is still created at
        /// Verbose, as in the other overloads.
        /// </summary>
        public static DiagRuntimeIntervalTimer ConditionallyCreateDiagTimer(TraceLevel requiredLevel, IDebugNamed fromClass, string codeSegmentName)
        {
            TrackedDiagRuntimeIntervalTimer itemTimer = null;
            if (InstCommonMainWindow.DebugSwitch.Level >= requiredLevel) {
                itemTimer = new TrackedDiagRuntimeIntervalTimer(fromClass.DebugName + " " + codeSegmentName, DiagRuntimeCategory.ApplicationComm, TraceLevel.Verbose);
            }

            return itemTimer;
        }

        /// <summary>
        /// Appends " name=" and the entry name to the timer's name, e.g. "Parser Load name=Span".
        /// </summary>
        public static DiagRuntimeIntervalTimer ConditionallyCreateDiagTimer(IDebugNamed fromClass, string codeSegmentName, string entryName)
        {
            TrackedDiagRuntimeIntervalTimer itemTimer = null;
            if (InstCommonMainWindow.DebugSwitch.TraceInfo) {
                itemTimer = new TrackedDiagRuntimeIntervalTimer(fromClass.DebugName + " " + codeSegmentName + " name=" + entryName, DiagRuntimeCategory.ApplicationComm, TraceLevel.Verbose);
            }

            return itemTimer;
        }

        public static DiagRuntimeIntervalTimer ConditionallyCreateDiagTimer(IDebugNamed fromClass, string codeSegmentName, string entryName, Type entryType)
        {
            TrackedDiagRuntimeIntervalTimer itemTimer = null;
            if (InstCommonMainWindow.DebugSwitch.TraceInfo) {
                // The entry type's short name goes in a separate argument as "type=..." rather
                // than into the timer's name.
                itemTimer = new TrackedDiagRuntimeIntervalTimer(fromClass.DebugName + " " + codeSegmentName + " name=" + entryName, DiagRuntimeCategory.ApplicationComm, TraceLevel.Verbose, "type=" + entryType.Name);
            }

            return itemTimer;
        }

        
        /// <summary>
        /// The entry is rendered through its ToString() as the marker's parameter text.
        /// </summary>
        public static void DebugReportStatus(TraceLevel requiredLevel, IDebugNamed fromClass, string stateName, SSFormattedEntry entry)
        {
            if (InstCommonMainWindow.DebugSwitch.Level < requiredLevel) {
                return;
            }

            var diagStats = GetDiagStats();
            if (diagStats == null) {
                return;
            }

            diagStats.AddCodeMarker(DiagRuntimeCategory.ApplicationComm, fromClass.DebugName + " " + stateName, entry.ToString());
        }


        public static void DebugReportStatus(TraceLevel requiredLevel, IDebugNamed fromClass, string stateName, string msg)
        {
            if (InstCommonMainWindow.DebugSwitch.Level < requiredLevel) {
                return;
            }

            var diagStats = GetDiagStats();
            if (diagStats == null) {
                return;
            }

            diagStats.AddCodeMarker(DiagRuntimeCategory.ApplicationComm, fromClass.DebugName + " " + stateName, msg);
        }

        public static void DebugReportException(IDebugNamed fromClass, string stateName, Exception ex)
        {
            // Checked here so the message string is not built when errors are not traced;
            // DebugReportStatus then tests the Error level again. The message reads like
            // "TimeoutException: " followed by ex.Message.
            if (!InstCommonMainWindow.DebugSwitch.TraceError) {
                return;
            }

            DebugReportStatus(TraceLevel.Error, fromClass, stateName, string.Format("{0}: {1}", ex.GetType().Name, ex.Message));
        }

        /// <summary>
        /// Unlike the other overloads, the marker description is the debug name alone, with no
        /// state name.
        /// </summary>
        internal static void DebugReportStatus(TraceLevel requiredLevel, IDebugNamed fromClass, string msg)
        {
            if( InstCommonMainWindow.DebugSwitch.Level < requiredLevel ) {
                return;
            }

            IDiagRuntimeData diagStats = GetDiagStats();
            if (diagStats == null) {
                return;
            }

            diagStats.AddCodeMarker(DiagRuntimeCategory.ApplicationComm, fromClass.DebugName, msg);
        }

        internal static void DebugReportTimedStatus(TraceLevel requiredLevel, IDebugNamed fromClass, string msg, TimeSpan elapsedSinceLast)
        {
            if(InstCommonMainWindow.DebugSwitch.Level < requiredLevel) {
                return;
            }

            IDiagRuntimeData diagStats = GetDiagStats();
            if (diagStats == null) {
                return;
            }

            // With 3.456 s elapsed, the parameter text becomes "[+3.46s] " followed by the
            // message.
            diagStats.AddCodeMarker(DiagRuntimeCategory.ApplicationComm, fromClass.DebugName, FormatTimestamp(elapsedSinceLast) + " " + msg);
        }

        /// <summary>
        /// Picks the format by size. Over one hour uses the general TimeSpan form, e.g. 1 h 30 min
        /// gives "[+1:30:00]". Over two minutes uses minutes, seconds and hundredths, e.g. 3 min
        /// 5.25 s gives "[+03:05.25]". Anything shorter gives seconds with thousands separators and
        /// two decimals, e.g. 45.678 s gives "[+45.68s]".
        /// </summary>
        internal static string FormatTimestamp(TimeSpan elapsedSinceLast)
        {
            string prefix = string.Empty;
            if (elapsedSinceLast.TotalHours > 1) {
                prefix = string.Format("[+{0}]", elapsedSinceLast.ToString("g"));
            }
            else if (elapsedSinceLast.TotalMinutes > 2) {
                prefix = string.Format("[+{0}]", elapsedSinceLast.ToString(@"mm\:ss\.ff"));
            }
            else {
                prefix = string.Format("[+{0}s]", elapsedSinceLast.TotalSeconds.ToString("#,##0.00"));
            }
            return prefix;
        }

        internal static void DebugReportAndLogStatus(TraceLevel requiredLevel, IDebugNamed fromClass, string msg, System.Diagnostics.EventLogEntryType logEntryType = System.Diagnostics.EventLogEntryType.Information)
        {
            if (InstCommonMainWindow.DebugSwitch.Level < requiredLevel) {
                return;
            }

            // Unlike the other reporters, a missing diagnostics service does not stop the message
            // logger publish below.
            IDiagRuntimeData diagStats = GetDiagStats();
            if (diagStats != null) {
                diagStats.AddCodeMarker(DiagRuntimeCategory.ApplicationComm, fromClass.DebugName, msg);
            }

            string sourceName = fromClass.DebugName;
            // Objects deriving from PropertyChangedBase supply their own source name through
            // GetDebugCategory, seeded with the debug name.
            if (fromClass is PropertyChangedBase) {
                var namedThing = fromClass as PropertyChangedBase;
                sourceName = namedThing.GetDebugCategory(sourceName);
            }
            // The published text is "source: msg" at the given entry type, which defaults to
            // Information.
            MessageLogger.Instance.PublishData(sourceName + ": " + msg, logEntryType);
        }
    }
}
