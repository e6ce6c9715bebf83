/*
 * Runs a single-instance WPF application that hosts the common services. On startup it refuses to
 * run beside another instance; otherwise it registers diagnostic statistics as a service, adds an
 * access key if absent and opens a server channel, retrying on other ports. The main window
 * reports itself through SetInstCommonMainWindow so the app can watch its Closed event. Shutdown
 * may arrive through OnSessionEnding, OnExit or both, so DoAppCleanup runs once, and the
 * diagnostic statistics are disposed by whichever of DoAppCleanup and MainWindow_Closed runs
 * second.
 */
using System;
using System.Collections.Generic;
using Keysight.SA.Ccl.Extensions;
using System.Windows;
using System.Threading;
using System.Diagnostics;
using Keysight.Ccl.Api.UI.Scpi;

using Agilent.Sa.SystemBase;
using System.Collections;

using Agilent.SA.Utils;
using Agilent.SA.InstInterfaces;
using Agilent.SA.InternalRPC;
using Agilent.SA.SystemInternal;
using MessageLogger = Agilent.SA.SystemInternal.MessageLogger;

namespace Agilent.SA.InstCommonServices
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : System.Windows.Application, IDebugNamed
	{
		/// <summary>
		/// Set by the first DoAppCleanup call; it makes later calls return at once and tells
		/// MainWindow_Closed that it must dispose the diagnostic statistics itself.
		/// </summary>
		private bool _appExiting;

        /// <summary>
        /// Created for every instance but registered as IDiagRuntimeData only by the first; set to
        /// null once disposed so it is disposed at most once.
        /// </summary>
        private ICSDiagRuntimeData _diagStats = new ICSDiagRuntimeData();
        private InstCommonMainWindow _mainWindow;

		private static bool _firstInstance = false;
        /// <summary>
        /// Only set for the instance that passed the single-instance check, so
        /// SetInstCommonMainWindow does nothing in a second instance.
        /// </summary>
        private static App _appInstance = null;
        /// <summary>
        /// Starting port for the server channel; it is replaced after each failed registration
        /// except the last, so it ends as the last port tried.
        /// </summary>
        private static int _servicesPort = 3573;

		internal static bool FirstInstance { get { return _firstInstance; } }

		// =============================================================
		// XAML app events
		protected override void OnStartup(StartupEventArgs e)
		{
			// Hooked before anything else so failures in the rest of startup are also logged.
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(DomainUnhandledExceptionCatcher);

            // Drawn before the instance check, but used only as an argument to AddKey below.
            int ixran = KeyMangler.GenericRandomSequence.Next();

            // only permit one instance of this application to run at a time
			if (SingleApplication.IsAlreadyRunning() == true)
			{
				string msg = "InstCommonServices: an instance is already running and only one is allowed at a time";
				MessageLogger.Instance.PublishData(msg, EventLogEntryType.Warning);
				Trace.WriteLine(msg);

                // base.OnStartup still runs below; none of the first-instance state is set, so
                // DoAppCleanup later skips the single-instance release.
                Shutdown();
			}
			else
			{
				_firstInstance = true;
				_appInstance = this;

				InstrumentServiceProvider.AddService<IDiagRuntimeData>(_diagStats);

				if (Agilent.SA.InstCommonServices.ChallengeCodeEntry.KeyExists("InstCommonAccessKey") == false)
				{
					Agilent.SA.InstCommonServices.ChallengeCodeEntry.AddKey("InstCommonAccessKey", ixran, MangledKeyConstants.Key3_HI, MangledKeyConstants.Key3_BF);
				}

				CreateInstCommonServicesPort();
			}

			base.OnStartup(e);
		}

		private void DomainUnhandledExceptionCatcher(Object sender, UnhandledExceptionEventArgs e)
		{
			Exception ex = (Exception)e.ExceptionObject;
			// Logging is wrapped so a failure in the message logger does not throw from inside the
			// handler; the fallback writes only to trace.
			try
			{
				string errMsg = String.Format("{0} caught by DomainUnhandledExceptionCatcher: {1}", ex.GetType().Name, ex.Message) +
						Environment.NewLine + "[Stack Trace]" + Environment.NewLine + ex.StackTrace.ToString();
				Trace.WriteLine(errMsg);

				MessageLogger.Instance.PublishException("Exception caught by DomainUnhandledExceptionCatcher", ex);
            }
            catch (Exception exx)
			{
				string errMsg = String.Format("DomainUnhandledExceptionCatcher failed to write to message log, {0}: {1}",
						exx.GetType().Name, exx.Message);
				Trace.WriteLine(errMsg);
            }
		}

		internal static void SetInstCommonMainWindow(InstCommonMainWindow mainWindow)
		{
			// Returns without effect when no instance passed the startup check.
			if (_appInstance == null)
				return;

			_appInstance._mainWindow = mainWindow;
			if (mainWindow != null)
				mainWindow.Closed += new EventHandler(_appInstance.MainWindow_Closed);
		}
		
		protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
		{
			MessageLogger.Instance.PublishData(string.Format("InstCommonServices received OnSessionEnding({0})",
					e.ReasonSessionEnding), EventLogEntryType.Information);

			DiagRuntimeIntervalTimer timeit = new DiagRuntimeIntervalTimer("OnSessionEnding()",
					DiagRuntimeCategory.Application, TraceLevel.Info, e.ReasonSessionEnding.ToString());

			// the onsessionEnding and onShutdown events don't allow for shutting down anything other than the Windows
			if (_mainWindow != null && !_mainWindow.IsSessionEnding)
			{
				// The window is marked before it is closed; errors from Close are swallowed so the
				// cleanup below still runs.
				_mainWindow.SetSessionEnding();
				if (!_mainWindow.IsCloseInProcess)
				{
					try {_mainWindow.Close();}  catch {}
				}
			}

			// Called here as well as in OnExit because their order is not fixed; the _appExiting
			// guard makes the second call return at once.
			DoAppCleanup();
			timeit.Stop();

			base.OnSessionEnding(e);
		}

		protected override void OnExit(ExitEventArgs e)
		{
			DoAppCleanup();
			base.OnExit(e);
		}

        /// <summary>
        /// OnSessionEnding and OnExit may be called in different sequences, so use this as needed
        /// Only the first-started instance will clean up diag stats, single-instance resources
        /// </summary>
		private void DoAppCleanup()
		{
			if (_appExiting)
				return;
			_appExiting = true;

			// Built before disposal so the logged text reflects whether the window had closed when
			// cleanup began.
			string msg = String.Format(", MainWindow {0}", _mainWindow == null ? "has closed" : "not yet closed");
			if (_firstInstance)
			{   // we are the first instance running; do cleanup
				DiagStatsUtils.DebugReportStatus(TraceLevel.Off, this, "DoAppCleanup()", "InstCommonServices is exiting" + msg);
				MessageLogger.Instance.PublishData("InstCommonServices is exiting", EventLogEntryType.Information);
                SingleApplication.ReleaseSingleInstance();
			}
			// If the window is still open, disposal is left to MainWindow_Closed, which checks
			// _appExiting.
			if (_diagStats != null && _mainWindow == null)
			{   // only clean up when the main window has already closed
				_diagStats.Dispose();
				_diagStats = null;
			}

			Trace.WriteLine("DoAppCleanup() done" + msg, DebugCategory);
            if (InstCommonMainWindow.DebugSwitch.TraceInfo == true)
            {
                MessageLogger.Instance.PublishData(DebugCategory + ".DoAppCleanup() done", EventLogEntryType.Information);
            }
        }

		private void MainWindow_Closed(object sender, EventArgs e)
		{
			if (_mainWindow != null)
				_mainWindow.Closed -= new EventHandler(MainWindow_Closed);
			// Clearing the field lets a later DoAppCleanup dispose the diagnostic statistics.
			_mainWindow = null;

			if (_diagStats != null)
			{
				DiagStatsUtils.DebugReportStatus(TraceLevel.Off, this, "MainWindow_Closed() received",
						String.Format("App.OnExit() received = {0}", _appExiting));
				// True only when DoAppCleanup ran while the window was still open and so left
				// disposal to this handler.
				if (_appExiting)
				{
					_diagStats.Dispose();
					_diagStats = null;
				}
			}
			string s = "MainWindow_Closed() done _appExiting=" + _appExiting.ToString();
			Trace.WriteLine(s, DebugCategory);
            if (InstCommonMainWindow.DebugSwitch.TraceInfo == true)
            {
                MessageLogger.Instance.PublishData(DebugCategory + "." + s, EventLogEntryType.Information);
            }
        }

		// only one channel at a time is needed, since all iceinterface clients in the *local* application
		// will connect to a server in another instance--another application--on the same machine
        private void CreateInstCommonServicesPort()
        {
            int iRetries = 0;
            bool bCreated = false;
            // If all five attempts fail, there are four two-second waits, about eight seconds, and
            // the message reports 5 attempts with the port of the fifth try.
            while (bCreated == false && iRetries < 5)
            {
                iRetries++;
                try
                {
                    xSAChannel.RegisterIpv4Ipv6ServerChannels("xSACommonServices", _servicesPort);
                    // Reached only when registration did not throw, which also ends the loop.
                    bCreated = true;
                }
                catch (Exception ex)
                {
                    MessageLogger.Instance.PublishData("Unable to Register Channel " + _servicesPort.ToString(), EventLogEntryType.Error);
                    MessageLogger.Instance.PublishException(ex);
                    if (iRetries < 5)
                    {   // try another port, except after the last attempt, so that the port reported below is the one tried
                        Thread.Sleep(2000);
                        _servicesPort = PortUtil.GetNextAvailablePort(0);
                    }
                }
            }

			string s = null;
			EventLogEntryType evtType = EventLogEntryType.Information;
			// iRetries equals the number of attempts made, so the failure message reports them
			// exactly.
			if (bCreated == false)
			{
				s = "Unable to register channel " + _servicesPort.ToString() +" after " + iRetries + " attempts";
				evtType = EventLogEntryType.Error;
			}
			else
			{
				s = "registered channel " + _servicesPort.ToString() + " for communications";
			}

			MessageLogger.Instance.PublishData("InstCommonServices is starting, " + s, evtType);
            DiagStatsUtils.DebugReportStatus(TraceLevel.Off, this, "CreateInstCommonServicesPort()", string.Format("port {0} {1}", _servicesPort, bCreated ? "created" : "creation failed"));
        }

		// IDebugNamed
		public string DebugName { get { return this.GetType().FullName; } }

		private string DebugCategory
		{
			// Prefixes the managed thread id, giving for example "#1:
			// Agilent.SA.InstCommonServices.App" on thread 1 when the runtime type is App.
			get { return "#" + Thread.CurrentThread.ManagedThreadId.ToString() + ": " + DebugName; }
		}
	}
}
