/*
 * Wraps one operating-system process, or a process known only from start and exit announcements,
 * as a bindable row of display strings. Each display property reads the Process on demand. A
 * missing process shows as N/A and a read that throws shows as No Access, with the exception
 * logged only when the access-exception switch traces info. Refresh re-reads the process and
 * raises a change notification for every display property. StartAnnounced and ExitAnnounced stamp
 * times that HasExited, IsExiting and IsXSA use when no Process is attached, and SilentlyCloseXSA
 * asks a matching process's main window to close.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using Agilent.SA.SystemInternal;

namespace Agilent.SA.InstCommonServices
{
    internal class ProcessDataLineItem : PropertyChangedBase
    {
        /// <summary>
        /// Shown when there is no process or no announcement time. It is also the default config
        /// name, which IsXSA and SilentlyCloseXSA treat the same as an empty one.
        /// </summary>
        public const string NA_Value = "N/A";
        /// <summary>
        /// Shown when reading a process value throws.
        /// </summary>
        public const string NoAccess_Value = "No Access";

        private System.Diagnostics.Process _process;
        private string _procConfigName;

        /// <summary>
        /// DateTime.MinValue means the event has not been announced. FormatTime renders it as N/A,
        /// and HasExited, IsExiting and IsXSA test against it.
        /// </summary>
        DateTime _startAnnounced = DateTime.MinValue;
        DateTime _exitAnnounced = DateTime.MinValue;

        MdnsRegistrationInformation _mdnsInfo = MdnsRegistrationInformation.DefaultValue;

        /// <summary>
        /// Rows are in ascending Threshold order, and FormattedBytes picks the last row whose
        /// Threshold is at or below the count. The first row keeps raw bytes with factor 1.0.
        /// Kilobytes start at 1000 bytes rather than 1024, so 1000 bytes shows as 0.977 KB, and
        /// 1,024,000 bytes (1000 KB) moves up to 0.977 MB.
        /// </summary>
        private readonly static ByteConversionEntry[] ByteConversionTable = new ByteConversionEntry[]
        {
            new ByteConversionEntry(0,                       1.0, " 0000", "  "),
            new ByteConversionEntry(1000,                    1.0 * KByte, "0.000", "KB"),
            new ByteConversionEntry(KByte * 10,              1.0 * KByte, "00.00", "KB"),
            new ByteConversionEntry(KByte * 100,             1.0 * KByte, "000.0", "KB"),
            new ByteConversionEntry(KByte * 1000,            1.0 * MByte, "0.000", "MB"),
            new ByteConversionEntry(MByte * 10,              1.0 * MByte, "00.00", "MB"),
            new ByteConversionEntry(MByte * 100,             1.0 * MByte, "000.0", "MB"),
            new ByteConversionEntry(MByte * 1000,            1.0 * GByte, "0.000", "GB"),
            new ByteConversionEntry(GByte * 10,              1.0 * GByte, "00.00", "GB"),
            new ByteConversionEntry(GByte * 100,             1.0 * GByte, "000.0", "GB"),
        };

        private struct ByteConversionEntry
        {
            public long Threshold;
            public double ConversionFactor;
            public string FormatString;
            public string UnitsString;
            public ByteConversionEntry(long threshold, double conversionFactor, string formatString, string units)
            {
                Threshold = threshold;
                ConversionFactor = conversionFactor;
                FormatString = formatString;
                UnitsString = units;
            }
        }

        /// <summary>
        /// Binary multiples used by the thresholds above; for example, MByte * 10 is 10,485,760
        /// bytes.
        /// </summary>
        private const Int64 KByte = 1024;
        private const Int64 MByte = 1024 * 1024;
        private const Int64 GByte = 1024 * 1024 * 1024;

        /// <summary>
        /// Win32 PostMessage, ANSI entry point: it queues a message to a window's thread and
        /// returns without waiting for the message to be handled. SetLastError lets a failure code
        /// be read through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PostMessageA", SetLastError = true)]
        public static extern bool PostMessage(IntPtr handleWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The process may be null for a row built only from announcements, and the default config
        /// name N/A counts as having no config name.
        /// </summary>
        public ProcessDataLineItem(Process proc, string procConfigName = NA_Value)
        {
            _process = proc;
            _procConfigName = procConfigName;
        }

        /// <summary>
        /// With a process attached, this reads HasExited after a Refresh, and it gives false if
        /// that throws. Without a process, the row counts as exited if no start was announced or an
        /// exit was announced. Otherwise it counts as exited once more than two minutes have passed
        /// since the start announcement, so a start at 10:00 reads false at 10:01:59 and true at
        /// 10:02:01.
        /// </summary>
        public bool HasExited
        {
            get
            {
                if (_process != null)
                {
                    bool result = false;

                    try
                    {
                        _process.Refresh(); // make sure status is up to date
                        result = _process.HasExited;
                    }
                    catch (Exception e)
                    {
                        DebugReportAccessException("HasExited", e);
                    }

                    return result;
                }

                if (_startAnnounced == DateTime.MinValue)
                {
                    return true;
                }

                if (!(_exitAnnounced == DateTime.MinValue))
                {
                    return true;
                }

                double timeSinceStartReport = (DateTime.Now - _startAnnounced).TotalMinutes;
                bool dropDeadExpired = timeSinceStartReport > 2.0;
                return dropDeadExpired;
            }
        }

        /// <summary>
        /// True as soon as an exit announcement arrives, even while the process may still be
        /// running.
        /// </summary>
        public bool IsExiting { get { return _exitAnnounced != DateTime.MinValue; } }

        /// <summary>
        /// Leans toward true. An announced start, a real config name, or an empty process name (no
        /// process, or a name that can't be read) all give true. Only names containing one of the
        /// two excluded substrings, and not the first checked one, give false; anything else falls
        /// through to true.
        /// </summary>
        public bool IsXSA
        {
            get
            {
                if (_startAnnounced != DateTime.MinValue)
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(_procConfigName) && _procConfigName != NA_Value)
                {
                    return true;
                }

                string procName = this.ProcessName;
                if (string.IsNullOrEmpty(procName))
                {
                    return true;
                }

                if (procName.Contains("Agilent.SA.xSA")) return true;
                if (procName.Contains("siclland")) return false;
                if (procName.Contains("LaunchXSA")) return false;
                return true;// by default -- too many ways to get an xSA process
            }
        }
        /// <summary>
        /// A plain substring test on ProcessName, so an empty name gives false here, unlike IsXSA
        /// where it gives true.
        /// </summary>
        public bool IsXsaVshost 
        {
            get
            {
                string procName = this.ProcessName;
                if (string.IsNullOrEmpty(procName))
                {
                    return false;
                }

                if (procName.Contains("Agilent.SA.xSA.vshost")) return true;
                return false;
            }
        }
        /// <summary>
        /// Same substring pattern as IsXsaVshost; an unreadable name yields false.
        /// </summary>
        public bool IsSiclLanD
        {
            get
            {
                string procName = this.ProcessName;
                if (string.IsNullOrEmpty(procName))
                {
                    return false;
                }

                if (procName.Contains("siclland")) return true;
                return false;
            }
        }

        public bool IsLaunchXSA
        {
            get
            {
                string procName = this.ProcessName;
                if (string.IsNullOrEmpty(procName))
                {
                    return false;
                }

                if (procName.Contains("LaunchXSA")) return true;
                return false;
            }
        }

        public Process Process
        {
            get
            {
                return _process;
            }
            set
            {
                _process = value;
                // Passing false skips Process.Refresh, so values already loaded into the new
                // Process object are shown as they are, while every display property is still
                // notified.
                this.Refresh(discardCachedInfo: false); // process data may be intitially cached already
            }
        }
        /// <summary>
        /// Returns an empty string when there is no process or the name cannot be read, which is
        /// the case the Is* checks test for.
        /// </summary>
        public string ProcessName 
        {
            get
            {
                if (_process == null)
                {
                    return string.Empty;
                }
                string name = string.Empty;

                try
                {
                    name = _process.ProcessName;
                }
                catch (Exception e)
                {
                    DebugReportAccessException("ProcessName", e);
                }

                return name;
            }
        }

        public string PID
        {
            get
            {
                if (_process != null)
                {
                    return _process.Id.ToString();
                }

                return NA_Value;
            }
        }

        /// <summary>
        /// Same value as ProcessName but for display: N/A without a process and No Access on
        /// failure, instead of an empty string.
        /// </summary>
        public string ExeName
        {
            get
            {
                try
                {
                    return _process == null ? NA_Value : _process.ProcessName;
                }
                catch (Exception e)
                {
                    DebugReportAccessException("IsAlive", e);
                }
                return NoAccess_Value;
            }
        }
        public string ProcConfigName
        {
            get
            {
                return _procConfigName;
            }
            set
            {
                _procConfigName = value;
                NotifyPropertyChanged<string>(() => ProcConfigName, ProcConfigName);
            }
        }

        /// <summary>
        /// Reads Process.HasExited without the Refresh that the HasExited property performs. A
        /// missing process reads No rather than N/A.
        /// </summary>
        public string IsAlive
        {
            get
            {
                if (_process == null)
                {
                    return "No";
                }

                try
                {
                    return _process.HasExited ? "No" : "Yes";
                }
                catch (Exception e)
                {
                    DebugReportAccessException("IsAlive", e);
                }
                return NoAccess_Value;
            }
        }
        public string StartTime
        {
            get
            {
                if (_process == null)
                {
                    return NA_Value;
                }

                // MaxValue is the failure sentinel that FormatTime turns into No Access.
                DateTime value = DateTime.MaxValue;

                try
                {
                    value = _process.StartTime;
                }
                catch (Exception e)
                {
                    DebugReportAccessException("StartTime", e);
                    value = DateTime.MaxValue;
                }

                return FormatTime(value);
            }
        }
        public string StartAnnouceTime
        {
            get
            {
                return FormatTime(_startAnnounced); 
            }
        }
        public string ExitAnnounceTime
        { 
            get
            {
                return FormatTime(_exitAnnounced);
            }
        }
        /// <summary>
        /// Peak and current virtual sizes go through FormattedBytes; for example, 5,000,000 bytes
        /// shows as 4.768 MB.
        /// </summary>
        public string VirtualBytesPeak 
        {
            get
            {
                if (_process == null)
                {
                    return NA_Value;
                }

                try
                {
                    return FormattedBytes(_process.PeakVirtualMemorySize64);
                }
                catch (Exception e)
                {
                    DebugReportAccessException("TotalProcessorTime", e);
                }
                return NoAccess_Value;
            }
        }
       
        public string VirtualBytesCurrent
        {
            get
            {
                if (_process == null)
                {
                    return NA_Value;
                }

                try
                {
                    return FormattedBytes(_process.VirtualMemorySize64);
                }
                catch (Exception e)
                {
                    DebugReportAccessException("TotalProcessorTime", e);
                }
                return NoAccess_Value;
            }
        }

        public string TotalProcessorTime
        {
            get
            {
                if (_process == null)
                {
                    return NA_Value;
                }

                try
                {
                    // Uses the default TimeSpan text, for example 00:01:23.4560000.
                    return _process.TotalProcessorTime.ToString();
                }
                catch (Exception e)
                {
                    DebugReportAccessException("TotalProcessorTime", e);
                }

                return NoAccess_Value;
            }
        }

        public MdnsRegistrationInformation MdnsInformation 
        { 
            get
            {
                return _mdnsInfo;
            }
            set
            {
                // An assignment equal by CompareTo is ignored, so bindings are not notified for a
                // repeated value.
                if (this._mdnsInfo.CompareTo(value)  == 0)
                {
                    return;
                }

                _mdnsInfo = value;
                this.NotifyPropertyChanged<MdnsRegistrationInformation>(() => MdnsInformation, MdnsInformation);
            }
        }

        /// <summary>
        /// Refresh all process-related information in this display quad
        /// </summary>
        /// <param name="discardCachedInfo">Discard and refresh Process cached information</param>
        /// <returns>Whether the process has exited</returns>
        public bool Refresh(bool discardCachedInfo = true)
        {
            // The Process is refreshed only when asked and when present. A failure is logged, and
            // the notifications still go out with whatever values can be read.
            if (discardCachedInfo && _process  != null)
            {
                try
                {
                    _process.Refresh();
                }
                catch (System.Exception refreshEx)
                {
                    DiagStatsUtils.DebugReportException(this, string.Format("Refreshing process data for PID {0}", PID), refreshEx);
                }
            }

            // Each notification carries the property's current value for the trace message.
            // Reading these getters re-reads the process, so each failing property may log its own
            // access exception.
            NotifyPropertyChanged<string>(() => PID, PID);
            NotifyPropertyChanged<string>(() => ExeName, ExeName);
            NotifyPropertyChanged<string>(() => IsAlive, IsAlive);
            NotifyPropertyChanged<string>(() => StartTime, StartTime);
            NotifyPropertyChanged<string>(() => VirtualBytesPeak, VirtualBytesPeak);
            NotifyPropertyChanged<string>(() => VirtualBytesCurrent, VirtualBytesCurrent);
            NotifyPropertyChanged<string>(() => TotalProcessorTime, TotalProcessorTime);

            // HasExited refreshes the process once more before answering.
            return this.HasExited;
        }

        /// <summary>
        /// Acts only on rows with no real config name whose process is still running and whose
        /// name, when readable, contains the checked substring. It first posts the custom close
        /// message to the main window, then calls CloseMainWindow. Success is recorded only if both
        /// calls return true.
        /// </summary>
        internal void SilentlyCloseXSA()
        {
            if (!string.IsNullOrEmpty(_procConfigName) && _procConfigName != NA_Value)
            {
                return;
            }

            if (this.HasExited)
            {
                return;
            }

            string procName = this.ProcessName;
            // An unreadable name does not stop the close; only a readable name without the
            // substring does.
            if (!string.IsNullOrEmpty(procName))
            {
                if (!procName.Contains("Agilent.SA.xSA"))
                {
                    return;
                }
            }

            IntPtr mainWinHandle = IntPtr.Zero;
            bool result = true;
            try
            {
                mainWinHandle = _process.MainWindowHandle;
                const int WM_INSTC_CLOSE = 0x8010;

                bool res;
                res = PostMessage(mainWinHandle, WM_INSTC_CLOSE, IntPtr.Zero, IntPtr.Zero);
                result &= res;
                // A brief yield between the two close requests gives the target a chance to pick
                // up the posted message.
                Thread.Sleep(1);

                res = _process.CloseMainWindow();
                result &= res;
                Thread.Sleep(0); // force a thread switch so thay xSA does not hang up the code in InstC_2.2 behind a modal xSA message
            }
            catch (System.Exception exc)
            {
                result = false;
                DiagStatsUtils.DebugReportException(this, "SilentlyCloseXSA()", exc);
            }
            finally
            {
                mainWinHandle = IntPtr.Zero;
                string debugMessage = string.Format("close xSA process #{0} - '{1}' {2}", PID, _procConfigName, result ? "succeeded" : "failed");
                // Reported from finally, so both the success path and the exception path leave a
                // status line.
                DiagStatsUtils.DebugReportStatus(TraceLevel.Off, this, "SilentlyCloseXSA()", debugMessage);
            }

        }

        /// <summary>
        /// Zero is special-cased to a bare 0. For scaled rows the quotient is formatted and the
        /// unit appended. For the raw-byte row the unit is folded into the custom format string, so
        /// 500 bytes becomes " 0500" followed by blank unit padding. Negative counts never pass the
        /// first threshold and fall back to the raw row.
        /// </summary>
        private string FormattedBytes(Int64 byteCount)
        {
            if (byteCount == 0)
            {
                return "0"; // don't show units
            }

            string scaledStr;

            ByteConversionEntry formatEntry = ByteConversionTable[0];
            foreach (var entry in ByteConversionTable)
            {
                if (entry.Threshold > byteCount)
                {
                    break;
                }
                formatEntry = entry;
            }

            if (formatEntry.ConversionFactor > 1.0)
            {
                scaledStr = (byteCount / formatEntry.ConversionFactor).ToString(formatEntry.FormatString)+ " " + formatEntry.UnitsString;
            }
            else
            {
                scaledStr = byteCount.ToString(formatEntry.FormatString + " " + formatEntry.UnitsString);
            }
            return scaledStr;
        }

        private string FormatTime(DateTime dateTime)
        {
            if (dateTime == DateTime.MinValue)
            {
                return ProcessDataLineItem.NA_Value;
            }

            if (dateTime == DateTime.MaxValue)
            {
                return ProcessDataLineItem.NoAccess_Value;
            }

            // Uses the culture's short date and time, so seconds are dropped and two announcements
            // within the same minute look identical.
            return dateTime.ToShortDateString() + " " + dateTime.ToShortTimeString();
        }

        private void DebugReportAccessException(string propertyName, Exception ex)
        {
            // Access failures are logged only when the access-exception switch traces info.
            if (!InstCommonMainWindow.AccessExceptionSwitch.TraceInfo)
            {
                return;
            }
            string msg = string.Format("accessing {0} for PID {1}", propertyName, _process.Id);
            DiagStatsUtils.DebugReportException(this, msg, ex);
        }

        /// <summary>
        /// Stamps the announcement with the local clock and adopts the announced config name. The
        /// ProcConfigName setter raises its own notification, so it is assigned only when the name
        /// differs.
        /// </summary>
        public void StartAnnounced(string procConfigName)
        {
            _startAnnounced = DateTime.Now;
            NotifyPropertyChanged<string>(() => StartAnnouceTime, StartAnnouceTime);
            if (_procConfigName != procConfigName)
            {
                ProcConfigName = procConfigName;
            }
        }
        public void ExitAnnounced(string procConfigName)
        {
            // Once set, IsExiting is true, and HasExited is true when no Process is attached.
            _exitAnnounced = DateTime.Now;
            NotifyPropertyChanged<string>(() => ExitAnnounceTime, ExitAnnounceTime);
            if (_procConfigName != procConfigName)
            {
                ProcConfigName = procConfigName;
            }
        }
        public override string ToString()
        {
            // Uses the formatted announcement times, so events never announced show as N/A.
            return string.Format("#{0} - {1}: start = {2}, exit = {3}", PID, _procConfigName, this.StartAnnouceTime, this.ExitAnnounceTime);
        }
    }
}
