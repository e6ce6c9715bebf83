using Keysight.Ccl.Api.Lxi;

namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    ///  Rehomed shim for Keysight.Ccl.Api.Lxi.MdnsMediator in case of 64-bit OS with 32-bit XSAs, and in case IIP doesn't provide the 32-bit mDNS DLLs.
    /// </summary>
    public static class MdnsMediatorShim {

        public static MdnsMediator Instance {
            get {
                lock (_stateLock) {
                    // After Dispose, the next read fetches MdnsMediator.Instance again.
                    if (_instance == null) {
                        _instance = MdnsMediator.Instance;
                    }

                    return _instance;
                }
            }
        }

        public static void Dispose() {
            MdnsMediator instanceToDispose = null;
            lock (_stateLock) {
                // Take and clear the field under the lock, then dispose outside it, so Instance
                // readers never wait on Dispose and a repeated Dispose finds null and does
                // nothing.
                instanceToDispose = _instance;
                _instance = null;
            }

            if (instanceToDispose != null) {
                try {
                    instanceToDispose.Dispose();
                }
                catch {
                    // don't care
                }
            }
        }

        #region Yuck

        private static object _stateLock = new object();

        private static MdnsMediator _instance = null;

        #endregion
    }
}
