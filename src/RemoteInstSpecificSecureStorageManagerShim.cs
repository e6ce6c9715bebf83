/*
 * Exposes a secure-storage service to remote clients as a marshal-by-reference shim, logging each
 * call with the caller's config name. Reads, flush requests and status properties pass straight
 * through without authentication. Saving a section requires an authentication code obtained
 * through the inherited challenge and response methods.
 */
using Agilent.SA.InstInterfaces;
using Agilent.SA.SystemInternal;

namespace Agilent.SA.InstCommonServices
{
    public sealed class RemoteInstSpecificSecureStorageManagerShim : AuthenticateShimBase, IRemoteInstSpecificSecureStorageManager
    {
        private IInstSpecificSecureStorageService _implementation;

        public RemoteInstSpecificSecureStorageManagerShim(IInstSpecificSecureStorageService implementation)
        {
            _implementation = implementation;
        }

        public InstSpecificSecureStorageSection GetSection(string procConfigName, string name)
        {
            // No authentication is checked for reads; the section comes straight from the service.
            InstSpecificSecureStorageSection result = _implementation.GetSection(name);

            string details = "returning section " + result;
            DebugReport("GetSection", procConfigName, details);

            return result;
        }

        public bool SaveSection(string procConfigName, string authenticationCode, InstSpecificSecureStorageSection section)
        {
            // A null section or a code that fails validation returns false before storage is
            // touched. Only after both checks is the save delegated and its result returned.
            if (section == null)
            {
                return false;
            }

            // this authentication code is sent from the client
            if (!CheckAuthenticationCode("SaveSection", procConfigName, authenticationCode))
            {
                string message = string.Format("Failed to authenticate code {0}, ignoring save of section '{1}'", authenticationCode, section.SectionName);
                DebugReport("SaveSection", procConfigName, message);
                return false;
            }

            DebugReport("SaveSection", procConfigName, string.Format("saving section {0}", section));
            return _implementation.SaveSection(section);
        }

        public void RequestFlushtoSecureStorage(string procConfigName)
        {
            // The flush is forwarded only when the service reports it is needed, and both outcomes
            // are logged.
            if (_implementation.RequiresFlush)
            {
                DebugReport("RequestFlushtoSecureStorage", procConfigName, "invoking flush()");
                _implementation.RequestFlushtoSecureStorage();
            }
            else
            {
                DebugReport("RequestFlushtoSecureStorage", procConfigName, "flush() not needed");
            }
        }

        public int SecureStorageRemainingBytes
        {
            get
            {
                // Read from the service on every access; the shim caches nothing.
                return _implementation.SSRemainingBytes;
            }
        }

        public bool RequiresFlush
        {
            get
            {
                return _implementation.RequiresFlush;
            }
        }

        /// <summary>
        /// If false, clients should wait to retrieve details
        /// </summary>
        public bool StartupComplete
        {
            get
            {
                return _implementation.StartupComplete;
            }
        }

    }
}
