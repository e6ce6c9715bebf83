using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Remoting;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Instrument.Shared;
using Agilent.SA.SystemInternal;
using Keysight.Ccl.Api.Lxi;
using Keysight.Ccl.Api.UI.Scpi.IO;
using Agilent.SA.Vision;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using Agilent.SA.SystemRuntime;

namespace Agilent.SA.InstCommonServices
{
	/// <summary>
	/// This class provides the process monitoring function and IPC details of <see cref="InstCommonServices"/>
	/// </summary>
	internal class XsaProcessMonitor : PropertyChangedBase, IDisposable, IInstCommonServices, ICommonServiceStartupComplete
	{
		#region public values

		/// <summary>
		/// the name of the XSA PC process
		/// </summary>
		public const String XSA_Process_Name = "Agilent.SA.xSA";

		/// <summary>
		/// the name of the XSA debug process
		/// </summary>
		public const String XSA_Vshost_Name = "Agilent.SA.xSA.vshost";

		/// <summary>
		/// the name of the SICL LAN DServices process
		/// </summary>
		public const String SICLLAND_Process_Name = "siclland";

		/// <summary>
		/// the name of the LaunchXSA process
		/// </summary>
		public const String LaunchXSA_Process_Name = "LaunchXSA";

		#endregion

		#region ***** Private Contributors *****

		/// <summary>default process list refresh rate</summary>
		const int DefaultRefreshRate = 20000;

		private Object _stateLock = new object();
		/// <summary>
		/// Created signaled so the refresh thread runs its first pass immediately.
		/// </summary>
		private ManualResetEvent _refreshEvent = new ManualResetEvent(true);
		private int _refreshRate = DefaultRefreshRate;
		private InstCommonServicesShim _commonServicesShim;
		private Thread _refreshThread;
		/// <summary>
		/// Created signaled so the action thread checks the queue immediately.
		/// </summary>
		private ManualResetEvent _siclActionEvent = new ManualResetEvent(true);
		private Thread _siclActionThread;
		private Queue<SiclLanDStatusEnum> _siclActionQueue = new Queue<SiclLanDStatusEnum>();
		private bool _monitoring = true;
		private bool _statusVisible = true;
		[DllImport("sicl32.dll", 	// SICL library DLL
				  CharSet = CharSet.Ansi,
				  CallingConvention = CallingConvention.Cdecl,
				  ExactSpelling = true,
				  EntryPoint = "iversion",		// name of function to call
                  SetLastError = false,	        // set Win32 error code
                  PreserveSig = true)]	        // preserve the original function signee
		public static extern int iversion(ref int siclversion, ref int implversion);
		private bool _forceSicllandKill = true;
		private SiclLanDStatusEnum _sicllandStatus;
		private IHostIdInfo _ssHostIdInfo;
		private ProcessDataCollection _xsaProcessData;
		private int _forceExitInProcessCount;

		#region mDNS information

		private MdnsRegistrationInformation _initialMdnsInfo = MdnsRegistrationInformation.DefaultValue;
		private MdnsRegistrationInformation _currentRegistrationInfo = MdnsRegistrationInformation.DefaultValue;

		#endregion

		#endregion

		#region ***** Constructor and Parameters *****

		public XsaProcessMonitor(bool statusVisible, IHostIdInfo ssHostInfo)
		{
			_statusVisible = statusVisible;
			_ssHostIdInfo = ssHostInfo;

			_xsaProcessData = new ProcessDataCollection();
			_xsaProcessData.CountChanged += OnXsaProcessCountChanged;

			_xsaProcessData.MdnsRegistrationChanged += OnMdnsRegistrationChanged;

			// start the monitor thread
			_refreshThread = new Thread(RefreshProcessDataThread);
			_refreshThread.Name = "XsaProcessMonitor.Refresh";
			_refreshThread.Start();

			_siclActionThread = new Thread(SiclLanActionThread);
			_siclActionThread.Name = "XsaProcessMonitor.SiclActions";
			_siclActionThread.Start();

			// create the remoting shim for the common services client
			_commonServicesShim = new InstCommonServicesShim(this);
			// The shim is published only after both threads are running, so remote calls can
			// enqueue work at once.
			CreateRemotingServices();

			// relies on remoting going, since the mDNS singleton is created in the same app..
			// usually an instance of mDNS is created for each client-app
			InitializeMdnsInfo();
		}

