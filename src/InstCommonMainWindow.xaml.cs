/*
 * Runs a tray-resident window that watches xSA instance processes, secure storage and waveform
 * license slots, and decides when the service may shut itself down. The constructor builds the
 * secure storage service first and passes it to the process monitor and the waveform service. It
 * then binds them to the UI and publishes a remoting shim that lets xSA instances call
 * ExitRequested. When the monitor reports zero active processes, a thread-pool AutoExitCheck
 * counts down, polling once a second, and dispatches Close to the UI thread if nothing became
 * active. Window_Closing waits for processes and data flushing, then tears down the tray icon,
 * remoting and services in that order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Instrument.Shared;
using Agilent.SA.SystemInternal;
using Agilent.SA.Utils;
using Agilent.SA.WindowsAPI;
using Forms = System.Windows.Forms;

namespace Agilent.SA.InstCommonServices
{
	/// <summary>
	/// Interaction logic for InstCommonMainWindow.xaml
	/// </summary>
	public partial class InstCommonMainWindow : Window, IDebugNamed, IxSystemTrayExit{
		#region Constants.
		/// <summary>
		/// Default auto-exit countdown in seconds; ExitRequested replaces it with 0.1 for a
		/// near-immediate exit.
		/// </summary>
		private const double AutoExitWaitDefault = 30;
		#endregion

		#region Private state variables.
		/// <summary>
		/// Set only at the end of the constructor, so UI handlers ignore events raised during
		/// setup, such as the Unchecked event from the IsChecked = false assignment in debug mode.
		/// </summary>
		private bool _initialized = false;
		/// <summary>
		/// Re-entrancy guard for the debug-group handlers, which write back to their own controls
		/// (SelectedIndex, Text) and would otherwise re-trigger themselves.
		/// </summary>
		private bool _changeInProcess = false;
		/// <summary>
		/// Written from a thread-pool task in ExitRequested and read by the AutoExitCheck loop on
		/// another thread.
		/// </summary>
		private double _autoExitWait = AutoExitWaitDefault;
		private bool _autoExitEnabled = true;
		private XsaProcessMonitor _processMonitor = null;
		private InstSpecificSecureStorageService _ssService = null;
		private WaveformLicenseSlotService _wfmService = null;
		private StatusHandler _statusHandler = null;
		private XSystemTrayExitShim _exitRequestedShim = null;
		/// <summary>
		/// Allows at most one AutoExitCheck task at a time; it is set before the task starts and
		/// cleared at its very end.
		/// </summary>
		private bool _autoExitCheckInProcess = false;
		private bool _closeInProcess = false;			// flags recursion issues ...
		/// <summary>
		/// Set in Window_Closing after the exit wait; it stops the auto-exit loop and keeps
		/// ExitRequested from re-enabling auto-exit.
		/// </summary>
		private bool _exiting = false;
		private bool _sessionEnding = false;			// true if xSA is exiting because of a session ending

		#region Notify Icon system tray items
		private Forms.NotifyIcon _notifyIcon = null;
		private Forms.MenuItem _notifyIconShowStatus = null;
		private Forms.MenuItem _notifyIconHideStatus = null;
		#endregion
		#endregion

		#region Construction.
		public InstCommonMainWindow()
		{
			// Secondary instances return before InitializeComponent, so every field stays null;
			// Window_Closing and SetSessionEnding test the same flag before touching them.
			if (!App.FirstInstance)
				return;

			PropertyChangedBase.ViewDispatcher = this; // provides WPF delayed communications

			InitializeComponent();

			// For diagnostic purposes, we stay visible at startup, and block auto-exit.
			if (_debugSwitch.TraceInfo)
			{
				Visibility = Visibility.Visible; // intentionally not using the property, which would disable auto exit ...
				_autoExitEnabled = false;
				_enableAutoExitCB.IsChecked = false;
			}

			// Set up the System Tray items if OK to auto-exit.
			InitializeNotifyIcon();

			// A failure anywhere in service setup is only reported; the constructor still marks
			// itself initialized and registers with App.
			try
			{
				// Set up to monitor xSA instance processes ...
				_ssService = new InstSpecificSecureStorageService(true);	// Must be first ...
				// The monitor's initial status visibility follows the window, which is Visible
				// only when the TraceInfo debug level is on.
				_processMonitor = new XsaProcessMonitor(Visibility != Visibility.Hidden, _ssService);
				_processMonitor.StatusVisibleChanged += OnVisibilityChanged;
				_processMonitor.ActiveCountChanged += OnActiveProcessCountChanged;

				// Set up to monitor Waveform License slots ...
				_wfmService = new WaveformLicenseSlotService(this, _ssService, true);

				// Prepare for IPC remoting requests from xSA instances ...
				_exitRequestedShim = new XSystemTrayExitShim(this);

				// Set up bindings ...
				_statusDockPanel.DataContext = _processMonitor;
				// This instance is only a binding source; other methods post through the static
				// StatusHandler.PostStatusMessage.
				_statusHandler = new StatusHandler();
				_statusMessage.DataContext = _statusHandler;
				_ssStatusGroupBox.DataContext = _ssService;
				_waveformGroupBox.DataContext = _wfmService;

				// Adjust visual layout to meet user stories needs ...
				WindowStyle = WindowStyle.None;

				// The SICL controls are hidden and disabled, so their click handlers cannot be
				// reached from the UI.
				_startSiclButton.Visibility = Visibility.Collapsed;
				_startSiclButton.IsEnabled = false;
				_stopSiclButton.Visibility = Visibility.Collapsed;
				_stopSiclButton.IsEnabled = false;
				_syncSiclButton.Visibility = Visibility.Collapsed;
				_syncSiclButton.IsEnabled = false;
				_forceSiclKillCB.Visibility = Visibility.Collapsed;
				_forceSiclKillCB.IsEnabled = false;

				_ssStatusGroupBox.Visibility = Visibility.Collapsed;

				_debugGroupBox.Visibility = Visibility.Collapsed;

				_waveformGroupBox.MaxWidth = double.PositiveInfinity;
				_waveformGroupBox.Header = "Waveform License Slots";
				
				// The debug group is filled in even though it was just collapsed.
				SetupDebugGroup();
				// Needs _exitRequestedShim, which is created earlier in this block.
				CreateRemotingServices();
			}
			catch (Exception ex)
			{
				ReportException("InstCommonServices.InstCommonMainWindow construction error", ex);
			}

			// From here on, the checkbox and debug-group handlers act on their events.
			_initialized = true;
			App.SetInstCommonMainWindow(this);
		}

		/// <summary>
		/// Copies the current diagnostic settings into the debug controls. The combobox index
		/// equals the numeric TraceLevel (Off = 0 through Verbose = 4). The file name box is
		/// editable only while file logging is off.
		/// </summary>
		private void SetupDebugGroup()
		{
			_debugVerbosity.SelectedIndex = (int)_debugSwitch.Level;

			var diagData = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
			if (diagData == null)
				return;

			_logToFile.IsChecked = diagData.LogToFile;
			_logFileName.Text = diagData.LogFileName;
			_logFileName.IsEnabled = !diagData.LogToFile;
 
			// Only ICSDiagRuntimeData exposes the event-log option; with any other provider the
			// box shows unchecked.
			var icsDiagData = diagData as ICSDiagRuntimeData;
			if (icsDiagData != null)
			{
				_logToEventLog.IsChecked = icsDiagData.LogToWindowEventLog;
			}
			else
				_logToEventLog.IsChecked = false;
		}

		/// <summary>
		/// Exactly one of the Show/Hide menu items is visible, chosen from the window's current
		/// Visibility; OnVisibilityChanged keeps them in step later. Double-clicking the icon
		/// behaves like Show Status.
		/// </summary>
		private void InitializeNotifyIcon()
		{
			_notifyIconShowStatus = new Forms.MenuItem("Show Status", OnNotifyIconShow);
			_notifyIconShowStatus.Visible = Visibility != Visibility.Visible;
			_notifyIconHideStatus = new Forms.MenuItem("Hide Status", OnNotifyIconHide);
			_notifyIconHideStatus.Visible = Visibility == Visibility.Visible;

			_notifyIcon = new Forms.NotifyIcon();
			_notifyIcon.Text = "Agilent X-Series Common Services";
			_notifyIcon.Icon = FromImageSource(Icon);
			_notifyIcon.Visible = true;
			_notifyIcon.ContextMenu = new Forms.ContextMenu(
				new Forms.MenuItem[] { _notifyIconHideStatus, _notifyIconShowStatus }
				);
			
			_notifyIcon.DoubleClick += OnNotifyIconShow;
		}

		/// <summary>
		/// Converts the specified image source into an icon.
		/// </summary>
		/// <param name="icon">The image source.</param>
		/// <returns>An icon that represents the specified ImageSource.</returns>
		private static System.Drawing.Icon FromImageSource(ImageSource icon)
		{
			// A window without an Icon gives the tray a null icon.
			if (null == icon)
				return null;
			// Relies on the image source's string form being a resource URI that GetResourceStream
			// can open.
			var uri = new Uri(icon.ToString());

			return new System.Drawing.Icon(Application.GetResourceStream(uri).Stream);
		}
		#endregion

		/// <summary>
		/// The tray handlers change only the monitor's ShowStatus; the window itself is shown or
		/// hidden in OnVisibilityChanged, the monitor's StatusVisibleChanged handler.
		/// </summary>
		private void OnNotifyIconShow(object sender, EventArgs e)
		{
			_processMonitor.ShowStatus = true;
		}

		private void OnNotifyIconHide(object sender, EventArgs e)
		{
			_processMonitor.ShowStatus = false;
		}

		/// <summary>
		/// The taskbar button appears only when the window is both visible and minimized;
		/// Window_StateChanged applies the same rule.
		/// </summary>
		private void OnVisibilityChanged(bool visible)
		{
            Visibility = visible ? Visibility.Visible : Visibility.Hidden;
			_notifyIconHideStatus.Visible = visible;
			_notifyIconShowStatus.Visible = !visible;
			ShowInTaskbar = visible && WindowState == WindowState.Minimized;
		}
		/// <summary>
		/// In AutoExitCheck, only XsaProcessCount is tested during the first 5 seconds; after that,
		/// ActiveProcessCount and ReadyToAutoExit can also abort the check.
		/// </summary>
		private const double _checkWait = 5;	// Seconds to wait before declaring instances haven't opened ...
		/// <summary>
		/// A check starts only if auto-exit is enabled, no check is running and the count is zero.
		/// For example, a drop from 2 to 0 starts one check, and later count events are ignored
		/// until it finishes, because the check polls the counts itself.
		/// </summary>
		private void OnActiveProcessCountChanged(int count)
		{
			if (!_autoExitEnabled)
				return;
			if (_autoExitCheckInProcess)
				return;

			// Only count check when process count drops to zero every so often?
			if (count > 0)
				return;

			// Set on the caller's thread before the task is queued, so a second event arriving
			// before the task runs cannot start another check.
			_autoExitCheckInProcess = true;

			// Note that if we are in the desired state we always begin a new check.
			Task.Factory.StartNew(() => AutoExitCheck());
		}

		/// <summary>
		/// Runs on a thread pool thread. With the default 30 s wait, each pass refreshes the
		/// monitor, sleeps 1 s and re-tests the counts. The loop ends at 30 s, on any active
		/// process, or when exiting, session end or disabling is seen. It then waits for the data
		/// flush and closes the window only if instances stayed idle.
		/// </summary>
		private void AutoExitCheck()
		{
			// Waits up to 20 s (2 * 10 * 1000 ms) for secure storage to finish initializing.
			_ssService.WaitForInitialization(2 * 10 * 1000);	// Determine we're ready to start ...

			// Save this away for a pre-exit check!
			bool instancesIdle = true;		// Synonymous with xSA process count = 0?
			DateTime checkStart = DateTime.Now;

			DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, "Starting Auto-exit check ...");

			StatusHandler.PostStatusMessage(string.Format("Starting Auto-exit check, exit in {0} seconds", _autoExitWait.ToString("##0")));

			TimeSpan timeInThisCheck = new TimeSpan();
			do
			{
				// Allow other threads to take over ...
				_processMonitor.Refresh();			// Requests update from EACH xSA alive ...
				// The one-second sleep sets both the poll interval and the step of the countdown
				// message.
				Thread.Sleep(1000);
				if (_exiting || _sessionEnding)
					break;

				// Measured after the sleep, so the first pass already shows about 1 s elapsed.
				timeInThisCheck = DateTime.Now - checkStart;	// Duration not counting an initial wait ...

				// As soon as we have an active process, abort!
				if (_processMonitor.XsaProcessCount > 0)
				{
					instancesIdle = false;
					break;
				}

				// This is done to allow a cameo visual and allow xSA to launch ...
				if (timeInThisCheck.TotalSeconds > _checkWait)
				{
					// As soon as we have an active process, abort!
					if (_processMonitor.ActiveProcessCount > 0)
					{
						instancesIdle = false;
						break;
					}
					if (!_processMonitor.ReadyToAutoExit)
					{
						instancesIdle = false;
						break;
					}
				}

				// Example: wait 30 and elapsed 12.4 give 17.6, which the "##0" format rounds to
				// "18"; a negative remainder is clamped to 0.
				double secsTillExit = (_exiting || _sessionEnding) ? 0 : (_autoExitWait - timeInThisCheck.TotalSeconds); // Pre-exit check time left ...
				if (secsTillExit < 0) secsTillExit = 0;

				StatusHandler.PostStatusMessage(string.Format("Auto-exit in {0} seconds...", secsTillExit.ToString("##0")));
				
			} while (!_exiting && !_sessionEnding && _autoExitEnabled && timeInThisCheck.TotalSeconds < _autoExitWait);

			// Recomputed after the loop so the reports include the final pass.
			timeInThisCheck = DateTime.Now - checkStart;
			
			// If autoexit is enabled, wait a bit longer for remaining data flush ..
			if (_autoExitEnabled)
				_ssService.WaitForAllDataFlushed(60000);
			
			// If autoexit is disabled, we don't care ...
			if (_processMonitor.XsaProcessCount > 0 || !_autoExitEnabled)
				instancesIdle = false;
			
			// Close must run on the UI thread, and Window_Closing will again wait for processes
			// and flushing before disposing anything.
			if (!(_exiting || _sessionEnding) && instancesIdle) // OK to auto-exit ...
			{
				DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, String.Format("Auto-exiting after no xSA processes have been alive for {0} seconds", (DateTime.Now - checkStart).TotalSeconds.ToString("#,##0")));
				
				// Since we are not on the dispatchers UI thread, must do a Command Dispatch back to UI thread to close ...
				Dispatcher.BeginInvoke(new EmptyDelegate(Close));
			}

			if (_exiting || _sessionEnding)
			{
				string reason = string.Format("Exit independently invoked, Auto-exit check stopped after {0} seconds", timeInThisCheck.TotalSeconds.ToString("#,##0"));
				DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, reason);
				StatusHandler.PostStatusMessage(reason);
			}
			else 
            {
				// This branch covers an abort caused by activity or by auto-exit being disabled;
				// the message says which.
				if (!instancesIdle) // noted an xSA count ...
				{
					string reason = string.Empty;
					if (_autoExitEnabled)
						reason = string.Format("Auto-exit check aborted after {0} seconds; at least one xSA process is now active", timeInThisCheck.TotalSeconds.ToString("#,##0"));
					else
						reason = string.Format("Auto-exit check aborted after {0} seconds; auto-exit disabled", timeInThisCheck.TotalSeconds.ToString("#,##0"));

					DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, reason);
				
					StatusHandler.PostStatusMessage(reason);
				}
			}

			// Cleared only after the flush wait and reporting, which can take over a minute; count
			// changes during that time start no new check.
			_autoExitCheckInProcess = false;
		}

		/// <summary>
		/// Sets the flag that ends any running auto-exit loop, has the monitor close all xSAs, and
		/// waits up to 10 s each for them to go and for data to flush. Window_Closing later sees
		/// _sessionEnding and disables auto-exit.
		/// </summary>
		internal void SetSessionEnding()
		{
			if (!App.FirstInstance)
				return;

			StatusHandler.PostStatusMessage("Received session ending event ...");
			_sessionEnding = true;
			_processMonitor.SetSessionEnding();	// Handle an xSA request!
			_processMonitor.SilentlyCloseAllxSAs();
			WaitForExitReady(10000);
		}

		/// <summary>
		/// True while Window_Closing runs and, through _exiting, for good once it has passed the
		/// exit wait.
		/// </summary>
		internal bool IsCloseInProcess
		{
			get { return _closeInProcess || _exiting; }
		}

		internal bool IsSessionEnding
		{
			get { return _sessionEnding; }
		}

		/// <summary>
		/// The two waits run one after the other with the same timeout, so the total can reach
		/// twice timeoutMS (10000 gives up to 20 s); the timer records the actual duration.
		/// </summary>
		private void WaitForExitReady(int timeoutMS)
		{
			var t = new DiagRuntimeIntervalTimer(this.GetType().Name + ".WaitForExitReady()", DiagRuntimeCategory.Framework, TraceLevel.Info, timeoutMS.ToString()+" ms");
			_processMonitor.WaitForXsaProcessesGone(timeoutMS);
			_ssService.WaitForAllDataFlushed(timeoutMS);
			t.Stop();
		}

		/// <summary>
		/// Teardown order matters: wait while the services are still alive, set _exiting, remove
		/// the tray icon, disconnect remoting, unhook the monitor events, then dispose. After the
		/// first pass, _exiting keeps IsCloseInProcess true, so later calls return at once.
		/// </summary>
		private void Window_Closing(object sender, CancelEventArgs e)
		{
			if (!App.FirstInstance)
				return;

			// Only once!
			if (IsCloseInProcess)
				return;

			_closeInProcess = true;
			
			try
			{
				DiagRuntimeIntervalTimer t = DiagStatsUtils.ConditionallyCreateDiagTimer(TraceLevel.Info, this, "Window_Closing()");
				_enableAutoExitCB.Visibility = Visibility.Collapsed;
				_exitingLabel.Visibility = Visibility.Visible;
				
				// If we are ending due to a session ending, stop trying to auto-exit ...
				if (_sessionEnding)
					_autoExitEnabled = false;
				// Up to 60 s for xSA processes to go and up to another 60 s for the data flush.
				WaitForExitReady(60000);

				// Set after the wait, so an auto-exit loop still running stops at its next pass
				// and reports an independent exit.
				_exiting = true;	// switch into xSA is exitting mode ...

				// Tray icon errors are swallowed so remoting and the services are still released.
				try
				{
					_notifyIcon.DoubleClick -= OnNotifyIconShow;
					_notifyIcon.Visible = false;
					_notifyIcon.Dispose();
				}
				catch { }

				Disconnect();

				// Handlers are removed before Dispose so the monitor makes no further calls into
				// this window.
				_processMonitor.StatusVisibleChanged -= OnVisibilityChanged;
				_processMonitor.ActiveCountChanged -= OnActiveProcessCountChanged;
				_processMonitor.Dispose();
				_ssService.Dispose();

				_wfmService.Dispose();

				_statusHandler.Dispose();

				if (t != null)
					t.Stop();
			}
			finally
			{
				// Clearing this does not re-open closing, because _exiting stays set.
				_closeInProcess = false;
			}
		}

		private void Window_StateChanged(object sender, EventArgs e)
		{
			ShowInTaskbar = WindowState == WindowState.Minimized && Visibility == Visibility.Visible;
		}

		private void _refreshButton_Click(object sender, RoutedEventArgs e)
		{
			_processMonitor.Refresh();
		}

		private void _hideButton_Click(object sender, RoutedEventArgs e)
		{
			_processMonitor.ShowStatus = false;
		}

		/// <summary>
		/// Re-enabling immediately re-evaluates the current active count, so a count of zero starts
		/// a new check at once.
		/// </summary>
		private void _enableAutoExitCB_Checked(object sender, RoutedEventArgs e)
		{
			if (!_initialized)
				return;

			_autoExitEnabled = true;
			OnActiveProcessCountChanged(_processMonitor.ActiveProcessCount);
		}

		/// <summary>
		/// Only clears the flag; a running check notices it, reports that auto-exit is disabled,
		/// and does not close.
		/// </summary>
		private void _enableAutoExitCB_Unchecked(object sender, RoutedEventArgs e)
		{
			if (!_initialized)
				return;

			_autoExitEnabled = false;
		}

		private void _stopSiclButton_Click(object sender, RoutedEventArgs e)
		{
			_processMonitor.SetSiclToState(SiclLanDStatusEnum.Stopped);
		}

		private void _startSiclButton_Click(object sender, RoutedEventArgs e)
		{
			_processMonitor.SetSiclToState(SiclLanDStatusEnum.Started);
		}

		/// <summary>
		/// Replays the current process count into the monitor so it re-evaluates its state.
		/// </summary>
		private void _syncSiclButton_Click(object sender, RoutedEventArgs e)
		{
			// Forces an evaluation of current state ...
			_processMonitor.OnXsaProcessCountChanged(_processMonitor.XsaProcessCount);
		}

		private void _forceSiclKillCB_Checked(object sender, RoutedEventArgs e)
		{
			_processMonitor.ForceSiclLanDKill = true;
		}

		private void _forceSiclKillCB_Unchecked(object sender, RoutedEventArgs e)
		{
			_processMonitor.ForceSiclLanDKill = false;
		}

		/// <summary>
		/// Maps the selected index to a TraceLevel, applies it if it changed, then writes the
		/// switch's level back to the combobox so the box shows the effective level; the guard
		/// absorbs the event that write raises.
		/// </summary>
		private void _debugVerbosity_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!_initialized)
				return;

			if (_changeInProcess)
				return;
			_changeInProcess = true;

			// Initializer items inserted into combobox do cause triggering - but at a point where _debugVerbosity is not safe to do stuff to?
			TraceLevel dbgLevel = _debugSwitch.Level;
			try
			{
				dbgLevel = (TraceLevel)_debugVerbosity.SelectedIndex;
			}
			catch { }
			if (_debugSwitch.Level != dbgLevel)
				_debugSwitch.Level = dbgLevel;

			// Slam back to saved state if something odd happened ...
			_debugVerbosity.SelectedIndex = (int)_debugSwitch.Level;
			_changeInProcess = false;
		}

		/// <summary>
		/// The name box is disabled while file logging is on, so the file name can be edited only
		/// while logging is off.
		/// </summary>
		private void _logToFile_Checked(object sender, RoutedEventArgs e)
		{
			if (!_initialized)
				return;

			var diagData = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
			if (diagData == null)
				return;

			if (_changeInProcess)
				return;
			_changeInProcess = true;

			diagData.LogToFile = _logToFile.IsChecked == true;
			_logFileName.IsEnabled = !diagData.LogToFile;

			_changeInProcess = false;
		}

		private void _logToFile_Unchecked(object sender, RoutedEventArgs e)
		{
			if (!_initialized)
				return;

			var diagData = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
			if (diagData == null)
				return;

			if (_changeInProcess)
				return;
			_changeInProcess = true;

			diagData.LogToFile = false;
			_logFileName.IsEnabled = !diagData.LogToFile;

			_changeInProcess = false;
		}

		/// <summary>
		/// The trimmed text is checked for invalid path characters, then its last segment for
		/// invalid file name characters, and then made absolute (for example, "log.txt" resolves
		/// against the current directory). On error a status message is posted and the box reverts
		/// to the stored name; blank text clears the name to null.
		/// </summary>
		private void _logFileName_LostFocus(object sender, RoutedEventArgs e)
		{
			if (!_initialized)
				return;

			var diagData = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
			if (diagData == null)
				return;

			if (_changeInProcess)
				return;
			_changeInProcess = true;

			string newFileName = _logFileName.Text.Trim();
			if (!string.IsNullOrWhiteSpace(newFileName))
			{
				try
				{
					foreach (char invalidPathChar in Path.GetInvalidPathChars())
						if (newFileName.Contains(invalidPathChar))
							throw new ArgumentException(string.Format("'{0}' is an invalid file name character", invalidPathChar));
					string justFile = Path.GetFileName(newFileName);
					foreach (char invalidFileNameChar in Path.GetInvalidFileNameChars())
						if (justFile.Contains(invalidFileNameChar))
							throw new ArgumentException(string.Format("'{0}' is an invalid file name character", invalidFileNameChar));

					diagData.LogFileName = System.IO.Path.GetFullPath(newFileName);
				}
				catch (Exception ex)
				{
					StatusHandler.PostStatusMessage(string.Format("{0} setting log file name: {1}", ex.GetType().Name, ex.Message));
				}
			}
			else
				diagData.LogFileName = null;

			_logFileName.Text = diagData.LogFileName;

			_changeInProcess = false;
		}

		/// <summary>
		/// Shows the stored name, selected, so typing replaces it.
		/// </summary>
		private void _logFileName_GotFocus(object sender, RoutedEventArgs e)
		{
			if (!_initialized)
				return;

			var diagData = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
			if (diagData == null)
				return;

			if (_changeInProcess)
				return;
			_changeInProcess = true;

			_logFileName.Text = diagData.LogFileName;
			_logFileName.SelectAll();

			_changeInProcess = false;
		}

		/// <summary>
		/// Enter commits the name as if focus were lost; the null event args are not used by that
		/// handler.
		/// </summary>
		private void _logFileName_KeyDown(object sender, KeyEventArgs e)
		{
			if (!_initialized)
				return;

			if (e.Key == Key.Return)
				_logFileName_LostFocus(this, null);

		}

		/// <summary>
		/// Ignored unless the diagnostics provider is an ICSDiagRuntimeData.
		/// </summary>
		private void _logToEventLog_Checked(object sender, RoutedEventArgs e)
		{
			if (!_initialized)
				return;

			var icsDiagData = InstrumentServiceProvider.GetService<IDiagRuntimeData>() as ICSDiagRuntimeData;
			if (icsDiagData == null)
				return;

			if (_changeInProcess)
				return;
			_changeInProcess = true;

			icsDiagData.LogToWindowEventLog = true;

			_changeInProcess = false;
		}

		private void _logToEventLog_Unchecked(object sender, RoutedEventArgs e)
		{
			if (!_initialized)
				return;

			var icsDiagData = InstrumentServiceProvider.GetService<IDiagRuntimeData>() as ICSDiagRuntimeData;
			if (icsDiagData == null)
				return;

			if (_changeInProcess)
				return;
			_changeInProcess = true;

			icsDiagData.LogToWindowEventLog = false;

			_changeInProcess = false;
		}

		private void _closeXSAsButton_Click(object sender, RoutedEventArgs e)
		{
			_processMonitor.SilentlyCloseAllxSAs();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
		}

		#region IDebugNamed Members

		public string DebugName
		{
			get { return this.GetType().Name; }
		}

		#endregion
		/// <summary>
		/// asynchronous poke to shut down gracefully ...
		/// </summary>
		public void ExitRequested()
		{
			// The work runs on a thread-pool task, so the remote caller returns at once.
			Task.Factory.StartNew(() =>
			{
				DiagStatsUtils.DebugReportStatus(TraceLevel.Off, this, "ExitRequested() setting up quick auto-exit state");
		
				// With 0.1 s, the next auto-exit check ends after its first one-second pass.
				_autoExitWait = .1;	// xSA closed ... quick auto-exit allowed at some later point ...

				// Auto-exit is re-enabled only when no exit or check is under way; the checkbox
				// update is sent to the UI thread.
				if (!_exiting && !_autoExitCheckInProcess)
				{
					if (!_autoExitEnabled)
					{
						_autoExitEnabled = true;
						Dispatcher.BeginInvoke(new EmptyDelegate(RefreshEnableAutoExitCB));
					}
				}

				if (_processMonitor != null)
				{
					// This does not start a check itself; a check begins only if the refresh leads
					// the monitor to raise ActiveCountChanged with zero.
					_processMonitor.ProcessStatusRefreshRate = 1000; //quickly acknowledge xSA is closed ... that tells us we can graceperiod exit ...

					// Force this on quicker ...
					_processMonitor.Refresh();
				}
			});
		}

		private void RefreshEnableAutoExitCB()
		{
			_enableAutoExitCB.IsChecked = _autoExitEnabled;
		}

		/// <summary>
		/// Publishes the shim under the interface's full type name as its remoting URI, so callers
		/// can reach ExitRequested; failures are reported, not thrown.
		/// </summary>
		private void CreateRemotingServices()
		{
			try
			{
				RemotingServices.Marshal(_exitRequestedShim, typeof(IxSystemTrayExit).ToString());
				DiagStatsUtils.DebugReportStatus(TraceLevel.Off, this, "InstCommonServices remoting services for IxSystemTrayExit now availble");

			}
			catch (Exception ex)
			{
				ReportException("InstCommonServices::CreateRemotingServices for IxSystemTrayExit", ex);
			}
		}

		/// <summary>
		/// Can be called repeatedly: once the shim is disconnected and nulled, later calls return
		/// at once.
		/// </summary>
		private void Disconnect()
		{
			if (_exitRequestedShim == null)
				return;
			
			try
			{
				RemotingServices.Disconnect(_exitRequestedShim);
				DiagStatsUtils.DebugReportStatus(TraceLevel.Off, this, "InstCommonServices remoting services for IxSystemTrayExit now disconnected");
			}
			catch (Exception ex)
			{
				ReportException("InstCommonServices::Disconnect for IxSystemTrayExit", ex);
			}

			_exitRequestedShim = null;
		}

		/// <summary>
		/// Writes "type context: message" to Trace and publishes the exception; if logging itself
		/// throws, a second trace line records that failure instead.
		/// </summary>
		private void ReportException(string context, Exception ex)
		{
			string msg = "Could not construct error message";
			try
			{
				msg = string.Format("{0} {1}: {2}", ex.GetType().Name, context, ex.Message);
				Trace.WriteLine(msg);
				MessageLogger.Instance.PublishException(context, ex);
			}
			catch (Exception secondEx)
			{
				string extended = string.Format("Failed to write to message log, {0}: {1}", secondEx.GetType().Name, secondEx.Message);
				Trace.WriteLine(extended);
			}
		}


		/// <summary>
		///  True to to enable Debug statements, see "Debug Switches" in Instrument Properties to control output channels enabled
		///  TraceInfo sets this.Visibility = Visibility.Visible, which disables auto-exit...
		/// </summary>
		private static TraceSwitch _debugSwitch = new DiagTraceSwitch("InstCommonServices", "Control debug output from the InstCommonServices application");

		/// <summary>
		/// Exposed through AccessExceptionSwitch; the switch name is used as written.
		/// </summary>
		private static TraceSwitch _accessExceptionSwitch = new TraceSwitch("AcessExceptions", "Control debug output from InstCommonServices about Access Exceptions");

		// used to control debug feature UI presentation ...
		internal static TraceSwitch DebugSwitch { get { return _debugSwitch; }  }
		internal static TraceSwitch AccessExceptionSwitch { get { return _accessExceptionSwitch; } }
	}
}
