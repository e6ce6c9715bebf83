/*
 * Holds named, typed blobs of serialized bytes and converts them to and from a flat object array
 * of parallel arrays, optionally prefixed by the serializer's type name, so they can cross DCOM.
 * SSFormattedEntry is one name/type/bytes triple, and SSFormattedList keys these by name in a
 * sorted list: Pack emits them in key order, and UnpackData validates the array and rebuilds
 * entries through AddEntry. SSSectionList guards a sorted dictionary of storage sections with one
 * lock, republishes a read-only snapshot after each change, and flattens all sections into one
 * packed SSFormattedList. StatusHandler keeps a shared status string that a background thread
 * blanks once it has gone 30 seconds without being set.
 */
using Agilent.SA.InstInterfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    /// One named value: the name is its key in SSFormattedList, the type name is compared when an
    /// entry is replaced, and the data may be null.
    /// </summary>
    internal class SSFormattedEntry
    {

        public string EntryName { get; private set; }
        public string EntryTypeName { get; private set; }
        /// <summary>
        /// Settable after construction so AddEntry can push new bytes into an entry that callers
        /// may already hold.
        /// </summary>
        public Byte[] SerializedData { get; set; }

        public SSFormattedEntry(string name, string typeName, Byte[] data)
        {
            EntryName = name;
            EntryTypeName = typeName;
            SerializedData = data;

        }

        /// <summary>
        /// For a 12-byte entry this gives "'name' type=T, data?=Y, size=12"; null or empty data
        /// shows "N".
        /// </summary>
        public override string ToString()
        {
            string dataState = "N";
            if (!IsDataNullOrEmpty) { dataState = String.Format("Y, size={0}", SerializedData.Length); }
            return String.Format("'{0}' type={1}, data?={2}", EntryName, EntryTypeName, dataState);
        }

        /// <summary>
        /// Null and zero-length arrays both count as having no data.
        /// </summary>
        public bool IsDataNullOrEmpty
        {
            get
            {
                if (SerializedData == null) { return true; }
                if (SerializedData.Length == 0) { return true; }
                return false;
            }
        }
    }

    internal class SSFormattedList : DebugOutputCapable
    {
        private string _name;
        /// <summary>
        /// Keyed by EntryName; SortedList rejects duplicate and null keys by throwing, which is why
        /// AddEntry checks ContainsKey before adding.
        /// </summary>
        private SortedList<string, SSFormattedEntry> _entries = new SortedList<string, SSFormattedEntry>();

        public SSFormattedList(string debugName)
        {
            _name = debugName;
        }

        /// <summary>
        /// The layout is [serializer name?, string[] names, string[] type names, object[] byte
        /// arrays]. With addSerializer true and two entries, data has length 4, data[0] is this
        /// class's name, and data[1..3] each hold two items. An empty list still packs three empty
        /// arrays, not nulls.
        /// </summary>
        public object[] Pack(bool addSerializer)
        {
            int entryNum = _entries.Count;
            int length = addSerializer ? 4 : 3;
            int offset = addSerializer ? 1 : 0;

            object[] data = new object[length];
            if (addSerializer) { data[0] = this.GetType().Name; }

            string[] entryNames = new string[entryNum];
            string[] typeNames = new string[entryNum];
            object[] byteArrays = new object[entryNum];
            int index = 0;
            // The shared index keeps the three arrays parallel, in sorted key order.
            foreach (var key in _entries.Keys)
            {
                // bytes will get sent by DCOM as byte[], so don't be tempted to cast to Byte[] (dcom won't even try)
                SSFormattedEntry entry = _entries[key];
                DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "Adding entry to serialized data", entry);
                entryNames[index] = entry.EntryName;
                typeNames[index] = entry.EntryTypeName;
                byteArrays[index] = entry.SerializedData;
                index++;
            }

            data[offset] = entryNames;
            data[offset + 1] = typeNames;
            data[offset + 2] = byteArrays;
            return data;
        }

        /// <summary>
        /// Reverses Pack; checkSerializer must match the addSerializer used when packing, or the
        /// 3-versus-4 length check fails. Clearing happens before any validation, so with clear
        /// true a rejected input leaves the list empty. Returns true only if at least one entry was
        /// added, so a valid but empty packing also returns false.
        /// </summary>
        public bool UnpackData(object dataObj, bool checkSerializer, bool clear = true)
        {
            if (clear) { _entries.Clear(); }

            int length = checkSerializer ? 4 : 3;
            int offset = checkSerializer ? 1 : 0;

            if (dataObj == null) { return false; }
            object[] data = dataObj as object[];
            if (data == null)
            {
                DiagStatsUtils.DebugReportStatus(TraceLevel.Error, this, "DeserializeData() dataObj is not of type object[]", dataObj.GetType().Name);
                return false;
            }
            if (data.Length != length)
            {
                DiagStatsUtils.DebugReportStatus(TraceLevel.Error, this, String.Format("DeserializeData() data[] should have lenght {0}, but doesn't", length), data.Length.ToString());
                return false;
            }

            string[] entryNames = data[offset] as string[];
            string[] typeNames = data[offset + 1] as string[];
            object[] byteArrays = data[offset + 2] as object[];
            // The serializer name is checked before the null checks on the arrays, so a bad name
            // is reported first.
            if (checkSerializer)
            {
                string serializerType = data[0] as string;
                if (String.IsNullOrEmpty(serializerType) || !ValidSerializerType(serializerType))
                {
                    DiagStatsUtils.DebugReportStatus(TraceLevel.Error, this, "DeserializeData() data was not serialized by a known class", String.Empty);
                    return false;
                }
            }
            if (entryNames == null || typeNames == null || byteArrays == null)
            {
                // Each slot is described by its runtime type name, or "<null>", to show which of
                // the three was wrong.
                string nString = data[offset] == null ? "<null>" : data[offset].GetType().Name;
                string tString = data[offset + 1] == null ? "<null>" : data[offset + 1].GetType().Name;
                string bString = data[offset + 2] == null ? "<null>" : data[offset + 2].GetType().Name;

                DiagStatsUtils.DebugReportStatus(TraceLevel.Error, this, String.Format("DeserializeData() expected data (string, string, object[]) was null or the wrong type"), String.Format("{0}, {1}, {2}", nString, tString, bString));
                return false;
            }
            // Lengths must match because entries are rebuilt by index across all three arrays.
            if (entryNames.Length != typeNames.Length || entryNames.Length != byteArrays.Length)
            {
                DiagStatsUtils.DebugReportStatus(TraceLevel.Error, this, "DeserializeData() expected data array lengths are not equal", String.Format("{0}, {1}, {2}", entryNames.Length, typeNames.Length, byteArrays.Length));
                return false;
            }
            bool didAdd = false;
            // A null byte element is accepted and gives an entry with no data; a non-byte[]
            // element is logged and skipped while the remaining entries are still processed.
            for (int i = 0; i < entryNames.Length; i++)
            {
                var bytes = byteArrays[i] as Byte[];
                if (byteArrays[i] != null && bytes == null)
                {
                    DiagStatsUtils.DebugReportStatus(TraceLevel.Error, this, "DeserializeData() serialized data is not a byte[]", byteArrays[i] == null ? "<null>" : byteArrays[i].GetType().Name);
                }
                else
                {
                    // OR-ing keeps the result true once any add succeeds; a rejected type conflict
                    // does not stop the loop.
                    didAdd |= AddEntry(entryNames[i], typeNames[i], bytes);
                }
            }
            return didAdd;
        }

        /// <summary>
        /// Accepts data packed by this class or tagged with the literal
        /// "InstSpecificSecureStorageManager".
        /// </summary>
        private bool ValidSerializerType(string serializerType)
        {
            if (serializerType == this.GetType().Name) { return true; }
            if (serializerType == "InstSpecificSecureStorageManager") { return true; }
            return false;
        }

        public bool AddEntry(string name, string typeName, byte[] serializedBytes)
        {
            var entry = new SSFormattedEntry(name, typeName, serializedBytes);
            return AddEntry(entry);
        }

        /// <summary>
        /// A new name is inserted; an existing name with the same type name is replaced and true is
        /// returned; a different type name leaves the old entry in place and returns false.
        /// </summary>
        public bool AddEntry(SSFormattedEntry entry)
        {
            // if there's an existing entry, replace it
            if (_entries.ContainsKey(entry.EntryName))
            {
                var existing = _entries[entry.EntryName];

                // sanity check - they should be the same type
                if (existing.EntryTypeName != entry.EntryTypeName)
                {
                    DiagStatsUtils.DebugReportStatus(TraceLevel.Error, this, String.Format("existing entry {0} conflicts with new entry", existing), entry);
                    return false;
                }

                // I don't trust that adding the same instance of SSFormattedEntry will create a PropertyChanged notification
                _entries.Remove(existing.EntryName);
                // The new instance takes the key, and the next line also copies its bytes into the
                // old instance, so code holding the old entry sees the new data.
                _entries.Add(entry.EntryName, entry);
                existing.SerializedData = entry.SerializedData;
                DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, "AddEntry() replaced existing entry", entry);
                return true;
            }

            _entries.Add(entry.EntryName, entry);
            DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, "AddEntry() added new entry", entry);
            return true;
        }

        /// <summary>
        /// A name that is not present counts as success and returns true without logging.
        /// </summary>
        public bool RemoveEntry(string name)
        {
            SSFormattedEntry removedEntry = null;
            if (_entries.ContainsKey(name))
            {
                removedEntry = _entries[name];
            }
            else
            {
                return true;
            }

            bool result = _entries.Remove(name);
            DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, String.Format("RemoveEntry() {0}", result ? "succeeded" : "failed"), removedEntry);
            return result;
        }

        public void Clear()
        {
            _entries.Clear();
        }

        internal bool ContainsKey(string entryName)
        {
            return _entries.ContainsKey(entryName);
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException for an absent name, so check ContainsKey first.
        /// </summary>
        internal SSFormattedEntry GetEntry(string entryName)
        {
            return _entries[entryName];
        }

        public int Count
        {
            get { return _entries.Count; }
        }

        /// <summary>
        /// ToArray returns a copy in key order; later changes to the list do not affect it.
        /// </summary>
        public SSFormattedEntry[] Values
        {
            get { return _entries.Values.ToArray(); }
        }

        public string[] Keys
        {
            get { return _entries.Keys.ToArray(); }
        }

        #region Implement Idebug...
        public override string ToString()
        {
            return String.Format("{0}: # entries={1}", _name, _entries.Count);
        }

        /// <summary>
        /// An empty name falls back to the common section name, giving e.g.
        /// "SSFormattedList[&lt;SerializeAllSections&gt;]".
        /// </summary>
        public override string DebugName
        {
            get
            {
                string name = _name;
                if (String.IsNullOrEmpty(_name)) { name = InstSpecificSecureStorageService.CustomerVisibleCommonSectionName; }
                return String.Format("{0}[{1}]", this.GetType().Name, name);
            }
        }
        #endregion
    }

    /// <summary>
    /// Hold a collection of MutableInstSpecificStorageSection's
    /// </summary>
    internal class SSSectionList : PropertyChangedBase
    {
        /// <summary>
        /// A snapshot rebuilt on every add or set, not a live view of _sections; observers learn of
        /// changes from the SSEntries property notification rather than from the collection itself.
        /// </summary>
        private ReadOnlyObservableCollection<MutableInstSpecificStorageSection> _readOnlySections;

        private object _stateLock = new object();
        private SortedDictionary<string, MutableInstSpecificStorageSection> _sections = new SortedDictionary<string, MutableInstSpecificStorageSection>();

        public SSSectionList()
        {
            _readOnlySections = new ReadOnlyObservableCollection<MutableInstSpecificStorageSection>(new ObservableCollection<MutableInstSpecificStorageSection>(_sections.Values));
        }

        public int Count
        {
            get { lock (_stateLock) { return _sections.Count; } }
        }

        public MutableInstSpecificStorageSection this[string key]
        {
            get { lock (_stateLock) { return _sections[key]; } }
            set
            {
                lock (_stateLock)
                {
                    // Adds the key if absent or replaces the section if present, then republishes
                    // the snapshot.
                    _sections[key] = value;
                    UpdateObservableList();
                }
            }
        }

        public IEnumerable<string> Keys
        {
            get { lock (_stateLock) { return _sections.Keys; } }
        }

        public IEnumerable<MutableInstSpecificStorageSection> Values
        {
            get { lock (_stateLock) { return _sections.Values; } }
        }

        public ReadOnlyObservableCollection<MutableInstSpecificStorageSection> SSEntries
        {
            get { lock (_stateLock) { return _readOnlySections; } }
        }

        public bool ContainsKey(string key)
        {
            lock (_stateLock) { return _sections.ContainsKey(key); }
        }

        public void Add(string key, MutableInstSpecificStorageSection section)
        {
            lock (_stateLock)
            {
                // Throws on a duplicate key, before the snapshot is rebuilt.
                _sections.Add(key, section);
                UpdateObservableList();
            }
        }

        /// <summary>
        /// Callers hold _stateLock, so the rebuild and the SSEntries notification run inside the
        /// lock.
        /// </summary>
        private void UpdateObservableList()
        {
            _readOnlySections = new ReadOnlyObservableCollection<MutableInstSpecificStorageSection>(new ObservableCollection<MutableInstSpecificStorageSection>(_sections.Values));
            this.NotifyPropertyChanged(() => this.SSEntries, this.SSEntries);
        }

        /// <summary>
        /// Passes the same dirty state to each section's change notification.
        /// </summary>
        internal void FireAllChanged(bool isDirty)
        {
            lock (_stateLock)
            {
                foreach (var section in _sections.Values)
                {
                    section.FireEntriesChanged(isDirty);
                }
            }
        }

        /// <summary>
        /// The section with an empty key has its entries copied individually into the top level;
        /// every other section becomes a single entry made by its own CreateSerializedData. The
        /// result is packed with the serializer name, so UnpackData with checkSerializer true
        /// accepts it. Entries sharing a name follow AddEntry's replace-or-reject rule.
        /// </summary>
        internal object[] CreateSerializedData()
        {
            var list = new SSFormattedList("<SerializeAllSections>");
            lock (_stateLock)
            {
                foreach (var key in _sections.Keys)
                {
                    var section = _sections[key];
                    if (String.IsNullOrEmpty(key))
                    {
                        foreach (var entry in section.Values)
                        {
                            list.AddEntry(entry);
                        }
                    }
                    else
                    {
                        list.AddEntry(_sections[key].CreateSerializedData());
                    }
                    
                }
            }
            // Packing runs outside the lock because the list is local to this call.
            var data = list.Pack(true);

            DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, "CreateSerializedData()", String.Format("Serialized {0} sections", _sections.Count));
            return data;
        }

        internal void ClearDirtyFlag()
        {
            lock (_stateLock)
            {
                foreach (var section in _sections.Values)
                {
                    section.IsDirty = false;
                }
            }
        }

        /// <summary>
        /// True if any section is dirty; an empty list returns false.
        /// </summary>
        internal bool GetDirtyFlag()
        {
            lock (_stateLock)
            {
                foreach (var section in _sections.Values)
                {
                    if (section.IsDirty) {return true;}
                }
            }
            return false;
        }
    }

    internal class StatusHandler : PropertyChangedBase, IDisposable
    {
        /// <summary>
        /// The first constructed instance; later instances return early from the constructor, start
        /// no thread and are not reached by PostStatusMessage.
        /// </summary>
        private static StatusHandler _theInstance;

        private string _currentStatus = String.Empty;
        private DateTime _lastSetTime = DateTime.MinValue;

        private bool _exiting;
        private ManualResetEvent _messagePosted = new ManualResetEvent(false);
        private Thread _resetStatusThread;

        public StatusHandler()
        {
            if (_theInstance != null) { return; }

            _resetStatusThread = new System.Threading.Thread(AutoResetThread);
            _resetStatusThread.IsBackground = true;
            _resetStatusThread.Name = "StatusHandler.ResetStatus";
            _resetStatusThread.Start();
            _theInstance = this;
        }

        static StatusHandler()
        {
        }

        /// <summary>
        /// Ignored until an instance exists.
        /// </summary>
        public static void PostStatusMessage(string message)
        {
            if (_theInstance == null) { return; }
            _theInstance.CurrentStatus = message;
        }

        public string CurrentStatus
        {
            get { return _currentStatus; }
            // The time is recorded even when the text is unchanged, so reposting the same message
            // extends the 30-second window; notification is raised only on an actual change.
            set
            {
                bool changed = _currentStatus != value;
                _currentStatus = value;
                _lastSetTime = DateTime.Now;
                if (changed) { this.NotifyPropertyChanged(() => CurrentStatus, _currentStatus); }
                if (!_exiting) { _messagePosted.Set(); }
            }
        }

        /// <summary>
        /// Sleeps on the event until a post, then polls once a second until 30 seconds have passed
        /// since the last set, then blanks the status. Set at t=0 and again at t=20, the status
        /// clears at about t=50. The event is reset before clearing so the next post wakes the loop
        /// again.
        /// </summary>
        private void AutoResetThread(object obj)
        {
            while (!_exiting)
            {
                _messagePosted.WaitOne();
                // Dispose sets the event to wake this wait, so the exit flag is rechecked here.
                if (_exiting) { return; }
                while ((DateTime.Now - _lastSetTime).TotalSeconds < 30)
                {
                    Thread.Sleep(1000); // 1 second
                    if (_exiting) { return; }
                }
                _messagePosted.Reset();
                if (_currentStatus != String.Empty)
                {
                    _currentStatus = String.Empty;
                    this.NotifyPropertyChanged(() => CurrentStatus, _currentStatus);
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // The timer measures Dispose and may be null, as the check below shows.
            DiagRuntimeIntervalTimer timer = DiagStatsUtils.ConditionallyCreateDiagTimer(System.Diagnostics.TraceLevel.Info, this, "Dispose()");

            // The flag is set before the event is signalled, so the woken thread sees it and
            // returns, letting Join complete within about a second.
            _exiting = true;
            _messagePosted.Set();
            if (_resetStatusThread != null) { _resetStatusThread.Join(); }   // only the first instance has the thread
            // Closed only after Join, so the thread never waits on a closed handle; the setter
            // skips Set once _exiting is true.
            _messagePosted.Close();

            if (timer != null) { timer.Stop(); }
        }

        #endregion
    }
}