		private void InitializeMdnsInfo()
		{
            // do not initialize until host id file exists, signifying that it is safe to use mDNS functions..
            if (!_ssHostIdInfo.IsSecureStorageInitialized)
				return;

			lock (_stateLock)
			{
				// Guards against initializing twice when the constructor and a registration change
				// race.
				if (_mdnsInfoInitialized)
					return;
				try
				{
					var mdns = MdnsMediatorShim.Instance; 
					if (mdns != null)
					{
						// mDNS is switched on here only when HostIdModel differs from "PCSERNO".
						// An already enabled mediator is left as it is.
						if (!mdns.MdnsEnabled && "PCSERNO" != _ssHostIdInfo.HostIdModel)
						{
							mdns.MdnsEnabled = true;
						}

						_initialMdnsInfo.ServicesSupported = mdns.ServiceTypes;
						_initialMdnsInfo.ScpiTelnetPort = mdns.ScpiTelnetPortNumber;
						_mdnsInfoInitialized = true;
					}
				}
				catch (Exception exc)
				{
					MessageLogger.Instance.PublishException("Failed to get initial mDNS services", exc);
				}
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// Indicates the state of the SICL LAN D server.
		/// </summary>
		public SiclLanDStatusEnum SiclLanDStatus
		{
			get
			{
				return _sicllandStatus;
			}
			private set
			{
                // Listeners are notified only on an actual change.
                if (value != _sicllandStatus)
                {
					_sicllandStatus = value;
                   NotifyPropertyChanged(() => SiclLanDStatus, _sicllandStatus, TraceLevel.Info);
                }
			}
		}

		/// <summary>
		/// If true, siclland.exe may be forcibly stopped by killing the process.  The default is true.
		/// </summary>
		public bool ForceSiclLanDKill
		{
			get
			{
				return _forceSicllandKill;
			}
			set
			{
				if (_forceSicllandKill == value)
					return;

				_forceSicllandKill = value;
				NotifyPropertyChanged (() => ForceSiclLanDKill, _forceSicllandKill, TraceLevel.Verbose);
			}
		}

		/// <summary>
		/// Write access to the Rate at which the process data is updated
		/// </summary>
		internal int ProcessStatusRefreshRate
		{
			get
			{
				return _refreshRate;
			}
			set
			{
				// The value is in milliseconds and takes effect at the refresh thread's next wait.
				// -1 makes the wait infinite, so only Refresh() wakes the thread.
				_refreshRate = value;
			}

		}

		/// <summary>
		/// show status or not
		/// </summary>
		public bool ShowStatus
		{
            get
            {
                return _statusVisible;
            }
            set
            {
                if (_statusVisible != value)
                {
                    _statusVisible = value;
                    FireVisibleChanged();
                }
            }
        }

		/// <summary>Provides read-only access to xSA process data for presentation by the client</summary>
		public ReadOnlyObservableCollection<ProcessDataLineItem> ProcessEntries
		{
			get
			{
				return _xsaProcessData.Entries;
			}
		}

		/// <summary>
		/// Indicates whether all instances of the xSA process and siclland are exited on the system.
		/// The process data is refreshed automatically.
		/// </summary>
		public bool ReadyToAutoExit { get { if (_forceExitInProcessCount > 0) return false; return ActiveProcessCount == 0; } }
		/// <summary>
		/// Number of active processes, xSA processes + siclland service (if alive)
		/// </summary>
		public int ActiveProcessCount
		{
			get
			{
				// For example, two xSAs plus a live siclland and no LaunchXSA give 3.
				int activeCount = _xsaProcessData.XsaProcessCount;
                if (_xsaProcessData.IsSiclLanDAlive)
					++activeCount;
                if (_xsaProcessData.IsLaunchXsaAlive)
					++activeCount;
				return activeCount;
			}
		}

		/// <summary>
		/// Number of  xSA processes
		/// </summary>
        public int XsaProcessCount
		{
			get
			{
				return _xsaProcessData.XsaProcessCount;
			}
		}

		#region mDNS info

		private bool _mdnsInfoInitialized;

        /// <summary>
        /// Comma separated list of enabled services
        /// </summary>
        public string RegisteredMdnsServices
		{
			get
			{
				return _currentRegistrationInfo.ServicesSupported.ToString();
			}
		}

		/// <summary>
		/// Port number of the the SCPI/Telnet server
		/// </summary>
		public int RegisteredMdnsTelnetPort
		{
			get
			{
				return _currentRegistrationInfo.ScpiTelnetPort;
			}
		}

		#endregion

		#endregion

		#region public methods

		/// <summary>
		/// Forces an update of the process list
		/// </summary>
		internal void Refresh()
		{
			DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, "Refresh() invoked ...");
			_refreshEvent.Set();
		}

		#endregion

		#region ***** process list update thread *****

		// returns process list or loops until there is a list to return ...
		private void RefreshProcessDataThread(object obj)
		{
			var lastUpdateTime = DateTime.MinValue;
			var monitorsiclinitializedtime = DateTime.MinValue;
            var cleanupStuckProcessesNow = false;
            var cleanupWaitStartedAt = DateTime.MinValue;
			while (_monitoring)
			{

				try
				{
                    // While any xSA is announced as exiting, the loop polls every 1000 ms instead
                    // of _refreshRate. Once no exits are pending, fast polling continues until two
                    // minutes after it began.
                    if ( _xsaProcessData.XsaExitingCount > 0)
                    {
                        if (!cleanupStuckProcessesNow)
                        {
                            cleanupStuckProcessesNow = true;
                            cleanupWaitStartedAt = DateTime.Now;
                        }

                    }
                    else
                    {
                        if (cleanupStuckProcessesNow)
                        {
                            if ((DateTime.Now - cleanupWaitStartedAt).TotalMinutes > 2)
                            {
                                cleanupStuckProcessesNow = false;
                                cleanupWaitStartedAt = DateTime.MinValue;
                            }
                        }
                    }

                    var waitMsec = cleanupStuckProcessesNow ? 1000 : _refreshRate;

					_refreshEvent.WaitOne(waitMsec);

					lock (_stateLock)
					{
						var startingActiveCount = ActiveProcessCount;

						var updateInterval = lastUpdateTime == DateTime.MinValue ?
								TimeSpan.Zero :
							DateTime.Now - lastUpdateTime;

						lastUpdateTime = DateTime.Now;

						var processes = Process.GetProcesses();
						var trackedProcesses = new SortedList<int, Process>();
						// The event is reset after the process snapshot, so a Refresh() that
						// arrived during the wait is consumed by this pass instead of forcing
						// another one.
						_refreshEvent.Reset();
						foreach (var process in  processes)
						{
							int pid = -1;
							string procName = null;
							DateTime procStart = DateTime.MinValue;
							try
							{
								pid = process.Id;
								procName = process.ProcessName;
								// The name is filtered before StartTime is read, so untracked
								// system processes are never queried for it.
								if (!TrackedProcess(pid, procName))
									continue;

								procStart = process.StartTime;
							}
							catch   // assume these are because siclland restarts
							{
								continue;
							}

							trackedProcesses.Add(pid, process);
						}


						if (InstCommonMainWindow.DebugSwitch.TraceInfo)
						{
							var procListStatus = String.Format("Updating {0} process list, found {1} instances", XSA_Process_Name, trackedProcesses == null ? 0 : trackedProcesses.Count);
							DiagStatsUtils.DebugReportTimedStatus(TraceLevel.Info, this, procListStatus, updateInterval);
						}

						_xsaProcessData.Update(trackedProcesses.Values.ToArray());

						// Status checks are skipped while a start or stop is queued or the session
						// is ending, so a pending action is not second-guessed.
						if (_siclActionQueue.Count == 0 && !_sessionEnding)
						{
							if (_sicllandStatus == SiclLanDStatusEnum.Started && !_xsaProcessData.IsSiclLanDAlive)
							{
								// The first mismatch only starts a timer. The reset to Unknown
								// happens on the first pass more than 10 s later, which is about
								// 20 s at the default rate when nothing calls Refresh().
								if (monitorsiclinitializedtime == DateTime.MinValue)
								{
									monitorsiclinitializedtime = DateTime.Now;
									DiagStatsUtils.DebugReportAndLogStatus(TraceLevel.Info, this, "SICL LAN status warning: siclland.exe not present, but status indicates Started. Will monitor and reset status if not changed in a few seconds.", EventLogEntryType.Information);
								}
								else if ((DateTime.Now - monitorsiclinitializedtime).TotalSeconds > 10)
								{
									DiagStatsUtils.DebugReportAndLogStatus(TraceLevel.Off, this, String.Format("SICL LAN status error: siclland.exe not present for {0} seconds, but status indicates Started. Resetting status", (DateTime.Now-monitorsiclinitializedtime).TotalSeconds.ToString("#,##0.0")), EventLogEntryType.Information);
									SiclLanDStatus = SiclLanDStatusEnum.Unknown;
									monitorsiclinitializedtime = DateTime.MinValue;
								}
							}
							else if (_sicllandStatus == SiclLanDStatusEnum.Stopped && _xsaProcessData.IsSiclLanDAlive)
							{
								DiagStatsUtils.DebugReportStatus(TraceLevel.Off, this, "SICL LAN status error: siclland.exe is present but status indicates Stopped. Resetting status");
								SiclLanDStatus = SiclLanDStatusEnum.Unknown;
								monitorsiclinitializedtime = DateTime.MinValue;
							}
							else if (_sicllandStatus != SiclLanDStatusEnum.Unknown && monitorsiclinitializedtime != DateTime.MinValue)
							{
								monitorsiclinitializedtime = DateTime.MinValue;
								DiagStatsUtils.DebugReportAndLogStatus(TraceLevel.Info, this, "SICL LAN status warning cleared: siclland.exe status updated, clearing need to monitor for reset", EventLogEntryType.Information);
							}
						}

						// Unknown makes OnXsaProcessCountChanged enqueue a start or stop that
						// matches the xSA count. That call is on this thread, so it does not
						// trigger another Refresh().
						if (_sicllandStatus == SiclLanDStatusEnum.Unknown)
							OnXsaProcessCountChanged(_xsaProcessData.XsaProcessCount);

						// report for detecting lost events
						var updatedActiveCount = ActiveProcessCount;
						// Comparing against the count at the start of the pass fires the event
						// even when a CountChanged notification was missed.
						if (ActiveProcessCount != startingActiveCount)
							FireActiveCountChanged(updatedActiveCount);
					}
				}
				catch (Exception exc)	// try to never leave this thread
				{
					DiagStatsUtils.DebugReportException(this, "RefreshProcessDataThread()", exc);
                    cleanupStuckProcessesNow = true;
				}
			}
		}

		/// <summary>All processes relevant - not just PC, as set by ISA Runtime</summary>
		private bool TrackedProcess(int pid, string procName)
		{
			if (procName.Contains(XSA_Process_Name))		// Contains() is NSCC, includes _vshost
				return true;
			if (procName.Contains(SICLLAND_Process_Name))
				return true;
			if (procName.Contains(LaunchXSA_Process_Name))
				return true;
			// Processes announced through AnnounceXsaStart are also tracked by PID, whatever their
			// name.
			if (_xsaProcessData.Tracking(pid))
				return true;
			return false;
		}
		#endregion

		#region ***** Private methods *****
		internal void SilentlyCloseAllxSAs()
		{
			_xsaProcessData.SilentlyCloseAllXSAs();
		}

		bool _sessionEnding;
		internal void SetSessionEnding()
		{
			_sessionEnding = true;
		}

		/// <summary>
		/// handle the process monitor shutdown. If there are still xSA processes present waits for them to exit 
		/// (cannot track exit events since their parent process exits on start-up)
		/// </summary>
		public void Dispose()
		{
			// Waits up to 30 s for xSAs to exit, polling every 500 ms while the refresh thread
			// keeps the count current. It then stops both threads and removes the remoting object.
			var diagTimer = DiagStatsUtils.ConditionallyCreateDiagTimer(this, "Dispose()");

			if (_xsaProcessData.XsaProcessCount > 0)
			{
				StatusHandler.PostStatusMessage(
					string.Format("Waiting for {0} xSA process{1} to exit", _xsaProcessData.XsaProcessCount, _xsaProcessData.XsaProcessCount > 1 ? "es" : ""));

				var startTime = DateTime.Now;
				while (_xsaProcessData.XsaProcessCount > 0 && (DateTime.Now - startTime).TotalSeconds < 30)
				{
					Thread.Sleep(500);
				}

				if (_xsaProcessData.XsaProcessCount > 0)
				{
					StatusHandler.PostStatusMessage(string.Format("{0} xSA process{1} still alive, exiting anyway", _xsaProcessData.XsaProcessCount, _xsaProcessData.XsaProcessCount > 1 ? "es" : ""));
				}
			}

			// Must be cleared before the events are set, so the woken threads see it and leave
			// their loops.
			_monitoring = false;

			// Unsubscribing keeps count changes reported by the collection from enqueuing SICL
			// actions during shutdown.
			_xsaProcessData.CountChanged -= OnXsaProcessCountChanged;
			lock (_stateLock)
			{
				// link all events, set all and join

				_refreshEvent.Set();
				_siclActionEvent.Set();
			}
			_refreshThread.Join();
			_refreshThread = null;

			// Blocks until any running start or stop finishes. A stop can take up to 40 s because
			// its wait loop does not check _monitoring.
			_siclActionThread.Join();
			_siclActionThread = null;

			// Remoting is removed only after both threads have ended.
			Disconnect();
			MdnsMediatorShim.Dispose();
			if (diagTimer != null)
				diagTimer.Stop();
		}

		/// <summary>
		/// if we are exiting, wait until all xSA process are gone to achieve graceful cleanup and shutdown for this service
		/// </summary>
		/// <param name="timeoutMS">Max number of milliseconds to wait</param>
		internal void WaitForXsaProcessesGone(int timeoutMS)
		{
            StatusHandler.PostStatusMessage("Waiting for xSA processes to exit ...");
			var startExitWaitTime = DateTime.Now;
			var exitWaitUntil = startExitWaitTime.AddMilliseconds(timeoutMS);
			// Polls every 50 ms. A timeout of zero or less skips the wait but still posts the
			// messages.
			while (System.DateTime.Now < exitWaitUntil && XsaProcessCount > 0)
			{
				Thread.Sleep(50);
				DoEvents();
			}

			var totalExitWaitTime = DateTime.Now - startExitWaitTime;
			var xsaProcessCount = XsaProcessCount;
			StatusHandler.PostStatusMessage(string.Format("Process monitor ready to exit after {0}, xSA count = {1}", totalExitWaitTime.TotalSeconds.ToString("#,##0.0"), xsaProcessCount));
			if (xsaProcessCount > 0)
			{
				MessageLogger.Instance.PublishData(string.Format("InstCommonServices process monitor exiting after {0}, xSA process count is still {1}", totalExitWaitTime.TotalSeconds.ToString("#,##0.0"), xsaProcessCount), EventLogEntryType.Warning);
			}
		}
		#endregion

		#region ***** INSTCOMMONSERVICES INTERFACE *****
		#region IInstCommonServices Members
		public bool StartupComplete
		{
			get
			{
				// True once the SICL status has left Unknown, including when it is Stopped.
				return _sicllandStatus != SiclLanDStatusEnum.Unknown;
			}
		}

		/// <summary>
		/// register the xSA process identified by <paramref name="procId"/> as alive
		/// </summary>
		/// <param name="procId">Windows PID assigned to the process</param>
		/// <param name="procConfigName">Windows Configuration name</param>
		public void AnnounceXsaStart(int procId, string procConfigName)
		{
			_xsaProcessData.AddStartAnnoucement(procId, procConfigName);
		}

		/// <summary>
		/// Notifies the monitor that the instance of xSA identified by <paramref name="procId"/> is exiting
		/// </summary>
		/// <param name="procId">Windows PID assigned to the process</param>
		/// <param name="procConfigName">Windows Configuration name</param>
		public void AnnounceXsaExiting(int procId, string procConfigName)
		{
            _xsaProcessData.AddExitAnnouncement(procId, procConfigName);
        }

		/// <summary>
		/// Registers the mdns services of the client
		/// </summary>
		/// <param name="procId"></param>
		/// <param name="procConfigName"></param>
		/// <param name="services"></param>
		/// <param name="scpiTelnetPort"></param>
		public void RegisterMdnsMediatorServices(int procId, string procConfigName, int services, int scpiTelnetPort)
		{
			var mdnsServices = default(MdnsServiceTypes);
			try
			{
				mdnsServices = (MdnsServiceTypes)services;
			}
			catch (Exception exc)
			{
				var failMsg = String.Format("RegisterMdnsMediatorServices({0}) failed to cast {1} as MdnsServiceTypes", procConfigName, services);
				MessageLogger.Instance.PublishException(failMsg, exc, EventLogEntryType.Warning);
				DiagStatsUtils.DebugReportException(this, failMsg, exc);
			}
			_xsaProcessData.RegisterMdnsServices(procId, procConfigName, new MdnsRegistrationInformation(mdnsServices, scpiTelnetPort));
		}

		/// <summary>
		/// gives <paramref name="procName"/> instance specified by <paramref name="procId"/> 
		/// <paramref name="gracePeriod"/> (in milliseconds) to exit on its own and then forces
		/// the instance to exit, using kill if necessary. GracePeriod = 0 is valid
		/// </summary>
		/// <param name="procId"></param>
		/// <param name="procName"></param>
		/// <param name="gracePeriod">milliseconds</param>
		public void ForceExitIfRequired(int procId, string procName, int gracePeriod)
		{
			// The counter is raised before the task starts, so ReadyToAutoExit sees it at once.
			// The task lowers it when it finishes.
			var startTime = DateTime.Now;
            Interlocked.Increment(ref _forceExitInProcessCount);
			// fire and forget
			Task.Factory.StartNew(() =>
			{
				var delta = TimeSpan.Zero;
				Process proc = null;
				do
				{
					// The first check comes after 500 ms, so a grace period of 0 kills a surviving
					// process after about 500 ms.
					Thread.Sleep(500);

					try
					{
						// The previous handle is disposed before a fresh one is fetched on each
						// poll.
						if (proc != null)
							proc.Dispose();
						proc = System.Diagnostics.Process.GetProcessById(procId);
						// The name must match exactly, so a reused PID held by an unrelated
						// process is never killed.
						if (proc.ProcessName != procName)
							proc = null;
					}
					catch
					{	// ignore .. typically because the process id is no longer in use..
					}
					if (proc == null)
						break;
					try
					{
						proc.Refresh();
						if (proc.HasExited)
						{
							proc = null;
							break;
						}
					}
					catch
					{	// ignore, typically because process actually exited
					}
					delta = DateTime.Now - startTime;
				}
				while (proc != null && delta.TotalMilliseconds < gracePeriod);

				if (proc != null && delta.TotalMilliseconds >= gracePeriod)
				{
					try
					{
						var msg = String.Format("Process #{0} - '{1}' has not terminated within {2} milliseconds, invoking Kill() as requested",
							 procId, procName, gracePeriod);
						DiagStatsUtils.DebugReportAndLogStatus(TraceLevel.Off, this, msg, EventLogEntryType.Warning);
						proc.Kill();
					}
					catch
					{
						// ignore...
					}
				}
				if (proc != null)
					proc.Dispose();
                Interlocked.Decrement(ref _forceExitInProcessCount);
				return;
			});
		}

		#endregion

		/// <summary>
		/// Used by the client to determine if <see cref="InstCommonServices"/> have reached a ready
		/// state after launching.
		/// </summary>
		/// <param name="timeout">timeout to wait if SICL processing has jantz or is blocked</param>
		/// <returns>true if processing completed</returns>
		public bool WaitForSiclReady(int timeout)
		{
			if (_sicllandStatus == SiclLanDStatusEnum.Started)
				return true;

			var startTime = DateTime.Now;
			// don't just enqueue Start and wait, since that will switch us back if it doesn't get to it first
			SetSiclToState(SiclLanDStatusEnum.Started);
			// Polls every 500 ms. Returns false on timeout or when the session ends.
			while (_sicllandStatus != SiclLanDStatusEnum.Started && (DateTime.Now - startTime).TotalMilliseconds < timeout &&  !_sessionEnding)
			{
				Thread.Sleep(500);
				if (_siclActionQueue.Count == 0 && _sicllandStatus != SiclLanDStatusEnum.Started)
				{
					SetSiclToState(SiclLanDStatusEnum.Started);
				}
			}
			return _sicllandStatus == SiclLanDStatusEnum.Started;
		}

		#endregion

		/// <summary>
		/// Maps the xSA count to a desired SICL state. Any xSA means Started, none means Stopped,
		/// and Unknown always enqueues one of them.
		/// </summary>
		internal void OnXsaProcessCountChanged(int xsaProcessCount)
		{
			switch (_sicllandStatus)
			{
				case SiclLanDStatusEnum.Unknown:
					DiagStatsUtils.DebugReportAndLogStatus(TraceLevel.Info, this, String.Format("SICL LAN status is {0}, xSA process count = {1}, sync'ing SICL to xSA process count", _sicllandStatus, xsaProcessCount), EventLogEntryType.Information);
					if (xsaProcessCount == 0)
						SetSiclToState(SiclLanDStatusEnum.Stopped);
					else
						SetSiclToState(SiclLanDStatusEnum.Started);
					break;

				case SiclLanDStatusEnum.Stopped:
				case SiclLanDStatusEnum.Stopping:
					if (xsaProcessCount > 0)
						SetSiclToState(SiclLanDStatusEnum.Started);
					break;

				case SiclLanDStatusEnum.Starting:
				case SiclLanDStatusEnum.Started:
					if (xsaProcessCount == 0)
						SetSiclToState(SiclLanDStatusEnum.Stopped);
					break;
			}

			FireActiveCountChanged(ActiveProcessCount);
			// The refresh thread skips this because it is already running the pass that Refresh()
			// would request.
			if (Thread.CurrentThread != _refreshThread)
			{
				DiagStatsUtils.DebugReportStatus(TraceLevel.Off, this, "OnXsaProcessCountChanged() invoking Refresh()");
				Refresh();
			}
		}

		#region Event handling

		#region ***********  Process Count Status Changed *************
		private void FireActiveCountChanged(int currentActiveCount)
		{
			// The event is dropped when nobody subscribes or no dispatcher is set. Off-thread
			// calls are posted asynchronously to the dispatcher.
			if (ActiveCountChanged == null)
				return;

			if (ViewDispatcher == null)
				return;

			if (InvokeRequired)
			{
				ViewDispatcher.Dispatcher.BeginInvoke(
					 new CountChangedDelegate(FireActiveCountChanged), currentActiveCount);
				return;
			}

			// at this point we are either running on the UI thread (which our XSA.UI is, becuase this 
			// assignment of the event handler is initialized from ViewModel.StartUp(), so safe to call
			// all event handlers with the sender/event arg convention
			// OR we are runnning on xSAs message dispatcher, so safe to direct call the event handler
			ActiveCountChanged(currentActiveCount);
		}

		#endregion  process controlled requests/states

		#endregion

		#region ***** siclland actions *****

		#region siclland action thread

		/// <summary>
		/// Runs queued SICL LAN actions one at a time. The thread leaves when monitoring stops or
		/// when the queue is empty and the session is ending, and it checks again at least every 30
		/// s.
		/// </summary>
		private void SiclLanActionThread(object obj)
		{
			var nextAction = SiclLanDStatusEnum.Unknown;
			var actionLogTime = DateTime.MinValue;
			while (_monitoring)
			{
				try
				{
					if (_siclActionQueue.Count == 0)
					{
                        if (_sessionEnding)
                            break;
                        _siclActionEvent.WaitOne(30000);
					}
					lock (_stateLock)
					{
						// Reset happens under the same lock that SetSiclToState uses to enqueue
						// and Set, so a signal for a newly queued action is not lost.
						if (_siclActionQueue.Count == 0)
							_siclActionEvent.Reset();
					}
					
					while (_siclActionQueue.Count > 0)
					{
						lock (_stateLock)
						{
							// Defaults to Unknown so an empty queue falls through the switch. Only
							// Started and Stopped trigger any work.
							nextAction = SiclLanDStatusEnum.Unknown;
							if (_siclActionQueue.Count > 0)
								nextAction = _siclActionQueue.Dequeue();
							_siclActionEvent.Reset();

							var deltaTime = actionLogTime == DateTime.MinValue ?
									TimeSpan.Zero :
								DateTime.Now - actionLogTime;
							actionLogTime = DateTime.Now;
							DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, String.Format("dequeued 'set to {0}', {1} actions remaining in the queue", nextAction, _siclActionQueue.Count));
						}

						switch (nextAction)
						{
							case SiclLanDStatusEnum.Started:
								DoStartSiclLanD();
								break;
							case SiclLanDStatusEnum.Stopped:
								DoStopSiclLanD();
								break;
						}
					}
				}
				catch (Exception exc)	// try to never leave this thread
				{ 
                    DiagStatsUtils.DebugReportException(this, "SiclLanActionThread()", exc);
				}
			}
			DiagStatsUtils.DebugReportAndLogStatus(TraceLevel.Info, this, "Exiting SiclLanActionThread() loop", EventLogEntryType.Information);
		}

