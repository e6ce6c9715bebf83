// Replacement for the maker's library Agilent.SA.InstInterfaces: the remoting contracts shared
// with the xSA processes, and the data types passed through them. Only what InstCommonServices uses.
using System;
using System.Collections.Generic;

namespace Agilent.SA.InstInterfaces
{
    public interface ICommonServiceStartupComplete
    {
        bool StartupComplete { get; }
    }

    public interface IInstCommonServices
    {
        void AnnounceXsaStart(int procId, string procConfigName);
        void AnnounceXsaExiting(int procId, string procConfigName);
        void RegisterMdnsMediatorServices(int procId, string procConfigName, int services, int scpiTelnetPort);
        void ForceExitIfRequired(int procId, string procName, int gracePeriod);
        bool ShowStatus { get; set; }
        bool WaitForSiclReady(int timeout);
    }

    public interface IAuthenicateComponent
    {
        string AuthenticateManager(string procConfigName, string challengeCode);
        string GetChallengeCode(string procConfigName);
        bool ValidateAuthenticationCode(string procConfigName, string authenticationCode);
    }

    public interface IRemoteInstSpecificSecureStorageManager : IAuthenicateComponent
    {
        InstSpecificSecureStorageSection GetSection(string procConfigName, string name);
        bool SaveSection(string procConfigName, string authenticationCode, InstSpecificSecureStorageSection section);
        void RequestFlushtoSecureStorage(string procConfigName);
        int SecureStorageRemainingBytes { get; }
        bool RequiresFlush { get; }
        bool StartupComplete { get; }
    }

    public interface IRemoteWaveformLicenseSlotManager : IAuthenicateComponent
    {
        DateTime GetCurrentDataTimeStamp(string procConfigName);
        bool HasCurrentData { get; }
        bool HasDeprecatedData { get; }
        bool SaveData(string procConfigName, string authCode, DateTime lastFetchTimeStamp, RemoteWaveformSlotData slotData, bool doFlushToSecureStorage);
        RemoteWaveformSlotData GetCurrentData(string procConfigName, string authCode);
        object GetDeprecatedData(string procConfigName, string authCode);
        bool StartupComplete { get; }
    }

    /// <summary>
    /// Immutable copy of one secure storage section: entry names, their type names and serialized data.
    /// </summary>
    [Serializable]
    public sealed class InstSpecificSecureStorageSection
    {
        private readonly string _sectionName;
        private readonly string[] _entryNames;
        private readonly string[] _entryTypeNames;
        private readonly byte[][] _serializedData;

        public InstSpecificSecureStorageSection(string sectionName, string[] entryNames, string[] entryTypeNames, byte[][] serializedData)
        {
            _sectionName = sectionName;
            _entryNames = entryNames;
            _entryTypeNames = entryTypeNames;
            _serializedData = serializedData;
        }

        public string SectionName { get { return _sectionName; } }

        public string[] EntryNames { get { return _entryNames; } }

        public string GetEntryTypeName(string entryName)
        {
            int index = Array.IndexOf(_entryNames, entryName);
            return index >= 0 ? _entryTypeNames[index] : null;
        }

        public byte[] GetSerializedData(string entryName)
        {
            int index = Array.IndexOf(_entryNames, entryName);
            return (index >= 0 && _serializedData != null) ? _serializedData[index] : null;
        }
    }

    /// <summary>
    /// Waveform license slot data with its metadata, as exchanged with the xSA processes.
    /// </summary>
    [Serializable]
    public sealed class RemoteWaveformSlotData
    {
        public RemoteWaveformSlotData(DateTime timestamp, int licensedSlotCount, int lockedSlotCount, int trialSlotCount, byte[] serializedData)
        {
            Timestamp = timestamp;
            LicensedSlotCount = licensedSlotCount;
            LockedSlotCount = lockedSlotCount;
            TrialSlotCount = trialSlotCount;
            SerializedData = serializedData;
        }

        public DateTime Timestamp { get; private set; }
        public int LicensedSlotCount { get; private set; }
        public int LockedSlotCount { get; private set; }
        public int TrialSlotCount { get; private set; }
        public byte[] SerializedData { get; private set; }

        public override string ToString()
        {
            return string.Format("timestamp={0}, licensed={1}, locked={2}, trial={3}, data={4} bytes",
                Timestamp, LicensedSlotCount, LockedSlotCount, TrialSlotCount, SerializedData == null ? 0 : SerializedData.Length);
        }
    }

    /// <summary>
    /// Process-wide registry of services, keyed by the type they are registered under.
    /// </summary>
    public static class InstrumentServiceProvider
    {
        private static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public static void AddService<T>(T service)
        {
            lock (_services)
            {
                _services[typeof(T)] = service;
            }
        }

        public static T GetService<T>()
        {
            lock (_services)
            {
                object service;
                return _services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
            }
        }
    }
}
