using System;
using System.Windows.Threading;

namespace Agilent.SA.InstCommonServices
{
    // *******
    // Warning: This class must not reference AntiTamper in any way!
    // Warning: This class must not reference code that does, because AntiTamper
    // will fail and the program will not run when AntiTamper detects those
    // references.
    // *******

    /// <summary>
    /// Provides methods that allow the tester/developer to start/stop/manage
    /// the InstSpecificStorageService without starting up the SCPI process.
    /// Intended only for interactive/manual use by test personnel or developers.
    /// </summary>
    /// <remarks>
    /// Currently this is static because there is never a reason to have
    /// more than one on a system.
    /// </remarks>
    [System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
    public static class InstSpecificStorageServiceTestHarness
    {
        /// <summary>
        /// Null until CreateInstance passes the code check, and set back to null by Dispose.
        /// CreateInstance, RemoteInterface and Dispose touch it only under _stateLock.
        /// </summary>
        private static InstSpecificSecureStorageService _instance = null;

        /// <summary>
        /// Drawn once per process when this type is first used, and handed to
        /// ChallengeCodeEntry.AddKey along with the client-side key parts.
        /// </summary>
        private static int _keyMask = KeyMangler.GenericRandomSequence.Next();
		private static object _stateLock = new object();

        /// <summary>
        /// Create a counter-challenge key pair that allows access
        /// to this harness.
        /// </summary>
        static InstSpecificStorageServiceTestHarness()
        {
            // Each registration is guarded by an existence check. A key or validator already
            // registered under "InstCommonAccessKey" is left as it is, and only the missing pieces
            // are added.
            if (!ChallengeCodeEntry.KeyExists("InstCommonAccessKey"))
            {
                ChallengeCodeEntry.AddKey("InstCommonAccessKey", _keyMask, MangledKeyConstants.Key3_HI, MangledKeyConstants.Key3_BF);
            }
            if (!AuthenticationService.HasKeyEntry("InstCommonAccessKey"))
            {
                AuthenticationService.AddKey("InstCommonAccessKey", MangledKeyConstants.Key3_IF, MangledKeyConstants.Key3_BR);
            }
            if (!AuthenticationService.Instance.HasValidator("InstCommonAccessKey"))
            {
                AuthenticationService.Instance.AddValidator("InstCommonAccessKey", MangledKeyConstants.Key3_IR);
            }

        }

        /// <summary>
        /// Internal access to the service shim.
        /// </summary>
        internal static InstSpecificSecureStorageService Instance { get { return _instance; } }
        
        /// <summary>
        /// Allows the interactive user to start up the secure storage service.
        /// Service remains active until Dispose() is called.
        /// </summary>
        /// <param name="invokerName">String identifier for return challenge code circuit.</param>
        /// <param name="authCode">Lookup code from access code document.</param>
        /// <param name="dispatcher">Dispatcher to be used for any view updates.</param>
        public static void CreateInstance( string invokerName, string authCode, DispatcherObject dispatcher)
        {
            // A failed check returns silently. The caller gets no error and no service is started.
            if (!CheckAuthenticationCode("CreateInstance", invokerName, authCode))
                return;

			lock (_stateLock)
			{
				// Repeated successful calls reuse the running service. A second one is only
				// created after Dispose clears _instance.
				if (_instance == null)
				{
                    _instance = new InstSpecificSecureStorageService(false);
					// With int.MaxValue this blocks while holding _stateLock, so RemoteInterface
					// and Dispose also wait until initialization finishes.
					_instance.WaitForInitialization(int.MaxValue);		// Wait until it goes through Live Flow init
				}
            }
        }

        /// <summary>
        /// Generates challenge code that must be call CreateInstance()
        /// </summary>
        /// <param name="invokerName">String identifier for return challenge code circuit.</param>
        /// <returns>Challenge code to be inserted into AccessCode source document.</returns>
        public static string GetChallengeCode(string invokerName)
        {
            // The same invokerName must later be passed to CreateInstance, together with the code
            // looked up for this challenge.
            return AuthenticationService.Instance.GenerateChallengeCode(invokerName).ToString();
        }

        /// <summary>
        /// Allows access to remote interface by the tester/interactive user.
        /// </summary>
        public static Agilent.SA.InstInterfaces.IRemoteInstSpecificSecureStorageManager RemoteInterface
        {
            get
            {
				lock (_stateLock)
				{
					// Callers get null whenever no service has been started or it has been
					// disposed.
					if (_instance == null)
						return null;

                    return _instance.RemoteShim;
				}
            }
        }

        private static bool CheckAuthenticationCode(string context, string invokerName, string authenticationCode)
        {
            // Re-adds the validator if it is missing at call time, so validation does not depend
            // on the static constructor's registration still being present.
            if (!AuthenticationService.Instance.HasValidator("InstCommonAccessKey"))
            {
                AuthenticationService.Instance.AddValidator("InstCommonAccessKey", MangledKeyConstants.Key3_IR);
            }
            var code = ChallengeCodeEntry.ParseCode(authenticationCode);

            return AuthenticationService.Instance.ValidateAuthorizationCode(invokerName, code, "InstCommonAccessKey");
        }

        #region properties

        public static int StartUpDelayMS
        {
            get { return ServiceImplementationBase<RemoteInstSpecificSecureStorageManagerShim>.StartUpDelayMS; }
            set
            {
                // Negative values are ignored, and the shared delay keeps its previous value.
                if (value >= 0)
                    ServiceImplementationBase<RemoteInstSpecificSecureStorageManagerShim>.StartUpDelayMS = value;
            }
        }

        /// <summary>
        /// Returns the current time interval to be used between lazy-writer flush opportunities.
        /// </summary>
        public static double LazyFlushMinutes
        {
            get
            {
                return InstSpecificSecureStorageService.LazyFlushMinutes;
            }
            set
            {
                // Zero or a negative value restores the default interval instead of being stored.
                // For example, setting 0 yields LazyFlushMinutesDefault.
                InstSpecificSecureStorageService.LazyFlushMinutes = (value > 0) ? value : InstSpecificSecureStorageService.LazyFlushMinutesDefault;
            }
        }


        #endregion properties

        /// <summary>
        /// Clean up unmanaged resources monitored by the server process.
        /// </summary>
        public static void Dispose()
        {
			lock (_stateLock)
			{
				if (_instance != null)
				{
					// Disposed before the field is cleared under the lock. A CreateInstance
					// waiting on the lock then starts a fresh service only after the old one is
					// torn down. Calling Dispose with no instance does nothing.
					_instance.Dispose();
					_instance = null;
				}
			}
        }

    }
}
