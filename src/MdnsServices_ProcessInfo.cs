using System;
using System.Text;

using Keysight.Ccl.Api.Lxi;

namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    /// The services an xSA advertises plus its SCPI telnet port, where any negative port means
    /// none. Combining ORs the service flags and keeps the lowest valid port.
    /// </summary>
    internal struct MdnsRegistrationInformation : IComparable<MdnsRegistrationInformation>
    {
        public MdnsServiceTypes ServicesSupported;
        public int ScpiTelnetPort;

        public MdnsRegistrationInformation(MdnsServiceTypes servicesSupported, int scpiTelnetPort)
        {
            ServicesSupported = servicesSupported;
            ScpiTelnetPort = scpiTelnetPort;
        }

        public MdnsRegistrationInformation(MdnsRegistrationInformation other)
            : this(other.ServicesSupported, other.ScpiTelnetPort)
        {
        }

        /// <summary>
        /// Example: ports 5001 and -1 give 5001, and ports 5001 and 5000 give 5000.
        /// </summary>
        public static MdnsRegistrationInformation Combine(MdnsRegistrationInformation info1, MdnsRegistrationInformation info2)
        {
            return new MdnsRegistrationInformation(info1.ServicesSupported | info2.ServicesSupported, PickLowest(info1.ScpiTelnetPort, info2.ScpiTelnetPort));
        }

        /// <summary>
        /// Changes this value in place. Because this is a struct, calling Add on a copy leaves the
        /// original unchanged.
        /// </summary>
        public void Add(MdnsRegistrationInformation other)
        {
            this.ServicesSupported |= other.ServicesSupported;
            this.ScpiTelnetPort = PickLowest(ScpiTelnetPort, other.ScpiTelnetPort);
        }

        /// <summary>
        /// Any negative port counts as absent, not only -1. When both are absent the result is
        /// normalized to -1.
        /// </summary>
        private static int PickLowest(int port1, int port2)
        {
            // If both are negative -> return -1
            if ((port1 < 0) && (port2 < 0)) return -1;

            // If port1 is not valid, return port2
            if (port1 < 0) return port2;
            // If port2 is not valid, return port1
            if (port2 < 0) return port1;

            // Otherwise, return the lowest
            return (port1 < port2) ? port1 : port2;
        }

        public override string ToString()
        {
            return String.Format("telnet={0}, services={1}", ScpiTelnetPort, ServicesSupported.ToString());
        }

        #region IComparable<MdnsRegistrationInformation> Members

        /// <summary>
        /// Identity value for Add: empty flags and port -1, so adding any value to it yields that
        /// value.
        /// </summary>
        public static readonly MdnsRegistrationInformation DefaultValue = new MdnsRegistrationInformation(default(MdnsServiceTypes), -1);

        /// <summary>
        /// Orders by port first and then by flags. It returns zero only when both match, which
        /// UpdateCombinedMdnsInformation treats as "no change".
        /// </summary>
        public int CompareTo(MdnsRegistrationInformation other)
        {
            int result = 0;

            result = this.ScpiTelnetPort.CompareTo(other.ScpiTelnetPort);
            if (result != 0) return result;

            result = this.ServicesSupported.CompareTo(other.ServicesSupported);
            return result;
        }

        #endregion IComparable<MdnsRegistrationInformation> Members
    }

