/*
 * Wraps an IInstCommonServices implementation and forwards each interface call to it, first
 * passing a description of the call to DebugReport. WaitForSiclReady also reports its result and
 * how long the forwarded call took. StartupComplete is read by casting the same wrapped object to
 * ICommonServiceStartupComplete, so that object must implement both interfaces.
 */
using Agilent.SA.InstInterfaces;

namespace Agilent.SA.InstCommonServices
{
    public class InstCommonServicesShim : ShimBase, IInstCommonServices, ICommonServiceStartupComplete
    {
        private IInstCommonServices _implementation;

        public InstCommonServicesShim(IInstCommonServices implementation)
        {
            _implementation = implementation;
        }


        
        #region ICommonServiceStartupComplete implementation

        public bool StartupComplete {
            get {
                return (_implementation as ICommonServiceStartupComplete).StartupComplete;
            }
        }
        #endregion // ICommonServiceStartupComplete implementation





        #region IInstCommonServices implementation

        public void AnnounceXsaStart(int procId, string procConfigName)
        {
            DebugReport("AnnounceXsaStart", procId, procConfigName);
            _implementation.AnnounceXsaStart(procId, procConfigName);
        }

        public void AnnounceXsaExiting(int procId, string procConfigName)
        {
            DebugReport("AnnounceXsaExiting", procId, procConfigName);
            _implementation.AnnounceXsaExiting(procId, procConfigName);
        }

        public void RegisterMdnsMediatorServices(int procId, string procConfigName, int services, int scpiTelnetPort)
        {
            // The report carries the configuration name, the services value and the port; the
            // process id is forwarded but not reported.
            DebugReport("RegisterMdnsMediatorServices", procConfigName, string.Format("services={0}, telnet={1}", services, scpiTelnetPort));
            _implementation.RegisterMdnsMediatorServices(procId, procConfigName, services, scpiTelnetPort);
        }

        public void ForceExitIfRequired(int procId, string procName, int gracePeriod)
        {
            // Built as one sentence so the report shows the caller's id, name and grace period
            // together before forwarding.
            var debugInfo = string.Format("Received ForceExitIfRequired from PID {0}, name '{1}' with grace period {2} ms", procId, procName, gracePeriod);
            DebugReport(debugInfo);

            _implementation.ForceExitIfRequired(procId, procName, gracePeriod);
        }

        public bool ShowStatus {
            get {
                return _implementation.ShowStatus;
            }
            set {
                // Only an actual change is reported and forwarded; setting the current value does
                // nothing.
                if (value != _implementation.ShowStatus) {
                    DebugReport(string.Format("Changing ShowStatus value to {0}", value));
                    _implementation.ShowStatus = value;
                }
            }
        }

        public bool WaitForSiclReady(int timeout)
        {
            // Wall-clock start for the elapsed seconds reported below with one decimal, e.g. 2.345
            // s shows as "2.3".
            System.DateTime startTime = System.DateTime.Now;
            DebugReport(string.Format("WaitForSiclReady() starting with timeout = {0} ms", timeout));
            var result = _implementation.WaitForSiclReady(timeout);
            DebugReport(string.Format("WaitForSiclReady() returning {0} after {1} seconds", result, (System.DateTime.Now - startTime).TotalSeconds.ToString("#,##0.0")));
            return result;
        }
        #endregion // IInstCommonServices implementation

    }
}
