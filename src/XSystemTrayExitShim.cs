using System.Windows;

namespace Agilent.SA.InstCommonServices
{
    public class XSystemTrayExitShim : ShimBase, Agilent.SA.WindowsAPI.IxSystemTrayExit
    {
        private Agilent.SA.WindowsAPI.IxSystemTrayExit _implementation;

        /// <summary>
        /// This class will forward messages from the service implementation to a local
        /// actor in the appdomain of the consumer/user.
        /// </summary>
        /// <param name="implementation">Implementation to forward to.</param>
        public XSystemTrayExitShim(Agilent.SA.WindowsAPI.IxSystemTrayExit implementation)
        {
            // A null implementation is stored as given and only shows up as a
            // NullReferenceException once ExitRequested is called.
            _implementation = implementation;
        }

        #region Agilent.SA.WindowsAPI.IXSystemTray members

        /// <summary>
        /// this information flows towards the instrument/classes/services implementation, it's
        /// never reported back towards localView, so we never to a nested-shim.
        /// </summary>
        public void ExitRequested()
        {
            // Logged before forwarding, so the request is recorded even if the implementation
            // throws.
            DebugReport("ExitRequested");
            _implementation.ExitRequested();
        }

        #endregion Agilent.SA.WindowsAPI.IXSystemTray members
    }
}
