/*
 * Implements the diagnostics-data interface without any in-memory store: counts, entry lists and
 * capacity settings return fixed values, and their setters are ignored. Each marker or
 * elapsed-time call is formatted by FireLogEvent into one timestamped line and queued, whatever
 * its category. A dedicated foreground thread drains the queue to trace output, to a text log file
 * and to the event log via the message logger, depending on three output flags. Changing any flag
 * calls EvaluateDebugWriteLoopState, which starts the thread when some output is on and stops it,
 * after letting it drain, when none is. m_logStateLock guards the queue, the file writer and the
 * thread-control flags, and after Dispose entries skip the queue entirely.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Agilent.SA.InstInterfaces;
using Agilent.SA.SystemInternal;

namespace Agilent.SA.InstCommonServices
{
    internal class ICSDiagRuntimeData : DebugOutputCapable, IDiagRuntimeData, IDisposable
    {
        /// <summary>
        /// Because the static debug-output flag starts true, construction normally starts the write
        /// thread at once.
        /// </summary>
        public ICSDiagRuntimeData()
        {
            EvaluateDebugWriteLoopState();
        }

        #region IDiagRuntimeData Interface -- Some Operations

        public bool AddCodeMarker(DiagRuntimeCategory category, string desc, string paramInfo)
        {
            FireLogEvent(desc, paramInfo, double.NaN);
            return true;
        }

        public bool AddCodeMarker(DiagRuntimeCategory category, string desc)
        {
            FireLogEvent(desc, null, double.NaN);
            return true;
        }

        /// <summary>
        /// The TraceLevel overloads compare against the shared main-window switch and return false
        /// when the entry is skipped; the bool overloads skip when given false.
        /// </summary>
        public bool AddCodeMarkerIf(TraceLevel addLevel, DiagRuntimeCategory category, string desc, string paramInfo)
        {
            if( DebugSwitch.Level < addLevel ) {
                return false;
            }

            FireLogEvent(desc, paramInfo, double.NaN);
            return true;
        }

        public bool AddCodeMarkerIf(TraceLevel addLevel, DiagRuntimeCategory category, string desc)
        {
            if (DebugSwitch.Level < addLevel) {
                return false;
            }

            FireLogEvent(desc, null, double.NaN);
            return true;
        }

        public bool AddCodeMarkerIf(bool doAdd, DiagRuntimeCategory category, string desc, string paramInfo)
        {
            if (!doAdd) {
                return false;
            }

            FireLogEvent(desc, paramInfo, double.NaN);
            return true;
        }

        public bool AddCodeMarkerIf(bool doAdd, DiagRuntimeCategory category, string desc)
        {
            if (!doAdd) {
                return false;
            }

            FireLogEvent(desc, null, double.NaN);
            return true;
        }

        public bool AddElapsedMs(DiagRuntimeCategory category, string desc, string paramInfo, double elapsedMs)
        {
            FireLogEvent(desc, paramInfo, elapsedMs);
            return true;
        }

        public bool AddElapsedMs(DiagRuntimeCategory category, string desc, double elapsedMs)
        {
            FireLogEvent(desc, null, elapsedMs);
            return true;
        }

        public bool AddElapsedMsIf(TraceLevel addLevel, DiagRuntimeCategory category, string desc, string paramInfo, double elapsedMs)
        {
            if (DebugSwitch.Level < addLevel) {
                return false;
            }

            FireLogEvent(desc, paramInfo, elapsedMs);
            return true;
        }

        public bool AddElapsedMsIf(TraceLevel addLevel, DiagRuntimeCategory category, string desc, double elapsedMs)
        {
            if (DebugSwitch.Level < addLevel) {
                return false;
            }

            FireLogEvent(desc, null, elapsedMs);
            return true;
        }

        public bool AddElapsedMsIf(bool doAdd, DiagRuntimeCategory category, string desc, string paramInfo, double elapsedMs)
        {
            if (!doAdd) {
                return false;
            }

            FireLogEvent(desc, paramInfo, elapsedMs);
            return true;
        }

        public bool AddElapsedMsIf(bool doAdd, DiagRuntimeCategory category, string desc, double elapsedMs)
        {
            if (!doAdd) {
                return false;
            }

            FireLogEvent(desc, null, elapsedMs);
            return true;
        }

        /// <summary>
        /// No entries are kept, so the count is always zero.
        /// </summary>
        public int Count {
            get {
                return 0;
            }
        }

        public bool DebugOutputEnabled {
            get {
                return m_doDebugOutput;
            }
            set {
                // Once disposed, any request is treated as false, so output can only be turned
                // off.
                if (m_disposed) {
                    value = false;
                }

                if (m_doDebugOutput == value) {
                    return;
                }

                m_doDebugOutput = value;
                // Starts or stops the write thread to match the new set of enabled outputs.
                EvaluateDebugWriteLoopState();
            }
        }

        public TraceSwitch DebugSwitch {
            get {
                return InstCommonMainWindow.DebugSwitch;
            }
        }


        public bool EventLogIncludeRecentEntries {
            get {
                return false;
            }
            set {
                // ignore
            }
        }

        public int EventLogMaxEntryCount {
            get {
                return 0;
            }
            set {
                // ignore
            }
        }

        public int EventLogMaxSeconds {
            get {
                return 0;
            }
            set {
                // ignore
            }
        }

        public string[] GetEntries(DiagRuntimeCategory catFilter, DiagRuntimeEntryType typeFilter, DiagRuntimeSortBy sortBy)
        {
            return new string[0];
        }

        public string GetRecentEntriesForEventLog()
        {
            return string.Empty;
        }

        public bool IsCompoundCategory(DiagRuntimeCategory cat)
        {
            return false;
        }

        public int MaximumCapacity {
            get {
                return 0;
            }
            set {
            }
        }

        public DiagRuntimeOutputFormat OutputFormat {
            get {
                return (DiagRuntimeOutputFormat)0xffff; // just an out-of-range value that no one is likely to use
            }
            set {
                // ignored
            }
        }
        #endregion IDiagRuntimeData Interface -- Some Operations

        #region IDiagRuntimeDataSuffix Implementation

        public const string DefaultLogFileName = @"C:\Temp\xSACommonServicesLog.txt";
        private const int GiveUpOnLogFileErrorCount = 5; // Give up after this many errors opening the log file.

        public string LogFileName {
            get {
                return m_logFileName;
            }
            set {
                if( string.IsNullOrEmpty(value) ) {
                    // Null or empty string -- reset to the default.
                    value = DefaultLogFileName;
                }

                // Validation may rewrite the name, e.g. by appending ".txt"; if it fails, the
                // current name is kept and the setter returns.
                string validatedValue = m_logFileName;
                if( !ValidateFileName(value, out validatedValue) ) {
                    return;
                }

                // Names that differ only in case count as the same file, so the writer is not
                // reopened.
                if (m_logFileName.Equals(validatedValue, StringComparison.CurrentCultureIgnoreCase)) {
                    return;
                }

                m_logFileName = validatedValue;
                // Closing makes the next written entry open, and recreate, the file under the new
                // name.
                CloseLogFile();
                m_consecutiveLogFileErrors = 0; // setting the file name resets this count
            }
        }

        public bool LogToFile {
            get {
                return m_logToFile;
            }
            set {
                if (m_logToFile == value) {
                    return;
                }

                // Turning file logging off closes the open writer; turning it on opens nothing
                // until the first entry is written.
                if (m_logToFile) {
                    CloseLogFile();
                }

                m_logToFile = value;
                m_consecutiveLogFileErrors = 0; // changing log to file resets this count
                EvaluateDebugWriteLoopState();
            }
        }

        public bool LogToWindowEventLog {
            get {
                return m_logToEventLog;
            }
            set {
                if (value == m_logToEventLog) {
                    return;
                }

                m_logToEventLog = value;
                EvaluateDebugWriteLoopState();
            }
        }
        #endregion IDiagRuntimeDataSuffix Implementation

        #region Debug Write Thread
        public const string DateTimeFormat = "HH:mm:ss.fff";
        private const string ElapsedMsFormat = "#,##0.0";
        private object m_logStateLock = new object();   // Refresh with m_logFile, m_logFileName, m_debugWriteQueue, m_entryReadyForDebugWrite, m_debugWriteThread, m_stopDebugWriteThread, m_joiningDebugWriteThread
        private AutoResetEvent m_entryReadyForDebugWrite = new AutoResetEvent(false); // set when items added to m_debugWriteQueue for Write
        private Queue<string> m_debugWriteQueue = new Queue<string>();

        /// <summary>
        /// Builds lines like "14:03:07.125: #12 - Thread Pool: Load, file=a; 1,234.6". The parts
        /// are the time, the managed thread id and name, the description, the parameter text after
        /// ", " and the elapsed milliseconds after "; ". Each part is left out when it is blank or
        /// NaN. Returns early when no output is enabled, so disabled logging costs no formatting.
        /// </summary>
        private void FireLogEvent(string desc, string paramInfo, double elapsedMs)
        {
            if( !AnyOutputEnabled ) {
                return;
            }

            var entryToReport = new System.Text.StringBuilder();
            entryToReport.Append(DateTime.Now.ToString(DateTimeFormat));
            entryToReport.Append(": ");
            Thread currentThread = Thread.CurrentThread;
            string threadName = currentThread.Name;
            if( string.IsNullOrEmpty(threadName) ) {
                // Unnamed threads are labelled by whether they come from the thread pool.
                threadName = currentThread.IsThreadPoolThread ? "Thread Pool" : "Unknown";
            }
            entryToReport.AppendFormat("#{0} - {1}: ", currentThread.ManagedThreadId, threadName);
            bool needComma = false;
            if( !string.IsNullOrWhiteSpace(desc) ) {
                entryToReport.Append(desc);
                needComma = true;
            }

            if( !string.IsNullOrWhiteSpace(paramInfo) ) {
                if( needComma ) {
                    entryToReport.Append(", ");
                }

                entryToReport.Append(paramInfo);
                needComma = true;
            }

            if( !double.IsNaN(elapsedMs) ) {
                if (needComma) {
                    entryToReport.Append("; ");
                }

                // One decimal with thousands separators, e.g. 1234.56 becomes "1,234.6".
                entryToReport.Append(elapsedMs.ToString(ElapsedMsFormat));
            }

            // Pend the output so we don't slow timing code
            if (m_disposed) {
                // After disposal the write thread is gone, so the line is written synchronously
                // here; file output is not attempted on this path.
                if (m_doDebugOutput) {
                    Trace.WriteLine(entryToReport.ToString(), DebugName);
                }
                if (m_logToEventLog) {
                    MessageLogger.Instance.PublishData(entryToReport.ToString(), EventLogEntryType.Information);
                }
            }
            else {
                // Enqueueing, high-water tracking and the signal all happen under the lock shared
                // with the write thread and StopDebugWriteLoop.
                int count = 0;
                lock (m_logStateLock) {
                    m_debugWriteQueue.Enqueue(entryToReport.ToString());
                    count = m_debugWriteQueue.Count;
                    // A new maximum is traced only at Verbose level; Dispose reports the final
                    // maximum.
                    if (count > m_maxDebugWriteQueueCount) {
                        m_maxDebugWriteQueueCount = count;
                        if (InstCommonMainWindow.DebugSwitch.TraceVerbose) {
                            Trace.WriteLine("new maximum DebugWriteQueue count = " + count, GetDebugCategory(null));
                        }
                    }
                    // Wakes the write thread if it is waiting on an empty queue.
                    m_entryReadyForDebugWrite.Set();
                }
            }
        }

        /// <summary>
        /// Largest queue length seen since construction.
        /// </summary>
        private int m_maxDebugWriteQueueCount = 0;

        #endregion Debug Write Thread

        #region Log to File Thread

        /// <summary>
        /// validatedValue keeps the current name unless validation succeeds. A name not ending in
        /// .txt, .csv or .log gets ".txt" added: "C:\Logs\run" becomes "C:\Logs\run.txt", and
        /// "a.dat" becomes "a.dat.txt". Directory and volume separators are exempt from the
        /// invalid-character check, so full paths pass. The folder is created here, so a path that
        /// cannot be created is rejected at once.
        /// </summary>
        private bool ValidateFileName(string value, out string validatedValue)
        {
            validatedValue = m_logFileName;
            if( !value.EndsWith(".txt", StringComparison.CurrentCultureIgnoreCase)
             && !value.EndsWith(".csv", StringComparison.CurrentCultureIgnoreCase)
             && !value.EndsWith(".log", StringComparison.CurrentCultureIgnoreCase) ) {
                value += ".txt";
             }
            
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            foreach( char aChar in invalidFileNameChars ) {
                if( aChar != Path.DirectorySeparatorChar && aChar != Path.VolumeSeparatorChar && value.Contains(aChar.ToString()) ) {
                    Trace.WriteLine(string.Format("DiagStats log file name '{0}' contains invalid character '{1}'.", value, aChar) + Environment.NewLine + "Reverting to prior log file: " + m_logFileName, GetDebugCategory(null));
                    return false;
                }
            }

            try {
                string logFolder = Path.GetDirectoryName(value);
                if (!Directory.Exists(logFolder)) {
                    Directory.CreateDirectory(logFolder);
                }
            }
            catch( Exception ex ) {
                Trace.WriteLine(string.Format("Could not validate DiagStats log file folder for '{0}'.", value) + Environment.NewLine + "Reverting to prior log file: " + m_logFileName + Environment.NewLine + Environment.NewLine + MessageLogger.ExceptionToFormattedString(ex) + Environment.NewLine + Environment.NewLine + "--------", GetDebugCategory(null));
                return false;
            }

            validatedValue = value;
            return true;
        }

        private void LogEntryToFile(string entry)
        {
            // After more than GiveUpOnLogFileErrorCount failures in a row, i.e. six, entries are
            // dropped until the LogFileName or LogToFile setter resets the count.
            if( m_consecutiveLogFileErrors > GiveUpOnLogFileErrorCount ) {
                return;
            }

            lock (m_logStateLock) {
                try {
                    // The writer is opened lazily on the first entry after a close, and is not
                    // reopened once disposed.
                    if (m_logFile == null
                     && !m_disposed ) {
                        string logFolder = Path.GetDirectoryName(m_logFileName);
                        if (!Directory.Exists(logFolder)) {
                            Directory.CreateDirectory(logFolder);
                        }
                        // Any existing file is deleted, so each open starts an empty log rather
                        // than appending.
                        if (File.Exists(m_logFileName)) {
                            File.Delete(m_logFileName);
                        }

                        m_logFile = File.CreateText(m_logFileName);
                    }

                    if (m_logFile != null) {
                        m_logFile.WriteLine(entry.ToString());
                        // A successful write resets the count, so only consecutive failures lead
                        // to giving up.
                        m_consecutiveLogFileErrors = 0;
                    }
                }
                catch( Exception ex ) {
                    // Exceptions are traced and counted rather than rethrown, so the write thread
                    // keeps running.
                    ++m_consecutiveLogFileErrors;
                    Trace.WriteLine(Environment.NewLine + string.Format("{0} consecutive error(s) accessing DiagStats log file: {1}", m_consecutiveLogFileErrors, m_logFileName) + Environment.NewLine + MessageLogger.ExceptionToFormattedString(ex) + Environment.NewLine + @"-------", GetDebugCategory(null));
                }
            }
        }

        /// <summary>
        /// Runs under the lock so the write thread cannot write to or flush a writer while it is
        /// being closed; it leaves m_logFile null so LogEntryToFile reopens the file.
        /// </summary>
        private void CloseLogFile()
        {
            lock (m_logStateLock) {
                if (m_logFile != null) {
                    m_logFile.Flush();
                    Thread.Sleep(0);
                    m_logFile.Flush();
                    Thread.Sleep(10);
                    m_logFile.Close();
                    m_logFile.Dispose();
                    m_logFile = null;
                }
            }
        }

        /// <summary>
        /// Starts at the default path and changes only through the LogFileName setter after
        /// validation.
        /// </summary>
        private string m_logFileName = DefaultLogFileName;
        private int m_consecutiveLogFileErrors = 0;
        private bool m_logToFile = false;
        private bool m_logToEventLog = false;
        private StreamWriter m_logFile = null;

        #endregion Log to File Thread

        #region Windows Event Log

        #endregion Windows Event Log


        #region Entry Queue Write Thread

        /// <summary>
        /// Once true, the thread is not restarted and FireLogEvent writes synchronously.
        /// </summary>
        private bool m_disposed = false;
        private Thread m_debugWriteThread = null;
        /// <summary>
        /// Asks the write thread to exit; ContinueDebugWriteLoop reads it before each pass.
        /// </summary>
        private bool m_stopDebugWriteThread = false;
        /// <summary>
        /// Set while StopDebugWriteLoop joins, so the write thread returns without draining
        /// further.
        /// </summary>
        private bool m_joiningDebugWriteThread = false;
        /// <summary>
        /// DefaultTraceListener remembered from Debug.Listeners, so the write loop can add it back
        /// if it was removed.
        /// </summary>
        private DefaultTraceListener m_defaultTraceListener = null;




        /// <summary>
        ///  Called only when settings change - turn the write thread on or off as needed.
        /// </summary>
        private void EvaluateDebugWriteLoopState()
        {
            // The decision is made under the lock, but the stop runs after the lock is released,
            // because StopDebugWriteLoop waits for the thread, which needs the lock to dequeue and
            // flush.
            bool stopThread = false;
            lock (m_logStateLock) {
                if (ContinueDebugWriteLoop) {
                    // needs thread
                    if (m_debugWriteThread == null) {
                        // start it
                        StartDebugWriteLoop();
                    }
                }
                else {
                    // does not need thread
                    if (m_debugWriteThread != null) {
                        stopThread = true;
                    }
                }
            }
            if (stopThread) {
                // stop it
                StopDebugWriteLoop();
            }
        }


        /// <summary>
        /// Loop condition of the write thread: false once a stop or join is requested, or when no
        /// output is enabled.
        /// </summary>
        private bool ContinueDebugWriteLoop {
            get {
                if (m_stopDebugWriteThread) {// flag indicating the thread is supposed to stop
                    return false;
                }

                if (m_joiningDebugWriteThread) {
                    return false;
                }

                if (AnyOutputEnabled) {
                    // any of the flags (log to file, debug window, windows event log) is true. Keep logging.
                    return true;
                }

                // Nothing is keeping us logging
                return false;
            }
        }


        /// <summary>
        /// True when any of trace output, file logging or event-log publishing is on.
        /// </summary>
        private bool AnyOutputEnabled {
            get {
                if (m_doDebugOutput) {
                    return true;
                }
                if (m_logToFile) {
                    return true;
                }
                if (m_logToEventLog) {
                    return true;
                }
                return false;
            }
        }


        private void StartDebugWriteLoop()
        {
            // No thread is started after disposal.
            if (m_disposed) {
                return;
            }

            lock (m_logStateLock) {
                // Cleared so ContinueDebugWriteLoop lets the new thread run.
                m_stopDebugWriteThread = false; // reset for the next round of threading
                m_debugWriteThread = new Thread(DebugWriteThreadLoop);
                m_debugWriteThread.IsBackground = false; // go ahead and finish with pending work
                m_debugWriteThread.Name = "ICSDiagRuntimeData-Logging";
                m_debugWriteThread.Priority = ThreadPriority.Normal; // don't use higher priorities

                // Discards any signal left from an earlier thread before the new one starts
                // waiting.
                m_entryReadyForDebugWrite.Reset();
                m_debugWriteThread.Start();
            }
        }


        private void StopDebugWriteLoop()
        {
            // Nothing to stop when no thread exists.
            if (m_debugWriteThread == null) {
                return;
            }

            lock (m_logStateLock) {
                // lets the debug write loop continue to work through the entire queue, then finish.
                m_stopDebugWriteThread = true;
            }

            // Let the write thread drain the queue while it runs; an entry queued after it has ended is cleared below.
            // The user may return to this and turn on logging again.
            while (m_debugWriteQueue.Count > 0 && m_debugWriteThread.IsAlive) {
                m_entryReadyForDebugWrite.Set(); // awake the write thread
                Thread.Sleep(10); // tough guy - give it a chance to work until empty
                if( !m_stopDebugWriteThread ) {
                    // This is probably because we are disposing and nothing was waiting for logging by the time m_entryReadyForDebugWrite.Set() was called
                    // but the Log Thead code is still waiting for the entire queue to empty before terminating.
                    // The re-entry of a zero length queue will cause the loop to stop when Dispose() is called by a user of this class.
                    // Set the loop to terminate if called as a result of a call to Dispose - yes, this violates
                    // the stated "stop when the queue is empty" contract.
                    if( !m_disposed ) {
                        // Not disposing, and the stop flag was cleared by a restart, so the
                        // running thread is left in place.
                        return;
                    }

                    // Disposing, so the stop is forced again and the wait for an empty queue
                    // continues.
                    m_stopDebugWriteThread = true;
                }
            }

            Thread writeThread;
            lock (m_logStateLock) {
                // With this flag set, ContinueDebugWriteLoop is false and the loop's quick-exit
                // check returns, so the join does not wait for more draining.
                m_joiningDebugWriteThread = true;
                Thread.Sleep(10); // give it a chance to realize it should now exit before we join
                m_entryReadyForDebugWrite.Set(); // wake the write thread so it sees the join flag
                writeThread = m_debugWriteThread;
            }
            if (writeThread == null) {
                return;
            }

            // block until the thread stops; outside the lock, which the write thread takes to finish its entry
            try {
                // Join waits without a timeout.
                writeThread.Join();
            }
            catch( Exception ex ) {
                Trace.WriteLine(string.Format("{0} caught trying to join DebugWriteThread: {1}", ex.GetType().Name, ex.Message), DebugName);
                // deemed not critical
            }

            lock (m_logStateLock) {
                m_debugWriteThread = null;
                // Entries queued after the thread ended are discarded here.
                m_debugWriteQueue.Clear();
                m_stopDebugWriteThread = m_disposed; // for real if disposing
                m_joiningDebugWriteThread = false; // We have joined
            }
        }


        /// <summary>
        /// Each pass waits for the signal only when the queue is empty. It then drains all queued
        /// entries one at a time, sends each to the enabled outputs, publishes the event-log text
        /// once per pass and flushes the file.
        /// </summary>
        private void DebugWriteThreadLoop()
        {
            while (ContinueDebugWriteLoop) { // m_stopDebugWriteThread is the condition to drive this loop, and should go false by the time the queue becomes empty.
                if (m_debugWriteQueue.Count == 0) {
                    m_entryReadyForDebugWrite.WaitOne();
                }

                if (m_joiningDebugWriteThread) { // This is a quick exit to speed thread join. We will (nearly) always call join eventually.
                    return;
                }

                bool foundDefault = false;
                // The first DefaultTraceListener found is remembered; on later passes, if it is no
                // longer in Debug.Listeners, it is added back before writing.
                foreach (TraceListener listener in Debug.Listeners) {
                    if (listener is DefaultTraceListener) {
                        foundDefault = true;
                        if (m_defaultTraceListener != null) {
                            break;
                        }
                        m_defaultTraceListener = listener as DefaultTraceListener;
                        break;
                    }
                }
                if (!foundDefault && m_defaultTraceListener != null) {
                    Debug.Listeners.Add(m_defaultTraceListener); // restore output to live mode, just in case
                }

                // Dequeue as many entries as are present
                var eventLogEntries = new System.Text.StringBuilder();
                while (m_debugWriteQueue.Count > 0) {
                    string entry = null;
                    lock (m_logStateLock) {
                        if (m_debugWriteQueue.Count > 0) {
                            // The count is checked again under the lock; the entry is written
                            // outside the lock, so slow output does not hold up FireLogEvent
                            // callers.
                            entry = m_debugWriteQueue.Dequeue();
                        }
                    }

                    if (entry != null) {
                        // debug window out
                        if (m_doDebugOutput) {
                            Trace.WriteLine(entry, DebugName);
                        }

                        // log file out
                        if (m_logToFile) {
                            // File lines carry the debug name as a prefix, e.g. "ICSDiag:
                            // 14:03:07.125: ...".
                            LogEntryToFile(string.Format("{0}: {1}", DebugName, entry));
                        }

                        // Windows Event Log out
                        if (m_logToEventLog) {
                            // Append the entry, and write as a block later. This makes multiple individual entries in the log file easier to locate.
                            eventLogEntries.AppendLine(entry);
                        }
                    }
                }

                // All entries drained in this pass go into one event log message.
                if (m_logToEventLog && eventLogEntries.Length > 0) {
                    MessageLogger.Instance.PublishData(eventLogEntries.ToString(), EventLogEntryType.Information);
                }

                // Tell the file that we are done with this round of output (under the lock: CloseLogFile() may close it meanwhile)
                lock (m_logStateLock) {
                    if (m_logToFile && m_logFile != null) {
                        m_logFile.Flush();
                    }
                }
            }
        }
        #endregion Entry Queue Write Thread


        #region Gunk needed for Compile Only

        /// <summary>
        /// Static and starting true, so trace output is on by default and shared by every instance.
        /// </summary>
        private static bool m_doDebugOutput = true;
        public override string DebugName {
            get {
                return "ICSDiag";
            }
        }

        #endregion Gunk needed for compile only


        #region IDisposable Implementation

        /// <summary>
        /// The starting marker is queued before m_disposed is set, so it still reaches the write
        /// thread, and the short sleep gives that thread time to take it. StopDebugWriteLoop then
        /// drains and joins the thread, and CloseLogFile releases the file.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed) {
                return;
            }

            string statusStr = string.Format("Maximum queue length was {0}{1}", m_maxDebugWriteQueueCount, m_logToFile ? ", log file " + m_logFileName : "");
            FireLogEvent(GetType().Name + ".Dispose() starting; ", statusStr, double.NaN);
            Thread.Sleep(5);
            m_disposed = true;

            StopDebugWriteLoop();
            CloseLogFile();
            // The completion message is written directly, because the write thread has ended by
            // now.
            if (InstCommonMainWindow.DebugSwitch.TraceInfo) {
                string msg = "Dispose() complete: " + statusStr;
                Trace.WriteLine(msg, GetDebugCategory(null));
                MessageLogger.Instance.PublishData(GetDebugCategory(null) + "." + msg, EventLogEntryType.Information);
            }
        }
        #endregion IDisposable Implementation
    }
}
