using System;
using Agilent.SA.InstInterfaces;


namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    /// An interface to permit reading/updating config and secure
    /// backup data.  It likely uses the instance of SecureStorage
    /// within InstCommonServices
    /// </summary>
    /// 
    public interface IWaveformLicenseSlotService : ICommonServiceStartupComplete
    {
        /// <summary>
        /// Time stamp of the current slot data, not of the deprecated data.
        /// </summary>
        DateTime GetCurrentDataTimeStamp();
        /// <summary>
        /// Tells callers whether GetCurrentData has data to return.
        /// </summary>
        bool HasCurrentData { get; }
        /// <summary>
        /// Deprecated data comes back from GetDeprecatedData as an untyped object, so callers must
        /// cast it themselves.
        /// </summary>
        bool HasDeprecatedData { get; }

        // Save current waveform archives data.  This is likely a memory object and no
        // writes to nav flash will be needed.
        bool SaveData(RemoteWaveformSlotData slotData, UInt32 mask, bool flushNow);

        // Call RestoreCurrentWaveformSlot data which 'maps' the current config and
        // secure backup restore data (save/recall state/latest)
        RemoteWaveformSlotData GetCurrentData(UInt32 mask);

        // Call RestoreDeprecatedWaveformSlot data which 'maps' deprecated config and
        // secure backup restore data (restoreDeprecated)
        object GetDeprecatedData();
    }
}