		internal void SetSiclToState(SiclLanDStatusEnum desiredState)
		{
			lock (_stateLock)
			{
				if (_sessionEnding && desiredState == SiclLanDStatusEnum.Started)
				{
					// no more restarts while we are trying to exit!
					DiagStatsUtils.DebugReportAndLogStatus(TraceLevel.Info, this, "Enqueue of SICL LAN 'set to Started' ignored since the session is ending", EventLogEntryType.Information);
					// The event is still set so a waiting action thread wakes, sees the session
					// ending, and can leave its loop.
					_siclActionEvent.Set();
					return;
				}

				DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, String.Format("Enqueueing SICL LAN 'set to {0}', {1} in queue", desiredState, _siclActionQueue.Count));
				_siclActionQueue.Enqueue(desiredState);
				_siclActionEvent.Set();
			}
		}

		/// <summary>
		/// Does nothing if a start is already in progress or done. Waits up to 20000 ms for
		/// sicl32.dll, then verifies that siclland appears within 20 s, polling once a second. The
		/// final status depends only on whether the process is seen.
		/// </summary>
		private void DoStartSiclLanD()
		{
			lock (_stateLock)
			{
				if (_sessionEnding)
				{
					// no more restarts while we are trying to exit!
					DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "Start of siclland.exe ignored since the session is ending");
					return;
				}

				if (SiclLanDStatus == SiclLanDStatusEnum.Starting ||
				SiclLanDStatus == SiclLanDStatusEnum.Started)
					return;

				var startStatusMsg = "Starting siclland.exe ...";
                StatusHandler.PostStatusMessage(startStatusMsg);
                DiagStatsUtils.DebugReportAndLogStatus(TraceLevel.Info, this, startStatusMsg, EventLogEntryType.Information);
                SiclLanDStatus = SiclLanDStatusEnum.Starting;
			}

