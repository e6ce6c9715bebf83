/*
 * Exposes a waveform-license slot service to remote clients. The timestamp and the status flags
 * pass straight through. Saving and fetching slot data first validate a client authentication code
 * against the caller's config name, then hand the service the parsed numeric form of that same
 * code. Each call is logged with the config name.
 */
using System;

using Agilent.SA.InstInterfaces;

namespace Agilent.SA.InstCommonServices
{
    public sealed class RemoteWaveformLicenseSlotManagerShim : AuthenticateShimBase, IRemoteWaveformLicenseSlotManager
    {
        private IWaveformLicenseSlotService _implementation;

        public RemoteWaveformLicenseSlotManagerShim(IWaveformLicenseSlotService implementation)
        {
            this._implementation = implementation;
        }

        public DateTime GetCurrentDataTimeStamp(string procConfigName)
        {
            var result = _implementation.GetCurrentDataTimeStamp();
            // Logged with the culture's short date and time.
            string details = "returning " + result.ToShortDateString() + " " + result.ToShortTimeString();
            DebugReport("GetCurrentDataTimeStamp", procConfigName, details);
            return result;
        }

        public bool HasCurrentData
        {
            get
            {
                return _implementation.HasCurrentData;
            }
        }

        public bool HasDeprecatedData
        {
            get
            {
                return _implementation.HasDeprecatedData;
            }
        }

        public bool SaveData(string procConfigName, string authCode, DateTime lastFetchTimeStamp, RemoteWaveformSlotData slotData, bool doFlushToSecureStorage)
        {
            // Missing slot data or a missing serialized payload is rejected before authentication
            // is attempted.
            if ((slotData == null) || (slotData.SerializedData == null))
            {
                return false;
            }

            // this authentication code is sent from the client
            if (!CheckAuthenticationCode("SaveData", procConfigName, authCode))
            {
                string message = string.Format("Failed to authenticate code {0}, ignoring save of slot data", authCode);
                DebugReport("SaveData", procConfigName, message);
                return false;
            }

            DebugReport("SaveData", procConfigName, string.Format("saving slot data: {0}", slotData));
            // The validated code string is parsed again into the uint that the service takes.
            uint parsedCode = ChallengeCodeEntry.ParseCode(authCode);
            return _implementation.SaveData(slotData, parsedCode, doFlushToSecureStorage);
        }

        public RemoteWaveformSlotData GetCurrentData(string procConfigName, string authCode)
        {
            // this authentication code is sent from the client
            if (!CheckAuthenticationCode("SaveData", procConfigName, authCode))
            {
                string message = string.Format("Failed to authenticate code {0}, ignoring get of slot data", authCode);
                DebugReport("GetCurrentData", procConfigName, message);
                // A null return can mean either failed authentication or no current data from the
                // service; only the log tells them apart.
                return null;
            }

            uint parsedCode = ChallengeCodeEntry.ParseCode(authCode);
            RemoteWaveformSlotData result = _implementation.GetCurrentData(parsedCode);
            DebugReport("GetCurrentData", procConfigName, string.Format("returning {0}", result == null ? "<null>" : result.ToString()));
            return result;
        }

        public object GetDeprecatedData(string procConfigName, string authCode)
        {
            // this authentication code is sent from the client
            if (!CheckAuthenticationCode("SaveData", procConfigName, authCode))
            {
                string message = string.Format("Failed to authenticate code {0}, ignoring get of slot data", authCode);
                DebugReport("GetDeprecatedData", procConfigName, message);
                return null;
            }

            // Deprecated data is returned as an opaque object and logged by type name only, and no
            // parsed code is passed to the service.
            object result = _implementation.GetDeprecatedData();
            DebugReport("GetDeprecatedData", procConfigName, string.Format("returning {0}", result == null ? "<null>" : result.GetType().Name));
            return result;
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
