/*
 * Keeps waveform license slot data in secure storage as an ArrayList of byte arrays under
 * "WaveformLicSlotSystemEncoded", with a separate metadata entry holding a timestamp and three
 * slot counts, and mirrors that list to a DES-encrypted backup file on disk. At startup
 * DoInitialization waits for secure storage, then loads metadata, or rebuilds the secure storage
 * entry from the backup file when no current entry exists. SaveData takes a caller-serialized set,
 * writes the backup file first, then updates secure storage and metadata, drops the deprecated
 * "WaveformLicSlots" entry and raises change notifications for the display text properties.
 * GetCurrentData goes the other way, re-serializing the stored list with the caller's mask. The
 * backup file is an encrypted header entry followed by encrypted data entries, each prefixed with
 * a two-byte big-endian length, keyed from the host model, host serial and a constant string.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;   // for Property Change Notification
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.IO;
using System.Text;
using System.Diagnostics;       // Tracing

using System.Runtime.Serialization.Formatters.Binary;

using Agilent.SA.InstInterfaces;
using Agilent.SA.SystemInternal;
using Agilent.SA.LogicalLicenses;



namespace Agilent.SA.InstCommonServices
{
    #region WaveformLicenseSlotService class implementation

    /// <summary>
    /// Service hosted through ServiceImplementationBase with a remote shim. The public methods and
    /// the HasCurrentData/HasDeprecatedData properties take _stateLock before touching slot state;
    /// the text properties read the count fields without it, and the private helpers take no lock
    /// of their own.
    /// </summary>
    internal sealed class WaveformLicenseSlotService : ServiceImplementationBase<RemoteWaveformLicenseSlotManagerShim>, IWaveformLicenseSlotService, ICommonServiceStartupComplete
    {
        /// <summary>
        /// Never reassigned after construction; if it is null, DoInitialization keeps polling until
        /// the service is disposed.
        /// </summary>
        private InstSpecificSecureStorageService _ssService;        // for access to Model, Serial Number, and entry utilities
        /// <summary>
        /// Encoded as UTF-16 and encrypted as the first backup file entry.
        /// ReadCurrentFormatBackupFile rejects a file whose first entry does not decrypt to exactly
        /// this text, and its character count (26) is also the minimum byte length
        /// ReadFromBackupFile accepts before trying the old format.
        /// </summary>
        private const string BackupFileHeader = "Waveform License Slot Data";
        private static readonly DateTime BaseTime = new DateTime(2005, 1, 1);
        private const char FieldSeparator = '|';
        private static readonly char[] FieldSeparators = new char[] { FieldSeparator };

        /// <summary>
        /// Combined with the folder chosen by GetBackupFilename to form the backup path.
        /// </summary>
        private const string WaveformLicBackupFilename = "WaveformLicBackup.bin";
        /// <summary>
        /// Older fixed backup location. WriteToBackupFile deletes it, and ReadFromBackupFile reads
        /// it only when the requested file does not exist.
        /// </summary>
        private const string OldWaveformLicBackupFullName = @"E:\WaveformLicBackup.bin";
        /// <summary>
        /// Both folder constants are relative and are combined with a drive or the user's documents
        /// folder in GetBackupFilename.
        /// </summary>
        private const string AgilentInstrumentFolder = @"Agilent\Instrument";
        private const string KeysightInstrumentFolder = @"Keysight\Instrument";

        /// <summary>
        /// Cipher objects for the backup file; the two transforms are created lazily on first
        /// encrypt or decrypt and kept until ResetDesProvider clears them.
        /// </summary>
        private DESCryptoServiceProvider _des;
        private ICryptoTransform _encryptTransform;
        private ICryptoTransform _decryptTransform;

        #region Non-user-settable properties calculated from data
        /// <summary>
        /// Host identity strings fed into the DES key; filled lazily from secure storage by the
        /// HostId properties.
        /// </summary>
        private string _hostIdModel;
        private string _hostIdSerialNumber;
        /// <summary>
        /// DateTime.MinValue means no slot data is known; SlotDataTimestamp then shows "N/A".
        /// </summary>
        private DateTime _timestamp = DateTime.MinValue;
        /// <summary>
        /// A count of -1 means unknown. The text properties show "N/A" for it, and
        /// SlotsAvailableText only subtracts counts that are zero or more.
        /// </summary>
        private int _lockedSlotCount = -1;
        private int _licensedSlotCount = -1;
        private int _trialSlotCount = -1;
        #endregion;

        /// <summary>
        /// The strong-name identity demand requires the calling code to be signed with the matching
        /// public key before the service can be constructed.
        /// </summary>
        [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
        public WaveformLicenseSlotService(DispatcherObject dispatcher, InstSpecificSecureStorageService ssService, bool doRemoting = true)
            : base(doRemoting)
        {
            // Only DoInitialization and the secure storage helpers use this.
            _ssService = ssService;    //(Note - this is really only needed for DoInitialization())
        }
        /// <summary>
        /// Supplies the shim that ServiceImplementationBase exposes for remoting; it wraps this
        /// instance.
        /// </summary>
        protected override RemoteWaveformLicenseSlotManagerShim CreateRemoteShim()
        {
            return new RemoteWaveformLicenseSlotManagerShim(this);
        }
        /// <summary>
        /// Runs the startup sequence. It must not read secure storage before that service is
        /// initialized, so it polls first, then loads metadata or restores from backup, and only
        /// then sets _startupComplete.
        /// </summary>
        protected override void DoInitialization()
        {
            // Wait until secure storage has finished initializing (or the service is closed)
            while (!_disposed && (_ssService == null || !_ssService.WaitForInitialization(0)))
            {
                // Polls once a second; WaitForInitialization(0) only checks and does not block.
                Thread.Sleep(1000);
            }

            // If the service is already closed, just leave
            if (_disposed) return;

            #region for (re-)startup, update metadata from secure storage, if it is there and is newer
            // Update metadata from secure storage, if it is there and is newer
            string backupFilename = GetBackupFilename();
            // Three cases: current data with a metadata entry loads the stored counts and
            // timestamp; current data without metadata but with a backup file takes the file's
            // write time and leaves counts unknown; no current data but a backup file restores the
            // list into secure storage.
            if (HasCurrentData)
            {
                // Metadata from secure storage takes precedence over the backup file's write time
                // when both are present.
                if (_ssService.HasCommonSectionEntry("WaveformLicenseSlotMetadata"))
                {   // retrieve metadata from secure storage
                    GetMetadata();
                }
                else if (File.Exists(backupFilename))
                {   // only w/ legit data; retrieve timestamp from backup file
                    // Counts become -1 here, so the display shows "N/A" for them until SaveData
                    // stores real counts.
                    SetMetadataToBackupData(backupFilename);
                }
            }
            else if (File.Exists(backupFilename))
            {      // no valid data, but there is a backup file.  Read it into sec.stor. and update timestamp
                ArrayList data = new ArrayList();
                // Returns true for an empty but readable file too, in which case an empty list is
                // stored.
                bool operationSuccessful = ReadFromBackupFile(backupFilename, data);
                if (operationSuccessful)
                {   // retrieved data (possibly empty)
                    // Wraps the restored list the same way SaveData does, so GetCurrentData can
                    // read it back with DeserializeEntry<ArrayList>.
                    byte[] serializedData = SerializeEntry(data, "WaveformLicSlotSystemEncoded");
                    SSFormattedEntry v1Data = new SSFormattedEntry("WaveformLicSlotSystemEncoded", typeof(ArrayList).Name, serializedData);
                    // The timestamp is only taken from the file once secure storage accepted the
                    // entry; on failure the metadata stays as it was.
                    if (_ssService.UpdateCommonSectionEntry(v1Data))
                    {   // saved and committed
                        SetMetadataToBackupData(backupFilename);
                    }
                }
            }
            #endregion;

            // Service initialization is done.
            _startupComplete = true;
        }
        protected override Type RemotingInterfaceType
        {
            // Interface under which the shim is published for remote callers.
            get { return typeof(IRemoteWaveformLicenseSlotManager); }
        }
        #region IWaveformLicenseSlotService properties (binding for GUI element update)
        /// <summary>
        /// Shows the locked (used) slot count, or "N/A" while it is -1.
        /// </summary>
        public string SlotsUsedText
        {
            get 
            {
                if (_lockedSlotCount >= 0)
                    return _lockedSlotCount.ToString();
                return "N/A";
            }
        }
        /// <summary>
        /// Shows the trial slot count, or "N/A" while it is -1.
        /// </summary>
        public string SlotsInTrialText
        {
            get 
            {
                if (_trialSlotCount >= 0)
                    return _trialSlotCount.ToString();
                return "N/A";
            }
        }
        /// <summary>
        /// Licensed minus locked minus trial, skipping unknown (-1) terms. Example: 10 licensed, 3
        /// locked, 2 trial gives "5"; 10 licensed with 12 locked gives -2 and shows "N/A"; all
        /// unknown starts at -1 and also shows "N/A".
        /// </summary>
        public string SlotsAvailableText
        {
            get 
            {
                int availableSlots = _licensedSlotCount;

                if (_lockedSlotCount >= 0)
                    availableSlots -= _lockedSlotCount;
                if (_trialSlotCount >= 0)
                    availableSlots -= _trialSlotCount;
                if (availableSlots < 0)
                {
                    return "N/A";   // can't go negative
                }
                return availableSlots.ToString();
            }
        }
        /// <summary>
        /// Formatted with the current culture's short date and short time, joined by a space.
        /// </summary>
        public string SlotDataTimestamp
        {
            get 
            {
                if (_timestamp == DateTime.MinValue)
                {
                    return "N/A";
                }
                return _timestamp.ToShortDateString() + " " + _timestamp.ToShortTimeString();
            }
        }
        #endregion

        #region IWaveformLicenseSlotService Methods
        /// <summary>
        /// Retrieve the timestamp for the currently-assigned waveform license slots (or DateTime.MinValue,
        /// if no data is installed).
        /// </summary>
        /// <returns>DateTime</returns>
        public DateTime GetCurrentDataTimeStamp()
        {
            // Taken under the lock so a concurrent SaveData cannot be observed halfway.
            lock (_stateLock)
            {
                return _timestamp;
            }
        }
        /// <summary>
        /// Test whether current waveform license slot data is present.
        /// </summary>
        public bool HasCurrentData
        {
            get
            {
                lock (_stateLock)
                {
                    // Only checks that the entry exists; an existing but empty entry still counts
                    // as current data.
                    return _ssService.HasCommonSectionEntry("WaveformLicSlotSystemEncoded");
                }
            }
        }
        /// <summary>
        /// Test whether deprecated waveform license slot data is present.
        /// </summary>
        public bool HasDeprecatedData
        {
            get
            {
                lock (_stateLock)
                {
                    // Deprecated data needs an entry that exists and holds at least one byte; each
                    // check below returns false for one way that can fail.
                    if (!_ssService.HasCommonSectionEntry("WaveformLicSlots"))
                    {   // if there's no entry, we can't have deprecated data
                        return false;
                    }
                    // got an entry, that's part of the test.  See if it's empty
                    SSFormattedEntry depreEntry = _ssService.GetCommonSectionEntry("WaveformLicSlots");
                    if (null == depreEntry)
                    {   // no entry?  shouldn't happen
                        return false;
                    }
                    if (null == depreEntry.SerializedData)
                    {   // no data in entry
                        return false;
                    }
                    if (depreEntry.SerializedData.Length == 0)
                    {   // no data in entry
                        return false;
                    }
                    return true;    // got entry, not null, and it has data
                }
            }
        }
        /// <summary>
        /// Save a data set that has been crafted externally to be written into secure storage.
        /// It is expected that the external software has determine how much data should be written.
        /// </summary>
        /// <param name="slotData"></param>
        /// <param name="mask"></param>
        /// <param name="flushNow"></param>
        public bool SaveData(RemoteWaveformSlotData slotData, uint mask, bool flushNow)
        {
            // Validates and converts the caller's bytes before anything is written; a false return
            // here leaves the file, secure storage and metadata untouched.
            lock (_stateLock)
            {
                ArrayList forDeserialization = new ArrayList();
                // The mask is passed through to WfmDataSerializer unchanged; the resulting list is
                // what the backup file and secure storage both receive.
                if (!WfmDataSerializer.Deserialize(slotData.SerializedData, mask, ref forDeserialization))
                {
                    return false;
                }

                #region Write File First
                // write the file first, for crash-recovery purposes
                WriteToBackupFile(forDeserialization);
                #endregion;

                // Now write it to Secure Storage
                byte[] v1Data = SerializeEntry(forDeserialization, "WaveformLicSlotSystemEncoded");
                SSFormattedEntry v1Entry = new SSFormattedEntry("WaveformLicSlotSystemEncoded", typeof(ArrayList).Name, v1Data);
                // If secure storage refuses the entry, the method returns false with the backup
                // file already rewritten and the counts and timestamp unchanged.
                if (!_ssService.UpdateCommonSectionEntry(v1Entry))
                {
                    return false;
                }

                #region Client want save metadata and take timestamp here
                // Counts and timestamp come from the caller as given; nothing here checks them
                // against the stored list.
                _licensedSlotCount = slotData.LicensedSlotCount;
                _lockedSlotCount = slotData.LockedSlotCount;
                _trialSlotCount = slotData.TrialSlotCount;
                _timestamp = slotData.Timestamp;
                // Stored under its own entry so DoInitialization can restore the counts on the
                // next startup.
                SaveMetadata();
                #endregion;

                #region update and write file
                // Removing the old-format entry makes HasDeprecatedData false once the new format
                // is saved.
                if (_ssService.HasCommonSectionEntry("WaveformLicSlots"))
                {
                    _ssService.RemoveCommonSectionEntry("WaveformLicSlots");
                }

                // Without flushNow the updated entries are left for secure storage to write out on
                // its own schedule.
                if (flushNow) _ssService.RequestFlushtoSecureStorage();

                // Each notification passes the freshly computed text, so bound display elements
                // update after the save.
                NotifyPropertyChanged(() => SlotsAvailableText, SlotsAvailableText, TraceLevel.Verbose);
                NotifyPropertyChanged(() => SlotsInTrialText, SlotsInTrialText, TraceLevel.Verbose);
                NotifyPropertyChanged(() => SlotsUsedText, SlotsUsedText, TraceLevel.Verbose);
                NotifyPropertyChanged(() => SlotDataTimestamp, SlotDataTimestamp, TraceLevel.Verbose);

                #endregion;
                return true;
            }
        }

        /// <summary>
        /// Retrieve current settings includeing serialized slot data (or null if no data)
        /// </summary>
        public RemoteWaveformSlotData GetCurrentData(uint mask)
        {
            // Returns null when there is no entry, no data in it, or the stored list cannot be
            // deserialized; otherwise it packs the list with the caller's mask together with the
            // cached counts and timestamp.
            lock (_stateLock)
            {
                if (!HasCurrentData)
                {
                    return null;
                }
                SSFormattedEntry v1Entry = _ssService.GetCommonSectionEntry("WaveformLicSlotSystemEncoded");
                if (null == v1Entry || null == v1Entry.SerializedData)
                {
                    return null;
                }
                ArrayList fromQuantizedData;
                // DeserializeEntry treats an empty payload as success with a null list, so that
                // case also reaches the serializer below.
                if (!DeserializeEntry<ArrayList>(v1Entry, out fromQuantizedData))
                {   // deserialize failed, could not retrieve valid quantized data
                    return null;
                }
                byte[] serialized = WfmDataSerializer.Serialize(fromQuantizedData, mask);
                // Counts and timestamp come from the fields, which may be -1 and MinValue when
                // only the backup file was restored.
                RemoteWaveformSlotData result = new RemoteWaveformSlotData(_timestamp, _licensedSlotCount, _lockedSlotCount, _trialSlotCount, serialized);
                return result;
            }
        }

        /// <summary>
        /// Retrieve the deprecated-format sec.stor. data for waveform licenses
        /// </summary>
        /// <returns>WaveformLicenseSlotHandler, or null if there is none or it failed</returns>
        public object GetDeprecatedData()
        {
            // Returns the deserialized old-format handler as object, or null when there is no
            // usable data or deserialization fails.
            lock (_stateLock)
            {
                if (!HasDeprecatedData)
                {
                    return null;
                }
                SSFormattedEntry prevEntry = _ssService.GetCommonSectionEntry("WaveformLicSlots");
                if (null == prevEntry || null == prevEntry.SerializedData)
                {
                    return null;
                }
                WaveformLicenseSlotHandler deprecatedDataHandler;
                if (!DeserializeEntry(prevEntry, out deprecatedDataHandler))
                {   // deserialize failed, could not retrieve valid waveform license object
                    return null;
                }
                return deprecatedDataHandler;
            }
        }
        #endregion;

        #region slot metadata serialize
        /// <summary>
        /// Loads timestamp and counts from the metadata entry, then notifies the display
        /// properties. A missing entry or failed deserialization leaves all fields as they were.
        /// </summary>
        private void GetMetadata()
        {
            if (!_ssService.HasCommonSectionEntry("WaveformLicenseSlotMetadata"))
            {
                return;
            }
            SSFormattedEntry metaEntry = _ssService.GetCommonSectionEntry("WaveformLicenseSlotMetadata");
            ArrayList metadata;
            if (!DeserializeEntry(metaEntry, out metadata) || null == metadata)
            {
                return;
            }
            // metadata: for now, first entry is a DateTime object, second entry is a int[] of counts
            DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, ReportSecureStorageMetadata("GetMetadata()", metadata));
            // Metadata layout, matching SaveMetadata: element 0 is the DateTime, element 1 is an
            // int[] of licensed, locked and trial counts.
            if ((metadata.Count > 0) && (metadata[0] is DateTime))
            {
                _timestamp = (DateTime)metadata[0];
            }
            if ((metadata.Count > 1) && (metadata[1] is int[]))
            {
                int[] counts = metadata[1] as int[];
                if (null != counts)
                {
                    // Each count is taken only if the array is long enough. Example: a two-element
                    // array sets licensed and locked and leaves the trial count as it was.
                    if (0 < counts.Length) _licensedSlotCount = counts[0];
                    if (1 < counts.Length) _lockedSlotCount = counts[1];
                    if (2 < counts.Length) _trialSlotCount = counts[2];
                }
            }
            NotifyPropertyChanged(() => SlotsAvailableText, SlotsAvailableText, TraceLevel.Verbose);
            NotifyPropertyChanged(() => SlotsInTrialText, SlotsInTrialText, TraceLevel.Verbose);
            NotifyPropertyChanged(() => SlotsUsedText, SlotsUsedText, TraceLevel.Verbose);
            NotifyPropertyChanged(() => SlotDataTimestamp, SlotDataTimestamp, TraceLevel.Verbose);
        }
        /// <summary>
        /// Writes the cached timestamp and counts in the layout GetMetadata expects; returns the
        /// secure storage update result.
        /// </summary>
        private bool SaveMetadata()
        {
            int[] counts = new int[3] { _licensedSlotCount, _lockedSlotCount, _trialSlotCount };
            ArrayList thisMeta = new ArrayList();
            thisMeta.Add(_timestamp);
            thisMeta.Add(counts);
            byte[] metadataSerialized = SerializeEntry(thisMeta, "WaveformLicenseSlotMetadata");
            SSFormattedEntry metaEntry = new SSFormattedEntry("WaveformLicenseSlotMetadata", typeof(ArrayList).Name, metadataSerialized);
            return _ssService.UpdateCommonSectionEntry(metaEntry);
        }
        #endregion;

        #region serialize for sec.stor system entries
        /// <summary>
        /// Serializes with BinaryFormatter. A null target, or any exception (which is logged),
        /// yields an empty array, so callers store an empty entry rather than seeing an error.
        /// </summary>
        private byte[] SerializeEntry(object target, string name)
        {
            byte[] thisSerialized = new byte[0];
            if (null == target)
            {   // nothing to serialize, return empty array
                return thisSerialized;
            }
            try
            {
                MemoryStream ms = new MemoryStream();
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(ms, target);
                // Copies the whole stream into a right-sized array; the stream is rewound first
                // because serializing left it at the end.
                thisSerialized = new byte[ms.Length];
                ms.Seek(0, SeekOrigin.Begin);
                ms.Read(thisSerialized, 0, (int)ms.Length);
                DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "SerializeEntry() serialized " + name, "Type: " + target.GetType().Name);
                ms.Close();
            }
            catch (Exception exc)
            {
                string errormessage = string.Format("{0} serializing SecureStorage entry '{1}'", exc.GetType().Name, name);
                MessageLogger.Instance.PublishException(errormessage, exc);
                DiagStatsUtils.DebugReportStatus(TraceLevel.Error, this, errormessage, exc.Message);
            }
            return thisSerialized;
       }
        /// <summary>
        /// Returns false on a type-name mismatch, a deserialized object of the wrong type, or an
        /// exception. An entry with null or zero-length data returns true with a null result. The
        /// entry's type name is only compared when it is set.
        /// </summary>
        private bool DeserializeEntry<T>(SSFormattedEntry formattedEntry, out T deserializedData) where T : class
        {
            deserializedData = default(T);
            // First, check the entry types
            if (!String.IsNullOrEmpty(formattedEntry.EntryTypeName) && (formattedEntry.EntryTypeName != typeof(T).Name))
            {
                DiagStatsUtils.DebugReportStatus(TraceLevel.Error, this, "DeserializeEntry() type mismatch between entry and serialized data",
                    String.Format("expected: {0}; entry: {1}", typeof(T).Name, formattedEntry.ToString()));
                return false;
            }
            bool deserializeSuccessful = false;
            if ((null != formattedEntry.SerializedData) && (formattedEntry.SerializedData.Length > 0))
            {
                try
                {
                    MemoryStream ms = new MemoryStream(formattedEntry.SerializedData);
                    BinaryFormatter bf = new BinaryFormatter();

                    object deserializedObject = bf.Deserialize(ms);
                    // Checked again after deserializing because the type name alone does not prove
                    // what the bytes hold.
                    if (deserializedObject is T)
                    {
                        deserializedData = deserializedObject as T;
                        deserializeSuccessful = true;
                    }
                    else
                    {
                        DiagStatsUtils.DebugReportStatus(TraceLevel.Error, this, "DeserializeEntry() type mismatch between entry and serialized data",
                            String.Format("expected: {0}; entry: {1}", typeof(T).Name, deserializedObject.GetType().Name));
                    }
                    DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, "DeserializeEntry() deserialized", formattedEntry.EntryName);
                }
                catch (Exception exc)
                {
                    string errormessage = String.Format("{0} deserializing SecureStorage entry '{1}'", exc.GetType().Name, formattedEntry.EntryName);
                    MessageLogger.Instance.PublishException(errormessage, exc);
                    DiagStatsUtils.DebugReportStatus(TraceLevel.Error, this, errormessage, exc.Message);
                }
            }
            else
            {
                deserializedData = default(T);
                deserializeSuccessful = true;   // treat empty entry as success, empty data
                DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, "DeserializeEntry() deserialized empty data", formattedEntry.EntryName);
           }
           return deserializeSuccessful;
        }
        #endregion;

        #region support for encoding legacy format of slot keying
        // support for encoding/decoding the waveform license backup file
        private DESCryptoServiceProvider DesProvider
        {
            get
            {
                if (null != _des)
                {
                    return _des;
                }
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                byte[] hostModel = System.Text.Encoding.ASCII.GetBytes(HostIdModelNumber);
                byte[] hostSerial = System.Text.Encoding.ASCII.GetBytes(HostIdSerialNumber);
                byte[] keyString = System.Text.Encoding.ASCII.GetBytes(KEY_STRING_FOR_DES);
                // DES KeySize is 64 bits, so the loop builds eight key bytes.
                int keyLength = des.KeySize / 8;
                byte[] desKey = new byte[keyLength];
                for (byte i = 0; i < keyLength; i++)
                {
                    byte desbyte = i;
                    if (i < hostModel.Length) desbyte ^= hostModel[i];
                    if (i < hostSerial.Length) desbyte ^= hostSerial[i];
                    if (i < keyString.Length) desbyte ^= keyString[i];
                    desKey[i] = desbyte;
                }
                des.Key = desKey;
                des.IV = desKey;
                return des;
            }
        }
        /// <summary>
        /// Clears the cipher, cached transforms and host IDs so the next encrypt or decrypt
        /// rebuilds the key from freshly read or newly set host identity values. Guarded by the
        /// same strong-name demand as the constructor.
        /// </summary>
        [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
        internal void ResetDesProvider()
        {
            _des = null;
            _encryptTransform = null;
            _decryptTransform = null;
            _hostIdModel = null;
            _hostIdSerialNumber = null;
        }
        /// <summary>
        /// Reads the model from secure storage on first use, and again whenever the cached value is
        /// null or empty.
        /// </summary>
        internal string HostIdModelNumber
        {
            get
            {
                if (String.IsNullOrEmpty(_hostIdModel))
                {
                    _hostIdModel = _ssService.HostIdModel;
                }
                return _hostIdModel;
            }
            [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
            set
            {   // this is added for test apps that don't connect to secure storage
                // Only takes effect while the field is null, so it cannot overwrite a value
                // already read; ResetDesProvider clears the field so it can be set again.
                if (_hostIdModel == null)
                {
                    _hostIdModel = value;
                }
            }
        }
        /// <summary>
        /// Same lazy read and set-once rule as HostIdModelNumber, for the serial number.
        /// </summary>
        internal string HostIdSerialNumber
        {
            get
            {
                if (String.IsNullOrEmpty(_hostIdSerialNumber))
                {
                    _hostIdSerialNumber = _ssService.HostIdSerialNumber;
                }
                return _hostIdSerialNumber;
            }
            [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
            set
            {   // this is added for test apps that don't connect to secure storage
                if (_hostIdSerialNumber == null)
                {
                    _hostIdSerialNumber = value;
                }
            }
        }
       // support for encoding the waveform license backup file
         private const string KEY_STRING_FOR_DES = "DES_KEY_PLACEHOLDER";

        // set metadata from the backup file
        private void SetMetadataToBackupData(string backupFilename)
        {
            // Metadata for backup file is the file's last write time
            if (!File.Exists(backupFilename))
            {
                return;
            }
            _timestamp = File.GetLastWriteTime(backupFilename);
            _licensedSlotCount = -1;
            _lockedSlotCount = -1;
            _trialSlotCount = -1;
            NotifyPropertyChanged(() => SlotsAvailableText, SlotsAvailableText, TraceLevel.Verbose);
            NotifyPropertyChanged(() => SlotsInTrialText, SlotsInTrialText, TraceLevel.Verbose);
            NotifyPropertyChanged(() => SlotsUsedText, SlotsUsedText, TraceLevel.Verbose);
            NotifyPropertyChanged(() => SlotDataTimestamp, SlotDataTimestamp, TraceLevel.Verbose);
        }
        #endregion;

        #region waveform license slot backup file methods
        /// <summary>
        /// Rewrites the backup file: deletes the current file first so a failed write leaves no
        /// stale data, removes the old E: drive file, then writes the encrypted header followed by
        /// one encrypted entry for each byte[] element. Elements of any other type are skipped.
        /// Errors are logged and not returned to the caller.
        /// </summary>
        internal void WriteToBackupFile(ArrayList data)
        {
            // First delete the existing backup file to avoid reading stale data if this fails
            string backupFilename = GetBackupFilename();
            try
            {
                if (File.Exists(backupFilename))
                {
                    File.Delete(backupFilename);
                }
            }
            catch (Exception e)
            {
                string emessage = "Error deleting old backup file";
                DiagStatsUtils.DebugReportException(this, emessage, e);
                MessageLogger.Instance.PublishException(emessage, e);
            }
            #region Diag Timer goes here - see StatisticsLogger
            // The timer may be null when verbose tracing is off, hence the null check in finally.
            DiagRuntimeIntervalTimer timer = DiagStatsUtils.ConditionallyCreateDiagTimer(TraceLevel.Verbose, this, "WriteToBackupFile()");
            #endregion;

            // Delete any other old (E: drive) file
            try
            {
                if (File.Exists(OldWaveformLicBackupFullName))
                {
                    File.Delete(OldWaveformLicBackupFullName);
                }
            }
            catch { } // ignore errors deleting old file

            FileStream file = null;
            try
            {
                #region This is where we create the file and write it
                file = File.Create(backupFilename);
                byte[] header = GetEncryptedData(Encoding.Unicode.GetBytes(BackupFileHeader));
                // The header goes first; ReadCurrentFormatBackupFile expects it as the first
                // entry.
                WriteBackupFileEntry(file, header);
                foreach (object obj in data)
                {
                    if (obj is byte[])
                        WriteBackupFileEntry(file, GetEncryptedData(obj as byte[]));
                }
                #endregion;
            }
            catch (Exception e)
            {
                string emessage = "Error writing Waveform License Slot backup file";
                DiagStatsUtils.DebugReportException(this, emessage, e);
                MessageLogger.Instance.PublishException(emessage, e);
                return;
            }
            finally
            {
                if (file != null)
                    file.Close();
                #region Diag Timer goes here - see StatisticsLogger
                if (timer != null)
                    timer.Stop(backupFilename);
                #endregion;
           }
        }
        /// <summary>
        /// Writes a two-byte big-endian length and then the bytes. Lengths over 32767 are capped
        /// and only that many bytes are written. Example: a 300-byte entry writes 0x01, 0x2C, then
        /// the data.
        /// </summary>
        private static void WriteBackupFileEntry(FileStream file, byte[] entry)
        {
            int length = entry.Length;
            if (length > 32767) length = 32767;     // enforce 2-byte length limit

            byte lowlength = (byte)(length & 0xFF);
            byte highlength = (byte)((length & 0xFF00) >> 8);

            file.WriteByte(highlength);
            file.WriteByte(lowlength);
            file.Write(entry, 0, length);
       }
        /// <summary>
        /// Reads from the default backup path chosen by GetBackupFilename.
        /// </summary>
        internal bool ReadFromBackupFile(ArrayList data)
        {
            string backupFilename = GetBackupFilename();
            return ReadFromBackupFile(backupFilename, data);
        }
        /// <summary>
        /// Fills data from the backup file and returns whether it could be read. A missing file
        /// falls back to the old E: drive path; a file shorter than the header is read as an old
        /// serialized handler; otherwise the current format is parsed, and if that throws, the old
        /// serialized format is tried before giving up.
        /// </summary>
        internal bool ReadFromBackupFile(string filename, ArrayList data)
        {
            if (!File.Exists(filename))
            {   // assume the new file doesn't exist, see if the old one is out there
                if (File.Exists(OldWaveformLicBackupFullName))
                {
                    filename = OldWaveformLicBackupFullName;
                }
                else
                {
                    return false; // nothing to read
                }
            }

            DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "Recalling slot data from backup file", filename);

            // Cleared up front so a failed read leaves an empty list rather than old contents.
            data.Clear();
            bool validHeader = false;           // if we read a file but it's an older format, we'll try that next
            bool operationSuccess = true;
            FileStream file = null;
            try
            {
                file = File.OpenRead(filename);
                DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, "Opened backup file", String.Format("Length={0}; File={1}", file.Length, filename));
                // Byte length is compared to the header's character count. A valid current-format
                // file always has at least the encrypted header (56 bytes for the 52-byte UTF-16
                // header), so anything shorter is treated as another format.
                if (file.Length < BackupFileHeader.Length)
                {   // something's wrong with this file, it's too short
                    // The stream is closed before ReadOldSerializedBackupFile reopens the same
                    // file by name.
                    if (null != file)
                    {
                        file.Close();
                        file = null;
                    }
                    WaveformLicenseSlotHandler oldSerializedHandler = null;
                    if (!ReadOldSerializedBackupFile(filename, out oldSerializedHandler))
                    {
                        throw new InvalidDataException("File does not contain a header");
                    }
                    if (null != oldSerializedHandler)
                    {
                        // Converts the old handler into the list layout used in secure storage; a
                        // null result leaves data empty.
                        ArrayList converted = oldSerializedHandler.CreateSecureStorageData(false);
                        if (null != converted) data.AddRange(converted);
                        operationSuccess = true;
                    }
                }
                else
                {
                    // Returns true only after the header matched; a bad header throws, sending
                    // control to the old-format retry below.
                    validHeader = ReadCurrentFormatBackupFile(data, validHeader, file);
                }
            }
            catch (Exception e)
            {
                string errmessage = "Waveform License Backup read failed, File: " + filename;
                DiagStatsUtils.DebugReportException(this, errmessage, e);
                MessageLogger.Instance.PublishException(errmessage, e);
                operationSuccess = false;
            }
            finally
            {
                if (file != null)
                    file.Close();
            }
            // Reached only when the current-format read threw before the header was accepted; the
            // old serialized format gets one more try.
            if (!validHeader && !operationSuccess)
            {   // not readable in the current format; try the old serialized format
                WaveformLicenseSlotHandler oldHandler = null;
                operationSuccess = ReadOldSerializedBackupFile(filename, out oldHandler);
                if (operationSuccess && (null != oldHandler))
                {   // reformat for updating SecureStorage and writing to new file
                    // Drops any entries added before the failure so only the converted old data is
                    // returned.
                    data.Clear();
                    ArrayList converted = oldHandler.CreateSecureStorageData(false);
                    if (null != converted) data.AddRange(converted);
                }
                return operationSuccess;
            }
            if (operationSuccess)
            {   // report what was read
                ReportSecureStorageData("ReadFromBackupFile", data);
            }
            return operationSuccess;
        }
        /// <summary>
        /// Read current-format waveform license backup file into supplied array
        /// </summary>
        /// <param name="data"></param>
        /// <param name="validHeader"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        private bool ReadCurrentFormatBackupFile(ArrayList data, bool validHeader, FileStream file)
        {
            byte[] entry = ReadNextEntry(file);
            byte[] decrypted;
            if (!GetDecryptedData(entry, out decrypted))
            {
                throw new InvalidDataException("Could not decrypt header info");
            }
            string header = Encoding.Unicode.GetString(decrypted);
            if (header != BackupFileHeader)
            {
                throw new InvalidDataException("Header info does has incorrect format");
            }
            validHeader = true;
            while (file.Position < file.Length)
            {
                byte[] entry2 = ReadNextEntry(file);
                byte[] decrypted2;
                if (GetDecryptedData(entry2, out decrypted2))
                {
                    data.Add(decrypted2);
                }
            }
            return validHeader;
        }
        /// <summary>
        /// Reads the two-byte big-endian length and then that many bytes. Example: 0x01 then 0x2C
        /// gives 300.
        /// </summary>
        private static byte[] ReadNextEntry(FileStream file)
        {
            // Structure of binary key file is:
            // Header: Length is encrypted text "Waveform License Slot Data"
            // Entries: 2byte length of data; data
            int high = file.ReadByte();
            int low = file.ReadByte();
            int length = (high << 8) + low;
            byte[] entry = new byte[length];
            file.Read(entry, 0, length);
            return entry;
        }
        /// <summary>
        /// Traces the list only when verbose tracing is on: its count, then each entry's length and
        /// up to its first 15 bytes, with "..." when longer. Entries that are not byte[] are noted
        /// and skipped.
        /// </summary>
        internal void ReportSecureStorageData(string context, ArrayList secStorageData)
        {
            if (!InstCommonMainWindow.DebugSwitch.TraceVerbose)
            {   // not debugging, don't do anything
                return;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendFormat("Waveform Lic Slot Data - {0}, SecureStorageData[{1}]:", context, secStorageData.Count);
            for (int i = 0; i < secStorageData.Count; ++i)
            {
                sb.AppendLine();
                byte[] entryData = secStorageData[i] as byte[];
                if (null == entryData)
                {
                    sb.AppendFormat("    Entry[{0}]: is {1} instead of byte[], ignoring entry", i, secStorageData[i].GetType().Name);
                    continue;
                }
                sb.AppendFormat("    Entry[{0}]: Len={1};", i, entryData.Length);
                int prefix = (entryData.Length <= 15) ? entryData.Length : 15;
                for (int j = 0; j < prefix; ++j)
                {
                    sb.Append(' ');
                    sb.Append(entryData[j]);
                }
                if (entryData.Length > prefix)
                {
                    sb.Append(" ...");
                }
            }
            DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, sb.ToString());
        }
        /// <summary>
        /// Builds a one-line description of metadata for tracing: the context, then the timestamp
        /// and counts, or a note saying which type was found instead of the expected one.
        /// </summary>
        internal string ReportSecureStorageMetadata(string context, ArrayList wfmMetadata)
        {
            StringBuilder sb = new StringBuilder();
            if (!String.IsNullOrEmpty(context))
            {
                sb.Append(context);
            }
            if (null == wfmMetadata)
            {
                sb.AppendFormat(" <null>");
                return sb.ToString();
            }
            if (wfmMetadata.Count > 0)
            {
                sb.Append(" timestamp: ");
                if (null == wfmMetadata[0])
                {
                    sb.Append(" expected int[], got <null>");
                }
                else
                {
                    if (wfmMetadata[0] is DateTime)
                    {
                        DateTime timestamp = (DateTime)wfmMetadata[0];
                        sb.AppendFormat("{0} {1}", timestamp.ToShortDateString(), timestamp.ToShortTimeString());
                    }
                    else
                        sb.AppendFormat(" expected DateTime, got {0}", wfmMetadata[0].GetType().Name);
                }
                if (wfmMetadata.Count > 1)
                {
                    sb.Append(", counts: ");
                    if (null == wfmMetadata[1])
                    {
                        sb.Append(" expected int[], got <null>");
                    }
                    else
                    {
                        if (wfmMetadata[1] is int[])
                        {
                            int[] counts = wfmMetadata[1] as int[];
                            bool first = true;
                            foreach (int count in counts)
                            {
                                if (first) first = false;
                                else sb.Append(", ");
                                sb.Append(count);
                            }
                        }
                        else
                            sb.AppendFormat(" expected int[], got {0}", wfmMetadata[1].GetType().Name);
                    }
               }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Picks the backup folder on each call. The base is E:\ when E:\AlignDataStorage exists,
        /// otherwise the user's documents folder. Within that base the first instrument folder is
        /// used if it exists, else the second, else the first, which is then created. Setup errors
        /// are only logged, and the path is returned anyway.
        /// </summary>
        private string GetBackupFilename()
        {
            string backupFilename;

            string keysightFolder = String.Empty;
            string agilentFolder = String.Empty;

            if (Directory.Exists(@"E:\AlignDataStorage"))
            {
                keysightFolder = Path.GetFullPath(Path.Combine(@"E:\", KeysightInstrumentFolder));
                agilentFolder = Path.GetFullPath(Path.Combine(@"E:\", AgilentInstrumentFolder));
            }
            else
            {
                keysightFolder = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), KeysightInstrumentFolder));
                agilentFolder = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), AgilentInstrumentFolder));
            }

            #region Check for existance of either folder
            string backupFileFolder = null;

            if (Directory.Exists(keysightFolder))
            {
                backupFileFolder = keysightFolder;
            }
            else if (Directory.Exists(agilentFolder))
            {
                backupFileFolder = agilentFolder;
            }
            else
            {
                backupFileFolder = keysightFolder;
            }
            #endregion;

            #region Create directory; set attributes
            if (!Directory.Exists(backupFileFolder))
            {
                try
                {
                    Directory.CreateDirectory(backupFileFolder);
                    // Clears the read-only attribute and adds an inherited full-control rule to
                    // the newly created folder.
                    DirectoryInfo di = new DirectoryInfo(backupFileFolder);
                    di.Attributes &= ~FileAttributes.ReadOnly;
                    DirectorySecurity ds = di.GetAccessControl();
                    ds.AddAccessRule(new FileSystemAccessRule("everyone", FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                    di.SetAccessControl(ds);
                }
                catch (Exception exc)
                {
                    DiagStatsUtils.DebugReportException(this, string.Format("Error setting up folder '{0}'", backupFileFolder), exc);
                }
            }
            #endregion;

            backupFilename = Path.Combine(backupFileFolder, WaveformLicBackupFilename);
            return backupFilename;
        }
        /// <summary>
        /// Encrypts with the cached encryptor. Closing the CryptoStream writes the final padded
        /// block, so output is rounded up to whole 8-byte DES blocks. Example: the 52-byte UTF-16
        /// header becomes 56 bytes. On an exception the error is logged and an empty array is
        /// returned, which WriteToBackupFile still writes as an entry.
        /// </summary>
        private byte[] GetEncryptedData(byte[] source)
        {
            if (null == _encryptTransform)
            {
                _encryptTransform = DesProvider.CreateEncryptor();
            }
            byte[] result = new byte[0];
            try
            {
                MemoryStream encryptedStream = new MemoryStream();
                CryptoStream csEncrypt = new CryptoStream(encryptedStream, _encryptTransform, CryptoStreamMode.Write);
                csEncrypt.Write(source, 0, source.Length);
                csEncrypt.Close();
                result = encryptedStream.ToArray();
                encryptedStream.Close();
            }
            catch (Exception e)
            {
                DiagStatsUtils.DebugReportException(this, "Error encoding Waveform License Slot data", e);
            }
            return result;
        }
        /// <summary>
        /// Decrypts through a CryptoStream in write mode. Errors, including bad padding from a
        /// wrong key, are logged and return false with an empty output. The finally block closes
        /// whichever streams were not already closed and set to null.
        /// </summary>
        private bool GetDecryptedData(byte[] data, out byte[] decryptedData)
        {
            if (null == _decryptTransform)
            {
                _decryptTransform = DesProvider.CreateDecryptor();
            }
            decryptedData = new byte[0];
            MemoryStream decryptedStream = null;
            CryptoStream csDecrypt = null;
            try
            {
                decryptedStream = new MemoryStream();
                csDecrypt = new CryptoStream(decryptedStream, _decryptTransform, CryptoStreamMode.Write);
                csDecrypt.Write(data, 0, data.Length);
                csDecrypt.Close();
                csDecrypt = null;
                decryptedData = decryptedStream.ToArray();
                decryptedStream.Close();
                decryptedStream = null;
            }
            catch (Exception e)
            {
                DiagStatsUtils.DebugReportException(this, "Error decoding Waveform License Slot data", e);
                return false;
            }
            finally
            {
                try { if (csDecrypt != null) { csDecrypt.Close(); } }
                catch { }
                try { if (decryptedStream != null) { decryptedStream.Close(); } }
                catch { }
            }
            return true;
        }
        /// <summary>
        /// Opens the whole file with BinaryFormatter and returns true only when the result is a
        /// WaveformLicenseSlotHandler, handed back through slotHandler. A missing file, another
        /// object type or any exception returns false with a null handler.
        /// </summary>
        private bool ReadOldSerializedBackupFile(string filetoRead, out WaveformLicenseSlotHandler slotHandler)
        {
            slotHandler = null;
            if (!File.Exists(filetoRead))
            {
                DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "Cannot read backup file as serialized data, file does not exist", filetoRead);
                return false;
            }

            bool success = false;
            DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "Attempting to read backup file as serialized data", filetoRead);
            try
            {
                // The using block closes the file on every path, including exceptions.
                using (Stream stream = File.Open(filetoRead, FileMode.Open, FileAccess.Read))
                {
                    if (null != stream)
                    {
                        BinaryFormatter bf = new BinaryFormatter();
                        object deserializedObject = (Hashtable)bf.Deserialize(stream);
                        if (deserializedObject is WaveformLicenseSlotHandler)
                        {
                            success = true;
                            DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, "Deserialized file", deserializedObject.GetType().Name);
                            slotHandler = deserializedObject as WaveformLicenseSlotHandler;
                        }
                        else
                        {
                            DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "Deserialized file, but object is not WaveformLicenseSlotHandler, it is type " + deserializedObject.GetType().Name);
                            success = false;
                        }
                    }
                    else
                    {
                        DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "Failed to read backup file as serialized data; could not open file");
                        success = false;
                    }
                }
            }
            catch (Exception e)
            {
                DiagStatsUtils.DebugReportException(this, "Failed to read backup file as serialized data", e);
                success = false;
            }
            return success;
        }
        #endregion;
    }
    #endregion;
}
