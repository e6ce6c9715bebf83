using Agilent.SA.InstInterfaces;

namespace Agilent.SA.InstCommonServices
{
    public class InstCommonServicesShim : ShimBase, IInstCommonServices, ICommonServiceStartupComplete
    {
        private IInstCommonServices _implemenation;

        public InstCommonServicesShim(IInstCommonServices implementation)
        {
            _implemenation = implementation;
        }


        
        #region ICommonServiceStartupComplete implementation

        public bool StartupComplete {
            get {
                var result = (_implemenation as ICommonServiceStartupComplete).StartupComplete;
                return result;
            }
        }
        #endregion // ICommonServiceStartupComplete implementation





        #region IInstCommonServices implementation

        public void AnnounceXsaStart(int procId, string procConfigName)
        {
            DebugReport("AnnounceXsaStart", procId, procConfigName);
            _implemenation.AnnounceXsaStart(procId, procConfigName);
        }

        public void AnnounceXsaExiting(int procId, string procConfigName)
        {
            DebugReport("AnnounceXsaExiting", procId, procConfigName);
            _implemenation.AnnounceXsaExiting(procId, procConfigName);
        }

        public void RegisterMdnsMediatorServices(int procId, string procConfigName, int services, int scpiTelnetPort)
        {
            DebugReport("RegisterMdnsMediatorServices", procConfigName, string.Format("services={0}, telnet={1}", services, scpiTelnetPort));
            _implemenation.RegisterMdnsMediatorServices(procId, procConfigName, services, scpiTelnetPort);
        }

        public void ForceExitIfRequired(int procId, string procName, int gracePeriod)
        {
            var debugInfo = string.Format("Received ForceExitIfRequired from PID {0}, name '{1}' with grace period {2} ms", procId, procName, gracePeriod);
            DebugReport(debugInfo);

            _implemenation.ForceExitIfRequired(procId, procName, gracePeriod);
        }

        public bool ShowStatus {
            get {
                var value = _implemenation.ShowStatus;
                return value;
            }
            set {
                if (value != _implemenation.ShowStatus) {
                    DebugReport(string.Format("Changing ShowStatus value to {0}", value));
                    _implemenation.ShowStatus = value;
                }
            }
        }

        public bool WaitForSiclReady(int timeout)
        {
            System.DateTime startTime = System.DateTime.Now;
            DebugReport(string.Format("WaitForSiclReady() starting with timeout = {0} ms", timeout));
            var result = _implemenation.WaitForSiclReady(timeout);
            DebugReport(string.Format("WaitForSiclReady() returning {0} after {1} seconds", result, (System.DateTime.Now - startTime).TotalSeconds.ToString("#,##0.0")));
            return result;
        }
        #endregion // IInstCommonServices implementation

    }
}