			// wait for the IO Libraries outside the state lock, so the refresh thread and callers are not held up
			var sicl32Ready = IsSicl32Ready( DefaultRefreshRate);

			lock (_stateLock)
			{
                // The server is not started if sicl32 never became ready or the monitor is
                // closing. The verification below still runs and normally ends in Stopped.
                if (sicl32Ready && _monitoring && !_sessionEnding)
					Lan488Server.StartSiclLanServer();
			}

			var startTime = DateTime.Now;
			Refresh();	// don't waste min refresh interval by waiting ..
			while (!_xsaProcessData.IsSiclLanDAlive && (DateTime.Now - startTime).TotalSeconds < 20)
			{
				if (!_monitoring)
				{
					DiagStatsUtils.DebugReportAndLogStatus(TraceLevel.Info, this, "Verification of siclland.exe start aborted since InstCommonServices is closing", EventLogEntryType.Information);
					break;
				}

				if (_sessionEnding)
				{
					DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "Verification of siclland.exe start aborted since the session is ending");
					break;
				}

				Thread.Sleep(1000);
				Refresh();
			}
			// finalize status
			lock (_stateLock)
			{
				if (_xsaProcessData.IsSiclLanDAlive)
					SiclLanDStatus = SiclLanDStatusEnum.Started;
				else
					SiclLanDStatus = SiclLanDStatusEnum.Stopped;
			}

			var completionMsg = String.Format("Start of siclland.exe {0}", _sicllandStatus == SiclLanDStatusEnum.Started ? "succeeded" : "failed");
			EventLogEntryType completionLogType = _sicllandStatus == SiclLanDStatusEnum.Started ? EventLogEntryType.Information : EventLogEntryType.Warning;
			// A failure caused by closing or session end is logged as Information rather than
			// Warning.
			if (_sessionEnding || !_monitoring)
				completionLogType = EventLogEntryType.Information;

			MessageLogger.Instance.PublishData(completionMsg, completionLogType);
            DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, completionMsg);
            StatusHandler.PostStatusMessage(completionMsg);
        }

		/// <summary>
		/// ensure we can get at the SICL 32 services dll before telling SICL LAN to shut down
		/// </summary>
		/// <param name="timeout"></param>
		/// <returns></returns>
		bool IsSicl32Ready(int timeout)
		{
			var startTime = DateTime.Now;
            var isok = false;
            var scVers = 0;
            var simplVers = 0;
            var waitTime = TimeSpan.Zero;
			while (!isok && (waitTime = DateTime.Now - startTime).TotalMilliseconds < timeout)
			{
				if (!_monitoring)
				{
					DiagStatsUtils.DebugReportAndLogStatus(TraceLevel.Info, this, "IsSicl32Ready() aborted since InstCommonServices is closing", EventLogEntryType.Information);
					break;
				}

				if (_sessionEnding)
				{
					DiagStatsUtils.DebugReportAndLogStatus(TraceLevel.Info, this, "IsSicl32Ready() aborted since the session is ending", EventLogEntryType.Information);
					break;
				}
				try
				{
                    // The "still waiting" message is logged only after more than 2 s have passed.
                    if (waitTime.TotalMilliseconds > 2000)
                    {
                        string waitMsg = String.Format("Still waiting for Agilent IO Libraries service to start up, cummulative wait = {0} seconds.", waitTime.TotalSeconds.ToString("#,##0.0"));
                        SA.SystemInternal.MessageLogger.Instance.Publish("InstCommonServices.IsSicl32Ready() " + waitMsg, EventLogEntryType.Information);
                        DiagStatsUtils.DebugReportStatus(System.Diagnostics.TraceLevel.Verbose,this, "IsSicl32Ready()", waitMsg);
                    }
					// Only whether the call completes matters; its return value is not checked. A
					// failure to load the DLL or its entry point throws, and the call is retried
					// after 1 s.
					iversion(ref scVers, ref simplVers);
                    isok = true;
                    break;
				}
				catch (Exception exc)
				{
					waitTime = DateTime.Now - startTime;
					string excMsg = "Timed out waiting for Agilent IO Libraries service after " + waitTime.TotalSeconds.ToString("#,##0.0") + " seconds." + Environment.NewLine +
						 "Cannot start siclland. If VXI-11 connectivity is required, please reboot instrument.";
					SA.SystemInternal.MessageLogger.Instance.PublishException("InstCommonServices.IsSicl32Ready() " + excMsg, exc);
					DiagStatsUtils.DebugReportException(this, "IsSicl32Ready() " + excMsg, exc);
					System.Threading.Thread.Sleep(1000);
				}
			}

            return isok;
        }

		/// <summary>
		/// Does nothing if a stop is already in progress or done. Waits up to 40 s for siclland to
		/// vanish. When ForceSiclLanDKill is set, it kills the process after 5 s and retries every
		/// 5 s.
		/// </summary>
		private void DoStopSiclLanD()
		{
			lock (_stateLock)
			{
				if (SiclLanDStatus == SiclLanDStatusEnum.Stopping ||
				SiclLanDStatus == SiclLanDStatusEnum.Stopped)
					return;

				var stopStatusMsg = "Stopping siclland.exe ...";
                StatusHandler.PostStatusMessage(stopStatusMsg);
                DiagStatsUtils.DebugReportAndLogStatus(TraceLevel.Info, this, stopStatusMsg, EventLogEntryType.Information);
                SiclLanDStatus = SiclLanDStatusEnum.Stopping;

                Lan488Server.StopSiclLanServer();
			}

			var startTime = DateTime.Now;
			var first_kill_wait = DateTime.Now.AddSeconds(5);
			Refresh();
			while (_xsaProcessData.IsSiclLanDAlive &&
					(DateTime.Now - startTime).TotalSeconds < 40)
			{
				if (_forceSicllandKill && DateTime.Now > first_kill_wait)
				{
					var siclProcess = _xsaProcessData.GetSiclProcess();
					if (siclProcess != null && siclProcess.Process != null)
					{
						string killMsg = String.Format("+{0} sec: siclland.exe still alive, using Kill() to stop", (DateTime.Now - startTime).TotalSeconds.ToString("##0"));
                        DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, killMsg);
                        StatusHandler.PostStatusMessage(killMsg);
						try
						{
							siclProcess.Process.Kill();
						}
						catch (Exception exc)	// it may have exited meanwhile, or refuse access; the status is finalized below
						{
							DiagStatsUtils.DebugReportException(this, "DoStopSiclLanD() Kill()", exc);
						}
						first_kill_wait = DateTime.Now.AddSeconds(5);
					}
				}

				Thread.Sleep(1000);
				Refresh();
			}
			// finalize status
			lock (_stateLock)
			{
				// A siclland that survives the stop is marked Started, so the status matches the
				// running process.
				if (_xsaProcessData.IsSiclLanDAlive)
					SiclLanDStatus = SiclLanDStatusEnum.Started;
				else
					SiclLanDStatus = SiclLanDStatusEnum.Stopped;
			}

			string completionMsg = String.Format("Stop of siclland.exe {0}", _sicllandStatus == SiclLanDStatusEnum.Stopped ? "succeeded" : "failed");
			MessageLogger.Instance.PublishData(completionMsg, _sicllandStatus == SiclLanDStatusEnum.Stopped ? EventLogEntryType.Information : EventLogEntryType.Warning);
            DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, completionMsg);
            StatusHandler.PostStatusMessage(completionMsg);
        }
        #endregion
        #endregion

        #region events and delegates

		#region Show Status
		internal delegate void StatusVisibleChangedDelegate(bool visible);
		internal StatusVisibleChangedDelegate StatusVisibleChanged;

		private void FireVisibleChanged()
		{
			// Without a dispatcher, the change is stored but never reported.
			if (ViewDispatcher == null)
				return;

			if (InvokeRequired)
			{
				ViewDispatcher.Dispatcher.BeginInvoke(
					 new EmptyDelegate(FireVisibleChanged));
				return;
			}

			// at this point we are either running on the UI thread (which our XSA.UI is, becuase this 
			// assignment of the event handler is initialized from ViewModel.StartUp(), so safe to call
			// all event handlers with the sender/event arg convention
			// OR we are runnning on xSAs message dispatcher, so safe to direct call the event handler
			if (StatusVisibleChanged != null)
				StatusVisibleChanged(_statusVisible);
		}

		#endregion

		#region Process Counts

		internal CountChangedDelegate ActiveCountChanged;

		#endregion
		#endregion

		#region remoting services

		/// <summary>
		/// create SICL LAN ready instance of InstCommonServices and register it for remoting so main line drivers can
		/// use its services
		/// </summary>
		void CreateRemotingServices()
		{
			try
			{
				// Publishes the shim under the full type name of IInstCommonServices as its URI.
				RemotingServices.Marshal(
					_commonServicesShim,
					typeof(IInstCommonServices).ToString());
				MessageLogger.Instance.PublishData("InstCommonServices remoting services for IInstCommonServices now availble", EventLogEntryType.Information);
			}
			catch (Exception exc)
			{
				MessageLogger.Instance.PublishException("InstCommonServices::CreateRemotingServices", exc);
			}
		}

		void Disconnect()
		{
			try
			{
				RemotingServices.Disconnect(_commonServicesShim);	// stop the remoting interface

				MessageLogger.Instance.PublishData("InstCommonServices remoting services for IInstCommonServices disconnected", EventLogEntryType.Information);

			}
			catch (Exception exc)
			{
				MessageLogger.Instance.PublishException("InstCommonServices::Disconnect", exc);
			}
		}

		internal void OnMdnsRegistrationChanged(MdnsRegistrationInformation info)
		{
			lock (_stateLock)
			{
				// Initialization is retried here because the constructor skips it until secure
				// storage is initialized. Monitor locks are re-entrant, so calling it while
				// holding _stateLock is allowed.
				if (!_mdnsInfoInitialized)
				{
					InitializeMdnsInfo();
				}
				if (!_mdnsInfoInitialized)
					return;

				MdnsMediator mdns = null;
				try
				{
					mdns = MdnsMediatorShim.Instance;
				}
				catch (Exception exc)
				{
					const string failMsg = "Failed to get mDnsMediator";
					MessageLogger.Instance.PublishException(failMsg, exc);
					DiagStatsUtils.DebugReportException(this, failMsg, exc);
				}

				if (mdns == null)
					return;

				try
				{
					if (info.ServicesSupported != _currentRegistrationInfo.ServicesSupported)
					{
						// Bits in the new set but not the current one are registrations, and bits
						// in the current set but not the new one are unregistrations. For example,
						// current A|B and new B|C give XOR A|C, so C is registered and A is
						// unregistered.
						var newRegistrations = (_currentRegistrationInfo.ServicesSupported ^ info.ServicesSupported) & info.ServicesSupported;
						var newUnregistrations = (_currentRegistrationInfo.ServicesSupported ^ info.ServicesSupported) & _currentRegistrationInfo.ServicesSupported;
						var reportedServices = mdns.ServiceTypes;

						if (newUnregistrations != MdnsServiceTypes.None)
						{
							var effUnregs = reportedServices & newUnregistrations;
							// x ^ initial & x equals x & ~initial, so services the mediator
							// reported at initialization are never unregistered. For example,
							// initial A and candidates A|B leave only B.
							effUnregs = (effUnregs ^ _initialMdnsInfo.ServicesSupported) & effUnregs;
							if (effUnregs != MdnsServiceTypes.None)
							{
                                DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "OnMdnsRegistrationChanged()", "unregistering " + effUnregs.ToString());
                                mdns.UnregisterLxiServicesAsync(effUnregs);
                                StatusHandler.PostStatusMessage("Unregistered mDNS services " + effUnregs.ToString());
                            }
                        }
						if (newRegistrations != MdnsServiceTypes.None)
						{
							// Only services the mediator does not already report are registered.
							// For example, reported A|B and newly requested B|C give (A|C) & (B|C)
							// = C.
							var effRegs = (reportedServices ^ newRegistrations) & newRegistrations;
							if (effRegs != MdnsServiceTypes.None)
							{
                                DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "OnMdnsRegistrationChanged()", "registering " + effRegs.ToString());
                                mdns.RegisterLxiServicesAsync(effRegs);
                                StatusHandler.PostStatusMessage("Registered mDNS services " + effRegs.ToString());
                            }
						}
						_currentRegistrationInfo.ServicesSupported = info.ServicesSupported;
						NotifyPropertyChanged(() => RegisteredMdnsServices, RegisteredMdnsServices, TraceLevel.Verbose);	// NOTE log error is .Info or greater
					}
				}
				catch (Exception exc)
				{
					var failMsg = String.Format("Failed to update mDnsMediator.ServiceTypes to be {0}", info.ServicesSupported.ToString());
					MessageLogger.Instance.PublishException(failMsg, exc);
					DiagStatsUtils.DebugReportException(this, failMsg, exc);
				}

				// The port is handled apart from the service diff, so it is applied even when the
				// services are unchanged, but only while SCPITelnet is in the requested set.
				if (_currentRegistrationInfo.ScpiTelnetPort != info.ScpiTelnetPort && (info.ServicesSupported & MdnsServiceTypes.SCPITelnet) == MdnsServiceTypes.SCPITelnet)
				{
					try
					{
						// A negative requested port falls back to the port the mediator had at
						// initialization.
						var effPort = info.ScpiTelnetPort < 0 ? _initialMdnsInfo.ScpiTelnetPort : info.ScpiTelnetPort;
                        DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "OnMdnsRegistrationChanged()", "setting mDnsMediator.ScpiTelnetPortNumber = " + effPort.ToString());
                        mdns.ScpiTelnetPortNumber = effPort;
                        StatusHandler.PostStatusMessage("Set mDNS SCPI Telnet port = " + effPort.ToString());
						// The requested value is stored even when negative, so a repeated negative
						// request does not reapply the fallback port.
						_currentRegistrationInfo.ScpiTelnetPort = info.ScpiTelnetPort;
						NotifyPropertyChanged(() => RegisteredMdnsTelnetPort, RegisteredMdnsTelnetPort, TraceLevel.Verbose);
					}
					catch (Exception exc)
					{
						string failMsg = "Failed to set registered SCPI Telnet Port = " + info.ScpiTelnetPort.ToString();
						MessageLogger.Instance.PublishException(failMsg, exc);
						DiagStatsUtils.DebugReportException(this, failMsg, exc);
					}
				}
			}
		}
		#endregion

		#region Diagnostic category

		/// <summary>
		/// returns the class specific debug category for this object
		/// </summary>
		/// <param name="className">name to use as the class name in the category, uses ProgrammaticName if nul or empty</param>
		/// <returns>category for this object</returns>
		public override string GetDebugCategory(string className = null)
		{
			// common services process monitor is more consistency multi-thread due to priority launch, so don't take the instance name here
			if (String.IsNullOrEmpty(className))
				className = InstCommonMainWindow.DebugSwitch.DisplayName;

			return base.GetDebugCategory(className);
		}

		#endregion
    }
}