#pragma warning disable 659
    /// <summary>
    /// Editable copy of one secure storage section. It tracks whether it holds changes not yet
    /// written, and raises property notifications for a view.
    /// </summary>
    internal class MutableInstSpecificStorageSection : PropertyChangedBase, IComparable<MutableInstSpecificStorageSection>
    {
        private string _sectionName;
        private bool _isDirty;
        private SSFormattedList _entries;
        private DateTime _isDirtySince = DateTime.MinValue;

        public MutableInstSpecificStorageSection(string name)
        {
            _sectionName = name;
            _entries = new SSFormattedList(name);
        }

        public string Key { get { return _sectionName; } }
        /// <summary>
        /// A null or empty section name is shown as the customer-visible common section name. Key
        /// still returns the raw name.
        /// </summary>
        public string Name { get { return (string.IsNullOrEmpty(_sectionName)) ? InstSpecificSecureStorageService.CustomerVisibleCommonSectionName : _sectionName; } }
        /// <summary>
        /// Example: entries "A" and "B" give "A, B", and an empty section gives an empty string.
        /// </summary>
        public string EntryNames
        {
            get
            {
                StringBuilder builder = new StringBuilder();
                foreach (string str in _entries.Keys)
                {
                    if (builder.Length > 0)
                        builder.Append(", ");
                    builder.Append(str);
                }
                return builder.ToString();
            }
        }

        public bool IsDirty
        {
            get { return _isDirty; }
            internal set
            {
                // Timestamp and notifications change only on a real transition. Marking an already
                // dirty section dirty again keeps its original dirty-since time.
                if (value != _isDirty)
                {
                    _isDirty = value;
                    _isDirtySince = _isDirty ? DateTime.Now : DateTime.MinValue;
                    NotifyPropertyChanged(() => this.IsDirty, _isDirty, System.Diagnostics.TraceLevel.Verbose);
                    NotifyPropertyChanged(() => this.IsDirtyText, this.IsDirtyText, System.Diagnostics.TraceLevel.Verbose);
                    NotifyPropertyChanged(() => this.DirtySinceText, this.DirtySinceText, System.Diagnostics.TraceLevel.Verbose);
                }
            }
        }

        public string IsDirtyText
        {
            get
            {
                if (!_isDirty)
                    return "N";
                return "Y";
            }
        }

        public string DirtySinceText
        {
            get
            {
                if (!_isDirty)
                    return string.Empty;
                return _isDirtySince.ToShortTimeString();
            }
        }


        public int Count { get { return _entries.Count; } }

        public SSFormattedEntry[] Values { get { return _entries.Values; } }

        public string[] Keys { get { return _entries.Keys; } }

        public bool Update(Agilent.SA.InstInterfaces.InstSpecificSecureStorageSection immutableSection, bool clearExisting = true)
        {
            // A section with another name is refused and reported as unchanged. Nothing is cleared
            // in that case.
            if (_sectionName != immutableSection.SectionName)
                return false;

            // clearing existing entries is a change too, even when no entry is added back
            bool changed = clearExisting && _entries.Count > 0;
            if (clearExisting)
                _entries.Clear();

            // The three waveform license entries are copied only when the source is the common
            // section. Coming from any other section they are dropped.
            foreach (string entryName in immutableSection.EntryNames)
            {
                // Don't add in entries that are meant to exist only in the common section
                if (IsCommonSection(immutableSection.SectionName) || !IsCommonSectionOnlyEntry(entryName))
                    changed |= AddRawEntry(entryName, immutableSection.GetEntryTypeName(entryName), immutableSection.GetSerializedData(entryName), false);
            }

            if (changed)
            {
                // Marked dirty because the merged content now differs from what was loaded from
                // storage.
                FireEntriesChanged(true);
            }
            return changed;
        }

        private bool IsCommonSectionOnlyEntry(string entryName)
        {
            if (entryName == "WaveformLicSlotSystemEncoded") return true;
            if (entryName == "WaveformLicenseSlotMetadata") return true;
            if (entryName == "WaveformLicSlots") return true;
            return false;
        }

        private bool IsCommonSection(string sectionName)
        {
            if (sectionName == InstSpecificSecureStorageService.CommonSectionName) return true;
            return false;
        }

        /// <summary>
        /// Replaces all entries with the object graph produced by CreateSerializedData. A
        /// successful load leaves the section clean, since it matches storage.
        /// </summary>
        public bool UpdateFromSS(byte[] serializedData)
        {
            // Null or empty input leaves the existing entries untouched and returns false.
            if ((serializedData == null) || (serializedData.Length == 0))
            {
                DiagStatsUtils.DebugReportStatus(System.Diagnostics.TraceLevel.Verbose, this, "UpdateFromSS() cannot deserialize empty data", _sectionName);
                return false;
            }
            object deserializedObj = null;
            bool success = false;

            // Deserialize section
            if (serializedData.Length != 0)
            {
                try
                {
                    using (System.IO.MemoryStream stm = new System.IO.MemoryStream(serializedData))
                    {
                        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binFormatter = new
                                        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                        deserializedObj = binFormatter.Deserialize(stm);
                        DiagStatsUtils.DebugReportStatus(System.Diagnostics.TraceLevel.Verbose, this, "UpdateFromSS() deserialized", _sectionName);
                    }
                }
                catch (Exception e)
                {
                    // Insert exception into the message log
                    string msg = string.Format("{0} deserializing SecureStorage section '{1}'", e.GetType().Name, this._sectionName);
                    // A payload that fails to deserialize is logged. The existing entries are left
                    // as they were and false is returned.
                    Agilent.SA.SystemInternal.MessageLogger.Instance.PublishException(msg, e);
                    DiagStatsUtils.DebugReportStatus(System.Diagnostics.TraceLevel.Error, this, msg, e.Message);
                    return false;
                }

                // checkSerializer false matches Pack(addSerializer: false) in
                // CreateSerializedData. clear true drops entries absent from the stored data.
                success = _entries.UnpackData(deserializedObj, checkSerializer: false, clear: true);
            }
            else
            {
                _entries.Clear();
                success = true;
            }
            if (success)
            {
                // Passing false because the content now matches persistent storage.
                FireEntriesChanged(false);
            }

            return success;
        }

        public bool AddFormattedEntry(SSFormattedEntry entry, bool fireNotification = true)
        {
            bool success = _entries.AddEntry(entry);
            if (success && fireNotification)
                FireEntriesChanged(true);
            return success;
        }

        /// <summary>
        /// With fireNotification false, callers such as Update and FromImmutableSection can add
        /// several entries and notify once.
        /// </summary>
        public bool AddRawEntry(string entryName, string entryTypeName, byte[] serializedData, bool fireNotification = true)
        {
            bool success = _entries.AddEntry(entryName, entryTypeName, serializedData);
            if (success && fireNotification)
                FireEntriesChanged(true);
            return success;
        }

        /// <summary>
        /// Always raises the EntryNames and Count notifications, even when IsDirty does not change.
        /// </summary>
        internal void FireEntriesChanged(bool isDirty)
        {
            this.IsDirty = isDirty;
            NotifyPropertyChanged(() => this.EntryNames, this.EntryNames, System.Diagnostics.TraceLevel.Verbose);
            NotifyPropertyChanged(() => this.Count, this.Count, System.Diagnostics.TraceLevel.Verbose);
        }

        /// <summary>
        /// Snapshot in the list's value order. The three arrays stay index-aligned.
        /// </summary>
        public Agilent.SA.InstInterfaces.InstSpecificSecureStorageSection ToImmutableSection()
        {
            var names = new System.Collections.Generic.List<string>();
            var typeNames = new System.Collections.Generic.List<string>();
            var dataList = new System.Collections.Generic.List<byte[]>();

            foreach (var entry in _entries.Values)
            {
                names.Add(entry.EntryName);
                typeNames.Add(entry.EntryTypeName);
                dataList.Add(entry.SerializedData);
            }
            return new Agilent.SA.InstInterfaces.InstSpecificSecureStorageSection(this._sectionName,
                        names.ToArray(), typeNames.ToArray(), dataList.ToArray());
        }

        public static MutableInstSpecificStorageSection FromImmutableSection(Agilent.SA.InstInterfaces.InstSpecificSecureStorageSection immutable)
        {
            var section = new MutableInstSpecificStorageSection(immutable.SectionName);
            foreach (var entryName in immutable.EntryNames)
            {
                var entryTypeName = immutable.GetEntryTypeName(entryName);
                // Entries with a null or empty type name are skipped without notice.
                if (!string.IsNullOrEmpty(entryTypeName))
                {
                    var serializedData = immutable.GetSerializedData(entryName);
                    section.AddRawEntry(entryName, entryTypeName, serializedData, false);
                }
            }
            // A new section always starts dirty, even when empty, because it has not been written
            // to storage yet.
            section.FireEntriesChanged(true);
            return section;
        }


        public int CompareTo(MutableInstSpecificStorageSection other)
        {
            // Culture-sensitive comparison of the raw section names. It throws when this section's
            // name is null.
            return this._sectionName.CompareTo(other._sectionName);
        }

        public override string ToString()
        {
            return string.Format("{0}: # entries={1}", _sectionName, _entries.Count);
        }

        public override string DebugName
        {
            get { return string.Format("{0}[{1}]", this.GetType().Name, this.Name); }
        }

        /// <summary>
        /// Serializes the whole section into one entry named after the section. If Pack returns
        /// null or serialization throws, the entry carries an empty byte array instead of failing.
        /// </summary>
        internal SSFormattedEntry CreateSerializedData()
        {
            object[] objArray = this._entries.Pack(addSerializer: false);

            byte[] buff = new Byte[0];
            if (objArray != null)
            {
                try
                {
                    // Create a memory stream and wrap it in a binary formatter
                    System.IO.MemoryStream stream = new System.IO.MemoryStream();
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binFormatter = new
                            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                    // Use the formatter to serialize the object graph to a stream
                    binFormatter.Serialize(stream, objArray);

                    // Convert to a buffer of <byte>s. We don't just return the
                    // MemoryStream as the public data because it's mutable.
                    buff = new Byte[stream.Length];
                    // Serialize leaves the position at the end, so the stream must be rewound
                    // before reading it back.
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                    stream.Read(buff, 0, (int)stream.Length);
                    DiagStatsUtils.DebugReportStatus(System.Diagnostics.TraceLevel.Info, this, "CreateSerializedData()", string.Format("serialized section into a byte[{0}]", buff.Length));
                    stream.Close();
                }
                catch (Exception e)
                {
                    // Insert exception into the message log
                    string msg = String.Format("{0} serializing SecureStorage entry", e.GetType().Name);
                    Agilent.SA.SystemInternal.MessageLogger.Instance.PublishException(msg, e);
                    DiagStatsUtils.DebugReportStatus(System.Diagnostics.TraceLevel.Error, this, msg, e.Message);
                }
            }

            // The class name is recorded as the entry type, so this entry can be told apart from
            // ordinary entries.
            return new SSFormattedEntry(this._sectionName, typeof(MutableInstSpecificStorageSection).Name, buff);
        }

        /// <summary>
        /// Returns null when no entry of that name exists.
        /// </summary>
        internal SSFormattedEntry GetEntry(string entryName)
        {
            if (this._entries.ContainsKey(entryName))
                return this._entries.GetEntry(entryName);
            return null;
        }

        internal bool RemoveEntry(string entryName, bool fireNotification = true)
        {
            bool rv = this._entries.RemoveEntry(entryName);
            if (rv && fireNotification)
            {
                FireEntriesChanged(true);
            }
            return rv;
        }

        internal bool HasEntry(string entryName)
        {
            return this._entries.ContainsKey(entryName);
        }
    }

    /// <summary>
    /// Defines a collection of ProcessDataLineItems. The collection itself exposes
    /// a read-only version of the collection via the 'Entries' property.
    /// </summary>
    internal class ProcessDataCollection : PropertyChangedBase
    {
        /// <summary>
        /// Invoked on whichever thread made the change, including task-pool threads started by this
        /// class.
        /// </summary>
        internal CountChangedDelegate CountChanged;
        internal MdnsRegistrationChangedDelegate MdnsRegistrationChanged;

        // We actually expose a read only version of the collection so the consumer
        // can display it but not modify it.
        private System.Collections.ObjectModel.ReadOnlyObservableCollection<ProcessDataLineItem> _readOnlyCollection;

        // This is the dictionary containing the line items.
        private System.Collections.Generic.Dictionary<int, ProcessDataLineItem> _lineItems
                        = new System.Collections.Generic.Dictionary<int, ProcessDataLineItem>();
        private System.Collections.ObjectModel.ObservableCollection<ProcessDataLineItem> _lineItemCollection
                        = new System.Collections.ObjectModel.ObservableCollection<ProcessDataLineItem>();

        // Changes to mDNS information (affecting the aggregated state of all xSAs) must be cached/handled
        // seperatly from the 'last message received' because the began/exiting of an xSA latches and affects
        // the combined information.
        private MdnsRegistrationInformation _lastMdnsInfo = MdnsRegistrationInformation.DefaultValue;

        private object _stateLock = new object();

        public ProcessDataCollection()
        {
            lock (_stateLock)
            {
                // Wraps the same underlying collection, so regenerating _lineItemCollection shows
                // through Entries without a new wrapper.
                this._readOnlyCollection = new System.Collections.ObjectModel.ReadOnlyObservableCollection<ProcessDataLineItem>(_lineItemCollection);
            }
        }

        public System.Collections.ObjectModel.ReadOnlyObservableCollection<ProcessDataLineItem> Entries
        {
            get { return _readOnlyCollection; }
        }

        /// <summary>
        /// Reconciles the tracked items, keyed by process ID, against a fresh process snapshot.
        /// </summary>
        public void Update(System.Diagnostics.Process[] processes)
        {
            bool regenerate = false;

            // Taken before the lock and compared afterwards to decide whether CountChanged fires.
            int preUpdateCount = XsaProcessCount;
            int preUpdateEntryCount = _lineItems.Count;

            // True means the process was seen in this snapshot. False means it is tracked but was
            // absent.
            System.Collections.Generic.Dictionary<int, bool> unProcessed = new System.Collections.Generic.Dictionary<int, bool>();

            lock (_stateLock)
            {

                // First we need to go across our current entries, update them
                // and then create new entries. We have to update first otherwise
                // we wonder if a process is being closed, while we're adding it at
                // the same time.

                // Get a list of processes not yet updated
                foreach (System.Diagnostics.Process process in processes)
                {
                    // Get the pID
                    int pid = process.Id;
                    // A process ID that appears twice in the snapshot is counted once.
                    if (!unProcessed.ContainsKey(pid))
                        unProcessed.Add(pid, true);

                    if (_lineItems.ContainsKey(pid))
                    {
                        ProcessDataLineItem lineItem = _lineItems[pid];

                        // Items created from an announcement whose process lookup failed have no
                        // Process. The enumerated one is attached here.
                        if (lineItem.Process == null)
                        {
                            lineItem.Process = process;
                        }
                        else
                        {
                            lineItem.Refresh(true);
                        }
                    }
                    else
                    {
                        ProcessDataLineItem item = new ProcessDataLineItem(process, ProcessDataLineItem.NA_Value);
                        _lineItems.Add(pid, item);
                        regenerate = true;
                    }
                }

                // If we have another update coming, we don't want to remove
                // 'probably closed' entries, because this could disturb the running
                // process.
                if (!regenerate)
                {
                    // Get a list of tracked items that weren't in the most recent update
                    foreach (int nextPid in _lineItems.Keys)
                    {
                        // Only items missing from the snapshot are removal candidates. They are
                        // removed only if HasExited, so a process briefly missing from enumeration
                        // stays tracked.
                        if (!unProcessed.ContainsKey(nextPid))
                            unProcessed.Add(nextPid, false);
                    }

                    // Let them know about the update (so they can update themselves, or clean up as appropriate)
                    foreach (int pid in unProcessed.Keys)
                    {
                        if ((!unProcessed[pid]) && (_lineItems[pid].HasExited))
                        {
                            _lineItems.Remove(pid);
                            regenerate = true;
                        }
                    }
                }

                // If the count changed (1) as a result of a new item in the list, or (2) one item going away,
                // then we need to regenerate our underlying collection, which is what the 'Entries' property returns.
                if (regenerate)
                {
                    RegenerateCollection();
                }
            }

            // Only fire the event if the count changed
            if ((preUpdateCount != XsaProcessCount) || (preUpdateEntryCount != _lineItems.Count))
            {
                // Fires when either the xSA count or the raw entry count changed. One can change
                // without the other, e.g. when a non-xSA process appears.
                FireCountChanged();
            }
        }

        /// <summary>
        /// The start message is sent on a separate thread and can arrive before the process shows
        /// up in a Process enumeration.
        /// </summary>
        public void AddStartAnnoucement(int pid, string procConfigName)
        {
            int oldCount = XsaProcessCount;

            lock (_stateLock)
            {
                if (_lineItems.ContainsKey(pid))
                {
                    _lineItems[pid].StartAnnounced(procConfigName);
                }
                else
                {
                    // This is the condition where we get the message before we've had a chance to refresh.
                    // We need to proactively do so. This is possible because the start message is sent in a
                    // seperate thread thus could be received before the process is enumerated by System.Diagnostics.

                    System.Diagnostics.Process thisProcess = null;
                    try
                    {
                        // If the process is already gone this throws. The item is then tracked
                        // with a null Process.
                        thisProcess = System.Diagnostics.Process.GetProcessById(pid);
                    }
                    catch
                    {
                    }
                    var item = new ProcessDataLineItem(thisProcess, procConfigName);
                    item.StartAnnounced(procConfigName);
                    _lineItems.Add(pid, item);
                    RegenerateCollection();
                }
            }

            if (oldCount != XsaProcessCount)
                FireCountChanged();
        }

        public void AddExitAnnouncement(int pid, string procConfigName)
        {
            lock (_stateLock)
            {
                if (_lineItems.ContainsKey(pid))
                {
                    _lineItems[pid].ExitAnnounced(procConfigName);
                    // The item stays tracked, flagged as exiting, until OnProcessExited removes
                    // it.
                    if (_lineItems[pid].Process != null)
                        _lineItems[pid].Process.Exited += this.OnProcessExited;
                }
                else
                {
                    // This is the condition where we get the message before we've had a chance to refresh.
                    // We need to proactively do so. This is possible because the exit message is sent in a
                    // seperate thread thus could be received before the process is enumerated by System.Diagnostics.

                    System.Diagnostics.Process thisProcess = null;
                    try
                    {
                        thisProcess = System.Diagnostics.Process.GetProcessById(pid);
                    }
                    catch
                    {
                    }
                    var item = new ProcessDataLineItem(thisProcess, procConfigName);
                    item.ExitAnnounced(procConfigName);
                    _lineItems.Add(pid, item);
                    if (thisProcess != null)
                        thisProcess.Exited += this.OnProcessExited;
                    RegenerateCollection();
                }
            }

            // Fires unconditionally, unlike the start path, so the mDNS aggregate is recomputed on
            // every exit announcement.
            FireCountChanged();
        }

        /// <summary>
        /// When process exits, remove it from our current list.
        /// The Process.WaitForExit() (and non-blocking one) is not terribly reliable,
        /// it produced the error (when closing because of a dialog):
        ///    Process has exited, so the requested information is not available.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnProcessExited(object sender, EventArgs e)
        {
            var proc = sender as System.Diagnostics.Process;
            if (proc != null)
            {
                try
                {
                    // Unsubscribed first, so each subscription is handled at most once.
                    proc.Exited -= OnProcessExited;
                    // If reading Id throws, the catch swallows it and this path does not remove
                    // the item.
                    int pid = proc.Id;

                    // Using .Exited can mean that the some of the Process class properties aren't available
                    // and we get an exception.  Doing BeginInvoke (to main view thread) may help.  But
                    // it didn't. So, changing this implementation for just a Task to cleanup the process list.
                    System.Threading.Tasks.Task.Factory.StartNew(() => RemoveProcess(pid));
                }
                catch { }
            }
        }
        private void RemoveProcess(int pid)
        {
            bool dataChanged = false;

            lock (_stateLock)
            {
                if (_lineItems.ContainsKey(pid))
                {
                    _lineItems.Remove(pid);
                    dataChanged = true;

                    // If the count changed (1) as a result of a new item in the list, or (2) one item going away,
                    // then we need to regenerate our underlying collection, which is what the 'Entries' property returns.
                    RegenerateCollection();
                }
            }

            if (dataChanged)
                FireCountChanged();
        }

        /// <summary>
        /// Also recomputes the mDNS aggregate, because a count change means the set of contributing
        /// xSAs changed.
        /// </summary>
        private void FireCountChanged()
        {
            if (this.CountChanged != null)
                CountChanged(this.XsaProcessCount);
            UpdateCombinedMdnsInformation();
        }

        public ProcessDataLineItem GetProcessData(int pid)
        {
            lock (_stateLock)
            {
                if (!_lineItems.ContainsKey(pid))
                    return null;

                return _lineItems[pid];
            }
        }

        /// <summary>
        /// Returns the first match in dictionary order. Multiple SICL items are not distinguished.
        /// </summary>
        internal ProcessDataLineItem GetSiclProcess()
        {
            lock (_stateLock)
            {
                foreach (ProcessDataLineItem item in _lineItems.Values)
                {
                    if (item.IsSiclLanD)
                        return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Without a view dispatcher Entries is never refreshed, although _lineItems still holds
        /// the data.
        /// </summary>
        private void RegenerateCollection()
        {
            // Invoke the action that creates a new light weight collection
            // and of course we do that in the proper context
            if (PropertyChangedBase.ViewDispatcher == null)
                return;

            // Callers hold _stateLock on other threads. BeginInvoke queues the work instead of
            // waiting for the view thread, which itself needs that lock to regenerate.
            if (InvokeRequired)
            {
                PropertyChangedBase.ViewDispatcher.Dispatcher.BeginInvoke(new EmptyDelegate(RegenerateCollection));
            }
            else
            {
                // Monitor locks are re-entrant, so a direct call from a lock holder on the view
                // thread does not block itself.
                lock (_stateLock)
                {
                    _lineItemCollection.Clear();
                    foreach (ProcessDataLineItem item in _lineItems.Values)
                    {
                        _lineItemCollection.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Blocks the caller for at most 6 rounds. Rounds start at least 1.5 s apart and are polled
        /// every 200 ms, giving about 8 s before it gives up.
        /// </summary>
        internal void SilentlyCloseAllXSAs()
        {
            DateTime timerRef = DateTime.Now;
            DateTime lastUpdateSent = DateTime.MinValue;
            TimeSpan elapsedSeconds = TimeSpan.Zero;
            double updateRate = 1.5;
            int maxAttempts = 6;
            int attempts = 0;

            DiagStatsUtils.DebugReportStatus(System.Diagnostics.TraceLevel.Verbose, this, string.Format("SilentlyCloseAllXSAs() starting to close xSA processes, currently {0} xSA processes running", this.XsaProcessCount));

            // Ends early as soon as XsaProcessCount reaches zero.
            while ((attempts < maxAttempts) && (this.XsaProcessCount > 0))
            {
                // Limit updates sent to each item; hence allowing the process
                // to (perhaps) respond to the close message and whatever else
                // it needs to do.
                if ((DateTime.Now - lastUpdateSent).TotalSeconds >= updateRate)
                {
                    // Thread protect the operation, but we don't want to stay locked,
                    // so we cache the list
                    ProcessDataLineItem[] itemCache = null;
                    lock (_stateLock)
                    {
                        // Copied under the lock, and then closed without holding it, so Update and
                        // announcements are not blocked while each item is closed.
                        itemCache = new ProcessDataLineItem[_lineItems.Count];
                        _lineItems.Values.CopyTo(itemCache, 0);
                    }

                    // Ask each entry to close the instrument if they could be an xSA
                    foreach (ProcessDataLineItem item in itemCache)
                    {
                        try
                        {
                            // An exception from one item does not stop the rest from being asked
                            // to close.
                            item.SilentlyCloseXSA();
                        }
                        catch
                        {
                        }
                    }
                    lastUpdateSent = DateTime.Now;
                    attempts++;
                }

                System.Threading.Thread.Sleep(200);
                elapsedSeconds = DateTime.Now - timerRef;
            }

            DiagStatsUtils.DebugReportStatus(System.Diagnostics.TraceLevel.Info, this, string.Format("SilentlyCloseAllXSAs() after {0} attempts in {1} sec, {2} xSA processes running", attempts, elapsedSeconds.TotalSeconds.ToString("#0.000"), this.XsaProcessCount));
        }

        internal bool Tracking(int pid)
        {
            lock (_stateLock)
            {
                return _lineItems.ContainsKey(pid);
            }
        }

        /// <summary>
        /// Counts only xSAs that are neither exited nor exiting, and leaves out vshost wrappers
        /// without a start announcement.
        /// </summary>
        internal int XsaProcessCount
        {
            get
            {
                int val = 0;
                lock (_stateLock)
                {
                    val = _lineItems.Count;

                    // Checking each process is an overkill, but the WaitForExit() call
                    // of the Process class may not be 100% reliable, so we manually
                    // check each process
                    if (val > 0)
                    {
                        foreach (ProcessDataLineItem item in _lineItems.Values)
                        {
                            if (item.HasExited || item.IsExiting || !item.IsXSA)
                                val--;
                            // A p ID of -1 occurs when we no longer have a handle on the ID because
                            // the app exited. This occurs when we have launched a vShost app (due to
                            // VS debug settings), becauses it is a wrapper around it.  These would not
                            // have .StartAnnounceTime, so don't count them.
                            else if (item.IsXsaVshost && item.StartAnnouceTime == ProcessDataLineItem.NA_Value)
                                val--;
                        }
                    }

                    // It shouldn't happen, but theoretically we could
                    // have negative processes then returned, so fix that.
                    if (val < 0)
                        val = 0;
                }
                return val;
            }
        }

        public int XsaExitingCount
        {
            get
            {
                int val = 0;
                lock (_stateLock)
                {
                    // Checking each process is an overkill, but the WaitForExit() call
                    // of the Process class may not be 100% reliable, so we manually
                    // check each process
                    foreach (ProcessDataLineItem item in _lineItems.Values)
                    {
                        if (item.IsExiting)
                            val++;
                    }
                }
                return val;
            }
        }

        public bool IsSiclLanDAlive
        {
            get
            {
                lock (_stateLock)
                {
                    foreach (ProcessDataLineItem item in _lineItems.Values)
                    {
                        if (item.IsSiclLanD && !item.HasExited)
                            return true;
                    }
                }
                return false;
            }
        }

        public bool IsLaunchXsaAlive
        {
            get
            {
                lock (_stateLock)
                {
                    foreach (ProcessDataLineItem item in _lineItems.Values)
                    {
                        if (item.IsLaunchXSA && !item.HasExited)
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Registration for an untracked process is dropped. It is not kept for a later start
        /// announcement.
        /// </summary>
        internal void RegisterMdnsServices(int procId, string procConfigName, MdnsRegistrationInformation regInfo)
        {
            lock (_stateLock)
            {
                if (!_lineItems.ContainsKey(procId)) return;

                _lineItems[procId].MdnsInformation = regInfo;
            }

            // Recomputed on a task-pool thread, so the caller is not blocked and the change event
            // fires off the caller's thread.
            System.Threading.Tasks.Task.Factory.StartNew(() => UpdateCombinedMdnsInformation());
        }

        /// <summary>
        /// Aggregate the mDNS information supplied by each running (and exiting) xSA and
        /// inform our listeners when it's been changed.
        /// </summary>
        private void UpdateCombinedMdnsInformation()
        {
            bool changed = false;

            lock (_stateLock)
            {
                MdnsRegistrationInformation currentServices = MdnsRegistrationInformation.DefaultValue;

                foreach (ProcessDataLineItem item in _lineItems.Values)
                {
                    // Exiting xSAs keep contributing until they have actually exited, unlike in
                    // XsaProcessCount.
                    if (item.IsXSA && !item.HasExited)
                        currentServices.Add(item.MdnsInformation);
                }

                // The change event fires only when the port or the service flags really differ.
                if (_lastMdnsInfo.CompareTo(currentServices) != 0)
                {
                    DiagStatsUtils.DebugReportStatus(System.Diagnostics.TraceLevel.Info, this,
                                string.Format("Updating mDNS info from '{0}' to '{1}'", this._lastMdnsInfo.ToString(), currentServices.ToString()));
                    this._lastMdnsInfo = currentServices;
                    changed = true;
                }
            }

            if (changed)
            {
                FireMdnsRegistrationChanged();
            }
        }

        private void FireMdnsRegistrationChanged()
        {
            if (MdnsRegistrationChanged != null)
                MdnsRegistrationChanged(_lastMdnsInfo);
        }
    }
#pragma warning restore 659
}
