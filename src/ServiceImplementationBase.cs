/*
 * Base for services that publish a remoting shim and finish initialization in the background. The
 * constructor asks the derived class for its shim, optionally marshals it under the remoting
 * interface's type name, and starts a task that waits StartUpDelayMS before calling
 * DoInitialization. The event set afterwards lets WaitForInitialization callers block until that
 * attempt ends. Dispose disconnects the shim and runs the once-only hook on the first call, and
 * runs the every-call hook on every call.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Agilent.SA.InstInterfaces;
using Agilent.SA.SystemInternal;

namespace Agilent.SA.InstCommonServices
{
    internal abstract class ServiceImplementationBase<T> : PropertyChangedBase, ICommonServiceStartupComplete, IDisposable where T : AuthenticateShimBase
    {
        protected bool _disposed = false;
        protected bool _startupComplete = false;

        ManualResetEvent _initialized = new ManualResetEvent(false);
        protected object _stateLock = new object();

        /// <summary>
        /// Delay before DoInitialization, in milliseconds. It is static, so a change applies to
        /// every service constructed afterwards.
        /// </summary>
        internal static int StartUpDelayMS = 1500;

        T _remoteShim;
        bool _doRemoting;

        [System.Security.Permissions.StrongNameIdentityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010009cc3ab8c381230f123e1f483d3ac8483ab6755f7da0b0567f88450ff10cb8bc9f77a7755c624ce3a0d7298ce6abe2b63e0f2a05b6fbeaa719850978599f0c3d9854e51ddd8d91c954db1eae2c3a172f8598e4f7c91ac36b55619a0dabdd3c2615e93e98306634960d5fe11d09e0c7658a82f6c7423988896c6990b4e1cbdaa8")]
        protected ServiceImplementationBase(bool doRemoting)
        {
            _doRemoting = doRemoting;
            // CreateRemoteShim, and RemotingInterfaceType inside CreateRemotingServices, are
            // called from the base constructor before the derived constructor body has run.
            // Implementations can rely only on state set by field initializers.
            _remoteShim = CreateRemoteShim();

            CreateRemotingServices();

            Task.Factory.StartNew(
                () =>
                {
                    try
                    {
                        Thread.Sleep(StartUpDelayMS);
                        DoInitialization();

                    }
                    catch (Exception e)
                    {
                        DiagStatsUtils.DebugReportStatus(System.Diagnostics.TraceLevel.Error, this, GetType().Name + " initialization", string.Format("{0}: {1}", e.GetType().Name, e.Message));
                    }
                    // Set after both success and failure, so waiters are not left blocked by an
                    // initialization exception.
                    _initialized.Set();
                });
        }

        /// <summary>
        /// Returns true once initialization has finished, successfully or not, and false on
        /// timeout. The default int.MaxValue milliseconds is about 24.8 days rather than infinite.
        /// </summary>
        internal bool WaitForInitialization(int timeoutMs = int.MaxValue)
        {
            return _initialized.WaitOne(timeoutMs);
        }

        protected abstract void DoInitialization();
        protected abstract T CreateRemoteShim();
        protected abstract Type RemotingInterfaceType { get; }

        internal T RemoteShim { get { return _remoteShim; } }

        private void CreateRemotingServices()
        {
            if (!_doRemoting)
            {
                return;
            }

            try
            {
                // The object URI is the interface type's full name, which is the string remote
                // clients must use to reach this shim.
                System.Runtime.Remoting.RemotingServices.Marshal(_remoteShim, RemotingInterfaceType.ToString());
                if (InstCommonMainWindow.DebugSwitch.TraceWarning)
                {
                    MessageLogger.Instance.PublishData(string.Format("InstCommonServices remoting services for {0} now availble", RemotingInterfaceType.ToString()), System.Diagnostics.EventLogEntryType.Information);
                }
            }
            catch (System.Exception e)
            {
                MessageLogger.Instance.PublishException(this.GetType().Name + "::CreateRemotingServices", e);
            }
        }

        private void Disconnect()
        {
            if (!_doRemoting)
            {
                return;
            }

            try
            {
                // After disconnecting, the shim no longer receives remote calls.
                System.Runtime.Remoting.RemotingServices.Disconnect(_remoteShim);
                if (InstCommonMainWindow.DebugSwitch.TraceWarning)
                {
                    MessageLogger.Instance.PublishData(string.Format("InstCommonServices remoting services for {0} disconnected", RemotingInterfaceType.ToString()), System.Diagnostics.EventLogEntryType.Information);
                }
            }
            catch (System.Exception e)
            {
                MessageLogger.Instance.PublishException(this.GetType().Name + "::Disconnect", e);
            }
        }

        public void Dispose()
        {
            var timer = DiagStatsUtils.ConditionallyCreateDiagTimer(TraceLevel.Verbose, this, "Dispose() _disposed = " + (_disposed ? "Y" : "N"));
            // Later calls skip the disconnect and the once-only hook but still run DoEveryDispose.
            if (!_disposed)
            {
                _disposed = true;
                DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "Dispose()", "disconnecting and flushing");

                Disconnect();

                DoOnceOnDispose();
            }
            DoEveryDispose();

            if (timer != null)
            {
                timer.Stop();
            }
        }

        protected virtual void DoEveryDispose()
        {
            // Hook for specialzations 
        }

        protected virtual void DoOnceOnDispose()
        {
            // Hook for specialzations 
        }

        /// <summary>
        /// Determines whether clients should wait on calling functions that depend on the service having successfully initialized
        /// </summary>
        public bool StartupComplete
        {
            get
            {
                // Only derived classes can make this true; the base never sets _startupComplete,
                // and it is separate from the initialization event.
                return _startupComplete;
            }
        }
    }
}
