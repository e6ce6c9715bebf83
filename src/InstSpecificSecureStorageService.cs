/*
 * Keeps instrument-specific secure-storage data in memory as named sections, loads it from the
 * InstrSpecific stream and writes it back as one serialized object array. ReadSecureStorage fills
 * _sections from the current format (stored object[] items) and falls back to old bare
 * RegisteredEntry objects, which go into the common section keyed by the empty string. SaveSection
 * and the common-entry methods change sections under _stateLock, and the list's dirty flag drives
 * RequiresFlush. FlushtoSecureStorage then either starts one background lazy wait or puts a
 * snapshot on _pendingSSWrites at once. A single background DoSecureStorageWrite task, guarded by
 * _writeInProcess, writes the newest snapshot, and disposal requests a flush and then blocks until
 * nothing is dirty, waiting or being written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Security.Permissions;
using System.Threading.Tasks;

using Agilent.SA.InstInterfaces;
using Agilent.SA.SystemInternal;

using Keysight.SA.Ccl.Pal;

using RegisteredEntry = Agilent.Sa.SystemBase.InstSpecificSecureStorageManager.RegisteredEntry;

namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    /// Factory service for released instruments to write instrument specific data to secure storage
    /// </summary>
    internal sealed class InstSpecificSecureStorageService :
        ServiceImplementationBase<RemoteInstSpecificSecureStorageManagerShim>,
        IInstSpecificSecureStorageService, ICommonServiceStartupComplete, IHostIdInfo
    {
        #region Constructor and init

        /// <summary>
        /// Number of minutes a lazy flush holds off. DoEveryDispose also uses it as the count of
        /// seconds between its warnings.
        /// </summary>
        internal const double LazyFlushMinutesDefault = 30; // minutes between SS writes
        /// <summary>
        /// Static, and read again at every flush decision and at every lazy-wait start, so a change
        /// affects later flushes of every instance.
        /// </summary>
        internal static double LazyFlushMinutes = LazyFlushMinutesDefault; // modifiable for unit testing
        /// <summary>
        /// Key of the common section. It holds loose entries, including entries converted from the
        /// old storage scheme, and SaveSection treats this empty name differently from named
        /// sections.
        /// </summary>
        internal const string CommonSectionName = "";
        internal const string CustomerVisibleCommonSectionName = "<common>";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="doRemoting"></param>
        /// <remarks>
        /// This constructor gets called very early in startup and initialization processing in this class can only rely
        /// Keysight.SA.Ccl.Pal.SecureStorage class having been instantiated
        /// </remarks>
        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
        public InstSpecificSecureStorageService(bool doRemoting = true)
            : base(doRemoting)
        {
            // Subscribed before _constructionComplete is set. DoInitialization spins on that flag,
            // so the startup read cannot fire section changes before this handler is attached.
            _sections.PropertyChanged += Sections_PropertyChanged;
            // Set last, because DoInitialization polls this flag before it reads storage.
            _constructionComplete = true;
        }

        /// <summary>
        /// Create manager as remoting class
        /// </summary>
        /// <returns></returns>
        protected override RemoteInstSpecificSecureStorageManagerShim CreateRemoteShim()
        {
            // The shim gets this instance so that calls through the remoting interface act on this
            // service's sections.
            return new RemoteInstSpecificSecureStorageManagerShim(this);
        }

        /// <summary>
        /// Complete initialization; perform initial reading of saved data, call base class to signal completion
        /// </summary>
        protected override void DoInitialization()
        {
            // wait for constructor to complete so that object pointers are all set and case of events firing faster than callers can listen
            while (!_constructionComplete)
            {
                // The loop ends only after the constructor sets the flag. The 10 ms sleeps keep
                // the wait from spinning the CPU.
                System.Threading.Thread.Sleep(10);
            }
            // initiate reading at startup, returns when reading completes
            ReadSecureStorage();
            // Set after the read returns, whether or not the read found storage initialized; an
            // uninitialized read only posts a status and loads nothing.
            _startupComplete = true;
        }

        /// <summary>
        /// Forwards the section list's SSEntries change as this service's own SSEntries change, so
        /// anything bound to this service sees section contents change even when the collection
        /// object stays the same.
        /// </summary>
        void Sections_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // this changes as instrument state changes even though the collection itself does not change
            // so whenever we get a non-null collection changed event, fire a changed event here as well
            // so that any listeners of instrument state reload information about the SS sections
            if (e.PropertyName == "SSEntries")
            {
                NotifyPropertyChanged(() => SSEntries, SSEntries);
            }
        }

        /// <summary>
        /// The interface type exposed remotely
        /// </summary>
        protected override Type RemotingInterfaceType
        {
            get { return typeof(IRemoteInstSpecificSecureStorageManager); }
        }
#endregion

        #region Read/write data

        /// <summary>
        /// Returns an immutable form of the named section. When storage is still uninitialized, the
        /// name is unknown or the conversion throws, it returns an empty section with the requested
        /// name, so callers never receive null. The first call may trigger the whole storage read.
        /// </summary>
        public InstSpecificSecureStorageSection GetSection(string name)
        {
            if (!_ssInitialized)
            {
                // The read starts with IsSecureStorageInitialized, which is what sets
                // _ssInitialized, so the second test below sees the result of that probe.
                ReadSecureStorage();
                if (!_ssInitialized)
                {
                    return new InstSpecificSecureStorageSection(name, new string[0], new string[0], null);
                }
            }
            InstSpecificSecureStorageSection output = null;
            lock (_stateLock)
            {
                try
                {
                    if (_sections.ContainsKey(name))
                    {
                        // Converted while holding the lock, so a concurrent SaveSection or flush
                        // cannot change the section during the conversion.
                        output = _sections[name].ToImmutableSection();
                    }
                }
                catch (Exception ex)
                {
                    // The failure is only logged. output stays null and falls through to the empty
                    // section below.
                    string location = string.Format("GetSection('{0}')", name);
                    MessageLogger.Instance.PublishException(location, ex);
                    DiagStatsUtils.DebugReportException(this, location, ex);
                }
            }
            if (output == null)
            {
                output = new InstSpecificSecureStorageSection(name, new string[0], new string[0], null);
            }
            return output;            
        }

        /// <summary>
        /// Merges the given section into the stored section of the same name, creating and
        /// registering it when it is new, then requests a lazy flush if anything is dirty. Returns
        /// false when storage is not initialized or the update throws. The attribute demands that
        /// callers carry the given strong-name public key.
        /// </summary>
        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
        public bool SaveSection(InstSpecificSecureStorageSection section)
        {
            if (!this.IsSecureStorageInitialized)
            {
                // section.SectionName is read here before any lock, so a null section throws here,
                // not inside the guarded block.
                StatusHandler.PostStatusMessage(string.Format("Secure Storage not initialized, can't save section '{0}'", section.SectionName));
                return false;
            }
            bool retval = false;
            // Starts as the requested name, so the status message below still has a name if the
            // lookup throws before it is replaced.
            string sectionDescription = section.SectionName;
            lock (_stateLock)
            {
                try
                {
                    MutableInstSpecificStorageSection existingSection = null;
                    if (_sections.ContainsKey(section.SectionName))
                    {
                        existingSection = _sections[section.SectionName];
                    }
                    else
                    {
                        existingSection = new MutableInstSpecificStorageSection(section.SectionName);
                        _sections.Add(section.SectionName, existingSection);
                    }
                    sectionDescription = existingSection.Name;
                    // For the common section (empty or null name) Update is called with
                    // addMissingEntries false; every named section passes true.
                    bool addMissingEntries = !string.IsNullOrEmpty(section.SectionName);
                    retval = existingSection.Update(section, addMissingEntries);
                }
                catch (Exception ex)
                {
                    string location = string.Format("SaveSection('{0}')", section.SectionName);
                    MessageLogger.Instance.PublishException(location, ex);
                    DiagStatsUtils.DebugReportException(this, location, ex);
                }
            }
            // Posted whatever the outcome, after the lock is released, so status handling never
            // runs while _stateLock is held.
            StatusHandler.PostStatusMessage(string.Format("Section '{0}' update {1}", sectionDescription, retval ? "succeeded" : "failed"));
            // Taken from the whole list's dirty flag, so a pending change in any section, not only
            // this one, schedules the flush.
            this.RequiresFlush = _sections.GetDirtyFlag();
            if (this.RequiresFlush)
            {
                // Lazy request: because RequiresFlush just turned true, _requiresFlushSince is
                // about now, its age is under LazyFlushMinutes, and the write is normally deferred
                // rather than done at once.
                FlushtoSecureStorage(false, true);
            }
            return retval;
        }

        /// <summary>
        /// Each read reconciles the cached _requiresFlush with the section list's dirty flag.
        /// Changes made directly on sections, such as through the common-entry methods, therefore
        /// show up here without a separate notification.
        /// </summary>
        public bool RequiresFlush
        {
            get
            {
                lock (_stateLock)
                {
                    bool dirtyFlag = _sections.GetDirtyFlag();
                    if (_requiresFlush != dirtyFlag)
                    {
                        // Goes through the setter so _requiresFlushSince and the change
                        // notification stay in step. The setter's nested lock is re-entrant on the
                        // same thread.
                        this.RequiresFlush = dirtyFlag;
                    }
                }
                return this._requiresFlush;
            }
            private set
            {
                lock (_stateLock)
                {
                    if (_requiresFlush == value)
                    {
                        return;
                    }
                    _requiresFlush = value;
                    // Records when the data first became dirty; the time stays fixed while it
                    // stays dirty and resets to MinValue once clean. FlushtoSecureStorage measures
                    // the lazy delay from this time.
                    _requiresFlushSince = _requiresFlush ? DateTime.Now : DateTime.MinValue;
                }
                // Raised outside the lock. A listener reading RequiresFlush reconciles with the
                // dirty flag again.
                NotifyPropertyChanged(() => RequiresFlush, RequiresFlush);
            }
        }

        /// <summary>
        /// Neither forced nor lazy: writes right away if anything is dirty, otherwise returns
        /// without writing.
        /// </summary>
        public void RequestFlushtoSecureStorage()
        {
            // force flush only if something has been done
            FlushtoSecureStorage(false);
        }

        /// <summary>
        /// first method base class calls in dispose; runs on client thread
        /// </summary>
        protected override void DoOnceOnDispose()
        {
            // force a write if requested so that SS get up-to-date values of requested changes
            FlushtoSecureStorage(false);
        }
        
        /// <summary>
        /// base class call to do per-object dispose
        /// </summary>
        protected override void DoEveryDispose()
        {
            // Blocks with no time limit until AllDataFlushed is true, which includes waiting out
            // any lazy wait; that wait ends early once the object is disposed.
            DateTime startTime = DateTime.Now;
            // With the constant at 30, the first warning comes 30 seconds after the wait starts,
            // and each later one 30 seconds after the one before.
            DateTime nextMessageTime = startTime.AddSeconds(LazyFlushMinutesDefault);

            // wait until flush complete
            while (!this.AllDataFlushed)
            {
                // not sure what thread a write will happen on, so sleep allows for scheduling on thru-connection thread
                System.Threading.Thread.Sleep(100);

                // ~ every 30 seconds, report that still waiting
                if (DateTime.Now > nextMessageTime)
                {
                    DiagStatsUtils.DebugReportStatus(TraceLevel.Warning, this, "Dispose()", string.Format(
                        "Still waiting for SS Flush after {0}; RequiresFlush={1}, _writeInProcess={2}, _lazyFlushInProcess={3}",
                        (DateTime.Now - startTime).TotalSeconds.ToString("#,##0.0"),
                        _requiresFlush, _writeInProcess, _lazyFlushInProcess
                        ));
                    nextMessageTime = DateTime.Now.AddSeconds(LazyFlushMinutesDefault);
                }
            }
        }

        /// <summary>
        /// True only when nothing is dirty, no write task is running and no lazy wait is pending.
        /// Reading RequiresFlush here also reconciles it with the dirty flag.
        /// </summary>
        internal bool AllDataFlushed
        {
            get
            {
                lock (_stateLock)
                {
                    // A snapshot already queued but not yet picked up still counts as unflushed
                    // through _writeInProcess, which ForceFlushtoSecureStorage sets in the same
                    // lock that queues it.
                    if (this.RequiresFlush) return false;
                    if (_writeInProcess) return false;
                    if (_lazyFlushInProcess) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// This does a read from SS of any data on instrument and initializes internal data structures
        /// without loading anything for existing clients.
        /// </summary>
        private void ReadSecureStorage()
        {
            // With storage not initialized nothing is read, _sections stays as it was and the
            // dirty state is left untouched.
            if (!this.IsSecureStorageInitialized)
            {
                StatusHandler.PostStatusMessage("SecureStorage has not been initialized yet");
                return;
            }
            StatusHandler.PostStatusMessage("Reading InstrSpecific stream from SecureStorage");
            DiagRuntimeIntervalTimer timer = DiagStatsUtils.ConditionallyCreateDiagTimer(this, "Initialize");
            // The whole load runs under the lock, so no save or flush can see or write a
            // half-built set of sections.
            lock (_stateLock)
            {
                try
                {
                    // this is a critical step that can't fail for the rest of InstCommon's services depend on it
                    SecureStorage.InstrSpecific.Read();
                }
                catch (InvalidDataException e)
                {
                    // Read failures are only logged. Loading goes on to Retrieve, which then works
                    // on whatever the stream holds.
                    MessageLogger.Instance.PublishData("InvalidDataException while trying to read InstrSpecific data from eeprom: " + e.Message, EventLogEntryType.Error);
                }
                catch (IOException e)
                {
                    MessageLogger.Instance.PublishData("IOException (Hardware Failure) while trying to read InstrSpecific data from eeprom: " + e.Message, EventLogEntryType.Error);
                }
                catch (SecurityException e)
                {
                    MessageLogger.Instance.PublishData("SecurityException (calling assembly is not signed with Verisign digital certificate) while trying to read InstrSpecific data from eeprom: " + e.Message, EventLogEntryType.Error);
                }
                catch (InvalidOperationException e)
                {
                    MessageLogger.Instance.PublishData("InvalidOperationException (no eeprom found) while trying to read InstrSpecific data from eeprom: " + e.Message, EventLogEntryType.Error);
                }
                catch (Exception e)
                {
                    MessageLogger.Instance.PublishData(
                        string.Format("{0} while trying to read InstrSpecific data from eeprom: {1}", e.GetType().Name, e.Message),
                        EventLogEntryType.Error
                        );
                }

                // as a test, look for current storage scheme - one object array containing info for all instrument registered entries
                DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "Attempting to initialize registered entries via current storage format", typeof(object[]).Name);
                // Becomes true if any stored object[] unpacks successfully. It decides, together
                // with AllSectionsEmpty, whether the old scheme is tried.
                bool readCurrentScheme = false;
                try
                {
                    // The current format stores one object[] holding every section, as
                    // DoSecureStorageWrite writes it.
                    ArrayList items = SecureStorage.InstrSpecific.Retrieve(typeof(object[]));
                    if (items.Count > 0)
                    {
                        if (items.Count > 1)
                        {
                            // More than one item is not treated as an error. Each item goes
                            // through CreateSections, so later items update sections created by
                            // earlier ones.
                            DiagStatsUtils.DebugReportStatus(TraceLevel.Warning, this, "Read multiple entries from SecureStorage when expecting just one, will try to process all", "Count=" + items.Count);
                        }
                        foreach (object item in items)
                        {
                            // if we can not interpret the current storage scheme, fall thru and try the old storage scheme
                            if (!(item is object[]))
                            {
                                MessageLogger.Instance.PublishData(
                                    string.Format("SecureStorage contained an entry that did not map to object[]. Actual type={0}", item.GetType().Name),
                                    EventLogEntryType.Warning);
                                continue;
                            }
                            // Combined with |=, so a single successful item is enough to count the
                            // current scheme as read.
                            readCurrentScheme |= DeserializeData(item);
                            DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, "Initialized sections from SecureStorage", "Count: " + _sections.Count);
                        }
                    }
                }
                catch (MemberAccessException e)
                {
                    // An empty stream or one in the old scheme raises MemberAccessException here.
                    // It is not logged as an error; the old-scheme attempt below handles those
                    // cases.
                    if (InstCommonMainWindow.DebugSwitch.TraceWarning)
                    {
                        string s = "Initial SecureStorage SecureStreamId.InstrSpecific retrieval caught " + e.GetType().Name + "."
                            + System.Environment.NewLine + "    Either SecureStorage is uninitialized or it is has data in an old storage scheme."
                            + System.Environment.NewLine + "    Will initialize or convert to the new storage scheme.";
                    }
                }
                catch (Exception e)
                {
                    MessageLogger.Instance.PublishData(
                        string.Format("{0} while trying to retrieve InstrSpecific data from eeprom: {1}", e.GetType().Name, e.Message),
                        EventLogEntryType.Error
                        );
                }

                // we're reading the old storage scheme or there are no sections yet in new scheme
                if (!readCurrentScheme || this.AllSectionsEmpty)
                {
                    // in the old storage scheme the saved instrument data is just the registered entry objects written directly to secure storage.

                    DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "Attempting to initialize registered entries via old storage style", typeof(RegisteredEntry).Name);
                    try
                    {
                        // Runs when no current-format data unpacked, or when it did but every
                        // section is empty, so a stream holding only old-style entries is still
                        // picked up.
                        ArrayList items = SecureStorage.InstrSpecific.Retrieve(typeof(RegisteredEntry));
                        if (items != null && items.Count > 0)
                        {
                            // All old-style entries go into the common section.
                            MutableInstSpecificStorageSection commonSection = GetCommonSection();
                            foreach (object item in items)
                            {
                                if (!(item is RegisteredEntry))
                                {
                                    MessageLogger.Instance.PublishData(
                                        "SecureStorage contained an entry that did not map to RegisteredEntry. Actual type=" + item.GetType().Name,
                                        EventLogEntryType.Warning);
                                    continue;
                                }
                                RegisteredEntry regEntry = (RegisteredEntry)item;
                                // Each entry's object is re-serialized with BinaryFormatter and
                                // stored under its entry name and its type's short name. An entry
                                // whose object is null or fails to serialize gets an empty byte
                                // array.
                                SSFormattedEntry formattedEntry = new SSFormattedEntry(
                                    regEntry.EntryName, regEntry.EntryType.Name, SerializeRegistryEntry(regEntry.Entry, regEntry.EntryName));
                                // Added with false, and the single FireEntriesChanged below
                                // reports the whole batch.
                                commonSection.AddFormattedEntry(formattedEntry, false);
                                DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "Initializing registered entry from SecureStorage", formattedEntry);
                            }
                            commonSection.FireEntriesChanged(false);
                        }
                    }
                    catch (MemberAccessException e)
                    {
                        if (InstCommonMainWindow.DebugSwitch.TraceWarning)
                        {
                            string s = "Initial SecureStorage SecureStreamId.InstrSpecific retrieval caught " + e.GetType().Name + "." + System.Environment.NewLine
                                + "    Either SecureStorage is uninitialized or it is has data in the old direct storage scheme." + System.Environment.NewLine
                                + "    Will initialize or convert to the new storage scheme.";
                        }
                    }
                    catch (Exception e)
                    {
                        MessageLogger.Instance.PublishData(
                            string.Format("{0} while trying to retrieve InstrSpecific data from eeprom: {1}", e.GetType().Name, e.Message),
                            EventLogEntryType.Error
                            );
                    }
                }
                // Loaded or converted data is marked clean. Old-scheme entries converted above are
                // therefore not written back in the current format until some later change makes
                // the list dirty.
                _sections.ClearDirtyFlag();
                _requiresFlush = false;
                _requiresFlushSince = DateTime.MinValue;
            }
            // Reported after the lock is released. The counts add up every section, the common one
            // included.
            StatusHandler.PostStatusMessage(string.Format("InstrSpecific stream loaded, {0} entries in {1} sections",
                this.TotalEntryCount, this._sections.Count));
        }

        /// <summary>
        /// Deserialize obj[] data packaged by SerializedData; presumes we have the load lock for the duration
        /// </summary>
        /// <param name="dataObj"></param>
        /// <returns></returns>
        private bool DeserializeData(object dataObj)
        {
            // The temporary list is only a holder for the unpacked entries before they are spread
            // into _sections.
            SSFormattedList tempData = new SSFormattedList("<temp>");
            bool retval = tempData.UnpackData(dataObj, true, true);
            // Sections are built from whatever UnpackData produced even when it returns false;
            // only the return value tells the caller that unpacking failed.
            CreateSections(tempData);
            return retval;
        }

        /// <summary>
        /// update sections based on (maybe) multiple sections
        /// </summary>
        /// <param name="formattedEntries"></param>
        private void CreateSections(SSFormattedList formattedEntries)
        {
            // An entry whose type name is MutableInstSpecificStorageSection carries a whole
            // section. Every other entry is a loose entry and goes into the common section.
            MutableInstSpecificStorageSection commonSection = GetCommonSection();
            foreach (SSFormattedEntry e in formattedEntries.Values)
            {
                if (e.EntryTypeName == typeof(MutableInstSpecificStorageSection).Name)
                {
                    MutableInstSpecificStorageSection section = null;
                    if (_sections.ContainsKey(e.EntryName))
                    {
                        section = _sections[e.EntryName];
                    }
                    else
                    {
                        section = new MutableInstSpecificStorageSection(e.EntryName);
                        _sections.Add(e.EntryName, section);
                    }
                    // Existing sections are updated in place, so a section already in memory but
                    // absent from the stored data is kept.
                    section.UpdateFromSS(e.SerializedData);
                }
                else
                {
                    commonSection.AddFormattedEntry(e, true);
                }
            }
            // One change notification for the whole list after all entries are applied, with false
            // passed as the argument.
            _sections.FireAllChanged(false);
        }

        /// <summary>
        /// Creates and registers the common section the first time it is needed, so later calls
        /// return that same instance.
        /// </summary>
        private MutableInstSpecificStorageSection GetCommonSection()
        {
            MutableInstSpecificStorageSection commonSection = null;
            if (_sections.ContainsKey(CommonSectionName))
            {
                commonSection = _sections[CommonSectionName];
            }
            else
            {
                commonSection = new MutableInstSpecificStorageSection(CommonSectionName);
                _sections.Add(CommonSectionName, commonSection);
            }
            return commonSection;
        }

        /// <summary>
        /// Serialize an instrument registered entry's object
        /// </summary>
        /// <param name="target"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private byte[] SerializeRegistryEntry(object target, string name)
        {
            // A null target and a serialization failure both give an empty array rather than null
            // or an exception.
            byte[] data = new byte[0];
            if (target == null)
            {
                return data;
            }
            try
            {
                MemoryStream m = new MemoryStream();
                BinaryFormatter s = new BinaryFormatter();
                s.Serialize(m, target);
                // The buffer is sized from the stream length, and the stream is rewound before the
                // copy because Serialize leaves the position at the end. For example, 120
                // serialized bytes give a 120-byte array.
                data = new byte[m.Length];
                m.Seek(0, SeekOrigin.Begin);
                m.Read(data, 0, (int)m.Length);
                DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "SerializeEntry() serialized " + name, "Type: " + target.GetType().Name);
                m.Close();
            }
            catch (Exception ex)
            {
                string location = string.Format("serializing RegisteredEntry entry '{0}'", name);
                MessageLogger.Instance.PublishException(location, ex);
                DiagStatsUtils.DebugReportException(this, location, ex);
            }
            return data;
        }

        /// <summary>
        /// Respond to flush request with immediate write, lazy write or ignore request altogether based on current conditions
        /// </summary>
        /// <param name="force">force immediate write even if there were no any changes</param>
        /// <param name="lazyFlush">defer write via lazy flush</param>
        internal void FlushtoSecureStorage(bool force = false, bool lazyFlush = false)
        {
            // Chooses between doing nothing, an immediate snapshot-and-write, and a deferred
            // write, based on the dirty state, the time since the last write and the time since
            // the data became dirty.
            DiagRuntimeIntervalTimer timer = DiagStatsUtils.ConditionallyCreateDiagTimer(TraceLevel.Verbose, this, 
                string.Format("FlushtoSecureStorage(force={0}, lazyFlush={1})", force ? "Y" : "N", lazyFlush ? "Y" : "N"));
            // Without force, clean data ends the call here. RequiresFlush is re-read, so it also
            // reconciles with the dirty flag.
            if (!force && !this.RequiresFlush)
            {
                if (timer != null) timer.Stop("Nothing new to write");
                return;
            }
            string comment = "";
            // Zero when the data has no recorded dirty time. Zero is below any positive
            // LazyFlushMinutes, so the dirty-time test alone would choose lazy.
            TimeSpan timeSinceDirty = (_requiresFlushSince == DateTime.MinValue) ? TimeSpan.Zero : DateTime.Now - _requiresFlushSince;
            // With no write yet this is MaxValue, so only the dirty age decides. Dirty 10 minutes
            // ago with no prior write: 10 < 30 gives a lazy flush. Dirty 35 minutes ago and last
            // write 40 minutes ago: neither is under 30, so the write happens now.
            TimeSpan timeSinceWrite = (_lastWriteTime == DateTime.MinValue) ? TimeSpan.MaxValue : DateTime.Now - _lastWriteTime;
            // Disposal, force or a non-lazy request always write immediately. Otherwise the write
            // is deferred while either the last write or the first unsaved change is younger than
            // LazyFlushMinutes.
            if (!_disposed && !force && lazyFlush && ( 
                timeSinceWrite.TotalMinutes < LazyFlushMinutes || timeSinceDirty.TotalMinutes < LazyFlushMinutes))
            {
                // Only one lazy wait exists at a time. The waiting task takes its snapshot when it
                // finally writes, so it also carries any later changes.
                if (_lazyFlushInProcess)
                {
                    if (timer != null) timer.Stop("Lazy flush already waiting");
                    return;
                }
                comment = "Initiating lazy flush";
                lock (_stateLock)
                {
                    _lazyFlushInProcess = true;
                }
                NotifyPropertyChanged(() => SSLastStatusText, SSLastStatusText);
                // The wait runs on a background task, and its start time is now, so it targets now
                // plus LazyFlushMinutes.
                Task.Factory.StartNew(() => { LazyFlushToSecureStorage(DateTime.Now); });
            }
            else
            {
                comment = "Initiating flush now";
                // The snapshot is taken synchronously on this thread; the storage write itself
                // still happens on a background task.
                ForceFlushtoSecureStorage();
            }
            if (timer != null) timer.Stop(comment);
        }

        // lazy write waits until the target time, and ends early
        //     when the object moves to the disposed state since lazy flushes would prolong process exit
        //     when there is nothing new to write or a write has happened meanwhile
        private void LazyFlushToSecureStorage(DateTime startTime)
        {
            // Kept in a field so that SSLastStatusText can show when the deferred write is due.
            _lazyFlushTargetTime = startTime.AddMinutes(LazyFlushMinutes);
            DiagRuntimeIntervalTimer timer = DiagStatsUtils.ConditionallyCreateDiagTimer(TraceLevel.Warning, this, 
                "Lazy wait for Flush, targeting flush at " + _lazyFlushTargetTime.ToShortTimeString());
            try
            {
                // Checks every 2 seconds and stops early on disposal, when the data is clean, or
                // when a write finished after this wait began. It reads the _requiresFlush field,
                // which is not reconciled with the dirty flag.
                while (!_disposed && _requiresFlush && _lastWriteTime < startTime &&
                    DateTime.Now < _lazyFlushTargetTime)
                {
                    System.Threading.Thread.Sleep(2000);
                }
            }
            catch (Exception ex)
            {
                DiagStatsUtils.DebugReportException(this, "FlushtoSecureStorage() during lazy wait for Flush()", ex);
            }
            lock (_stateLock)
            {
                // Cleared before the decision below, so a lazy request arriving after this point
                // starts its own wait.
                _lazyFlushInProcess = false;
                _lazyFlushTargetTime = DateTime.MinValue;
            }
            NotifyPropertyChanged(() => SSLastStatusText, SSLastStatusText);
            // The property reconciles with the dirty flag here. A write that finished during the
            // wait normally leaves nothing to flush, and the flush is cancelled.
            if (RequiresFlush)
            {
                if (timer != null) timer.Stop("Invoking Flush");
                ForceFlushtoSecureStorage();
            }
            else
            {
                if (timer != null) timer.Stop("Flush cancelled");
            }
        }

        // force write
        private void ForceFlushtoSecureStorage()
        {
            // int.MinValue marks the free-byte count as unknown until the next write reports it.
            // The setter raises the change notifications, which read the getter, and the getter
            // waits while a write is running.
            SSRemainingBytes = int.MinValue;

            // Each write clears the stream and stores only what _sections holds. Writing before
            // the stored data has been loaded would replace everything saved with only the
            // in-memory sections.
            if (!_ssInitialized)
            {
                // this whole mechanism requires that all registered entries already exist, otherwise choatic data could get written on a
                // write request or if a value has changed after a read is requested but before it can complete; if a read hasn't been performed yet,
                // do so first
                ReadSecureStorage();
                if (!_ssInitialized)
                {
                    string text = "SecureStorage has not been initialized, ignoring write request";
                    StatusHandler.PostStatusMessage(text);
                    DiagStatsUtils.DebugReportStatus(TraceLevel.Warning, this, "SecureStorage.Add()", text);
                    return;
                }
            }
            DiagRuntimeIntervalTimer timer = DiagStatsUtils.ConditionallyCreateDiagTimer(TraceLevel.Warning, this, "Serialize Data for SecureStorage");
            lock (_stateLock)
            {
                try
                {
                    // The snapshot and the clearing of the dirty flag happen under the same lock,
                    // so any edit made after the snapshot makes the list dirty again and leads to
                    // another flush.
                    object[] serializedAllData = _sections.CreateSerializedData();
                    _pendingSSWrites.Enqueue(serializedAllData);
                    _sections.ClearDirtyFlag();
                    RequiresFlush = false;
                }
                catch (Exception ex)
                {
                    string text = "Error creating serialized data for SecureStorage";
                    MessageLogger.Instance.PublishException(text, ex);
                    StatusHandler.PostStatusMessage(text);
                    // On failure nothing is queued and the dirty flag stays set, so a later flush
                    // tries again.
                    return;
                }

                // If a write task is already running, it finds this snapshot when its loop checks
                // the queue again, or in its final check, so a second task is not started.
                if (!_writeInProcess)
                {
                    // the following write lock and status property changed events need to be locked since clients on several threads
                    // may initiate writes nearly simultaneously and a lazy flush may also complete and need to write
                    _writeInProcess = true;
                    NotifyPropertyChanged(() => SSLastStatusText, SSLastStatusText);
                    Task.Factory.StartNew(() => { DoSecureStorageWrite(); });
                }
            }
            if (timer != null) timer.Stop();
        }

        // write individual registered entries to secure storage
        // designed to be generic in handling other SS entries should they arise
        private void DoSecureStorageWrite()
        {
            // Holds the snapshot picked in the current pass; it is reused by later passes only
            // through the loop re-reading the queue.
            object serializedData = null;
            bool clearedStream = false;
            DiagRuntimeIntervalTimer timer = DiagStatsUtils.ConditionallyCreateDiagTimer(TraceLevel.Warning, this, "Write to SecureStorage");
            // Starts from the last known value, which is kept if no Write succeeds.
            int bytesFree = _ssBytesFree;
            try
            {
                // Repeats while snapshots keep arriving during a write, so one task can write
                // several times.
                while (_pendingSSWrites.Count > 0)
                {
                    lock (_stateLock)
                    {
                        if (_pendingSSWrites.Count == 0)
                        {
                            break;
                        }
                        // only the most recent serialized data needs to be written
                        while (_pendingSSWrites.Count > 0)
                        {
                            try
                            {
                                // Draining the queue keeps only the last snapshot dequeued. With
                                // snapshots A, B and C queued, serializedData ends as C and A and
                                // B are dropped, since C was taken from the newer section state.
                                serializedData = _pendingSSWrites.Dequeue();
                            }
                            catch (Exception ex)
                            {
                                string text = "Error retrieveing SS data from pending queue";
                                MessageLogger.Instance.PublishException(text, ex);
                                StatusHandler.PostStatusMessage(text);
                            }
                        }
                    }
                    try
                    {
                        // Clearing before adding leaves exactly one object[] in the stream, the
                        // form that ReadSecureStorage first tries to read.
                        SecureStorage.InstrSpecific.Clear();
                        DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, "Cleared all prior data from InstrSpecific stream");
                    }
                    catch (Exception ex)
                    {
                        string text = "Error clearing contents of SecureStreamId.InstrSpecific";
                        MessageLogger.Instance.PublishException(text, ex);
                        StatusHandler.PostStatusMessage(text);
                    }
                    try
                    {
                        // If Add fails, continue skips the Write for this snapshot and goes back
                        // to the queue check.
                        SecureStorage.InstrSpecific.Add(serializedData);
                        DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, "SecureStorage.Add()", string.Format("Added single object[] containing {0} registered entries", _sections.Count));
                    }
                    catch (Exception ex)
                    {
                        string text = "Error adding to SecureStreamId.InstrSpecific";
                        MessageLogger.Instance.PublishException(text, ex);
                        StatusHandler.PostStatusMessage(text);
                        continue;
                    }
                    try
                    {
                        DiagRuntimeIntervalTimer timer2 = DiagStatsUtils.ConditionallyCreateDiagTimer(TraceLevel.Verbose, this, "SS.Write(InstrSpecific stream)");
                        // Write returns the free byte count; a negative value is reported as a
                        // shortage by SecStoreBytesFreeToString.
                        bytesFree = SecureStorage.InstrSpecific.Write();
                        if (timer2 != null) timer2.Stop(SecStoreBytesFreeToString(bytesFree));
                        // Despite its name, clearedStream marks that at least one Write call
                        // returned without throwing.
                        clearedStream = true;
                    }
                    catch (Exception ex)
                    {
                        string text = "Error writing SecureStreamId.InstrSpecific to eeprom";
                        MessageLogger.Instance.PublishException(text, ex);
                        StatusHandler.PostStatusMessage(text);
                    }
                }
            }
            catch (Exception ex)
            {
                string text = "Error writing serialized data for SecureStorage";
                MessageLogger.Instance.PublishException(text, ex);
                StatusHandler.PostStatusMessage(text);
            }

            if (timer != null) timer.Stop(SecStoreBytesFreeToString(bytesFree));
            if (clearedStream)
            {
                lock (_stateLock)
                {
                    // Updated only after a successful Write. Any lazy wait that began earlier sees
                    // this time and ends early.
                    _lastWriteTime = DateTime.Now;
                    _writeCount++;
                    NotifyPropertyChanged(() => SSLastWriteText, SSLastWriteText);
                }
                StatusHandler.PostStatusMessage("Data for all sections written to SecureStorage");
            }
            lock (_stateLock)
            {
                _writeInProcess = false;
                // Set after _writeInProcess is cleared, so the change notifications from the
                // setter read the value without waiting.
                SSRemainingBytes = bytesFree;
                // Catches a snapshot queued after the loop's last check by a caller that found
                // _writeInProcess still true and therefore started no task.
                if (_pendingSSWrites.Count > 0)
                {
                    // data queued after the write loop ended, while this write was still in process
                    _writeInProcess = true;
                    Task.Factory.StartNew(() => { DoSecureStorageWrite(); });
                }
            }
            NotifyPropertyChanged(() => SSLastStatusText, SSLastStatusText);

            if (InstCommonMainWindow.DebugSwitch.TraceInfo)
            {
                MessageLogger.Instance.PublishData("InstCommonServices: Flush to SecureStorage complete", EventLogEntryType.Information);
            }
        }
        #endregion

        #region host data accessors

        /// <summary>
        /// Once true, the result never goes back to false. While false, storage is probed at most
        /// once every 20 seconds, and other calls in that window return false without probing.
        /// </summary>
        public bool IsSecureStorageInitialized
        {
            get
            {
                if (_ssInitialized)
                {
                    return _ssInitialized;
                }
                // only check every 20 seconds
                if ((DateTime.Now - _ssLastCheckInitializedTime).TotalSeconds < 20)
                {
                    // _ssLastCheckInitializedTime starts at MinValue, so the first call always
                    // reaches the probe below.
                    return _ssInitialized;
                }
                lock (_stateLock)
                {
                    // Checked again under the lock, because another thread may have finished a
                    // probe while this one waited.
                    if (_ssInitialized)
                    {
                        return _ssInitialized;
                    }
                    _ssLastCheckInitializedTime = DateTime.Now;
                    // "0" marks the model as not read; the check further down treats it like an
                    // empty model.
                    _hostIdModel = "0";
                        
                    try
                    {
                        _hostIdModel = SecureStorage.ModelNumber;
                        // A model number of NEXTGEN is turned into a failure, so the service stays
                        // uninitialized for that model.
                        if ( _hostIdModel.Equals("NEXTGEN", StringComparison.InvariantCultureIgnoreCase)) {
                            throw new InvalidDataException("SecureStorage model number 'NEXTGEN' indicates prior failure to initialize SecureStorage correctly");
                        }
                        // Both the model and the serial number have to be reported valid.
                        _ssInitialized = SecureStorage.IsModelNumberValid && SecureStorage.IsSerialNumberValid;
                    }
                    catch (Exception ex)
                    {
                        string location = "Reading model number from SecureStorage";
                        MessageLogger.Instance.PublishException(location, ex);
                        DiagStatsUtils.DebugReportStatus(TraceLevel.Warning, this, "IsSecureStorageInitialized", string.Format("{0} reading model number from SecureStorage", ex.GetType().Name, ex.Message));
                    }
                    // An exception, or a missing or "0" model, leaves the service uninitialized
                    // even if the validity flags were true.
                    if (string.IsNullOrEmpty(_hostIdModel) || _hostIdModel == "0")
                    {
                        _ssInitialized = false;
                    }
                    if (_ssInitialized)
                    {
                        try
                        {
                            // A failure here is only logged. Initialization stays true and
                            // _hostIdSerialNumber stays null.
                            _hostIdSerialNumber = SecureStorage.SerialNumber;
                        }
                        catch (Exception ex)
                        {
                            string location = "Reading serial number from SecureStorage";
                            MessageLogger.Instance.PublishException(location, ex);
                            DiagStatsUtils.DebugReportException(this, "IsSecureStorageInitialized - reading serial number from SecureStorage", ex);
                        }
                    }
                }
                // Only the call that probes successfully gets this far with true, because later
                // calls return on the fast path above; the notifications are therefore raised
                // once.
                if (_ssInitialized)
                {
                    NotifyPropertyChanged(() => SSLastStatusText, SSLastStatusText);
                    NotifyPropertyChanged(() => HostIdModel, HostIdModel);
                    NotifyPropertyChanged(() => HostIdSerialNumber, HostIdSerialNumber);
                }
                return _ssInitialized;
            }
        }

        public string HostIdModel
        {
            get
            {
                // if for some reason we don't get service startup complete, "HostIdService not initialized" on SS read performed.
                // to avoid this, insinuate sensible host id info before any SS initialization based on observed driver models
                const string sensibleDefaultModel = "N9010A";
                // Fallback values are returned until storage is initialized. Reading this property
                // can itself trigger a probe.
                if (!IsSecureStorageInitialized) return sensibleDefaultModel;
                return _hostIdModel;
            }
        }

        public string HostIdSerialNumber
        {
            get
            {
                // if for some reason we don't get service startup complete, "HostIdService not initialized" on SS read performed.
                // to avoid this, insinuate sensible host id info before any SS read
                const string sensibleDefaultSerial = "US12345678";
                if (!IsSecureStorageInitialized) return sensibleDefaultSerial;
                return _hostIdSerialNumber;
            }
        }

        /// <summary>
        /// int.MinValue is tested first because negating it overflows. For example, -150 gives
        /// "Byte shortage: 150" and 2048 gives "Free bytes: 2048".
        /// </summary>
        public static String SecStoreBytesFreeToString(int bytesAvailable)
        {
            if (bytesAvailable == int.MinValue) return "Unknown (writting/no write yet)";
            if (bytesAvailable < 0) return "Byte shortage: " + (-bytesAvailable).ToString();
            return "Free bytes: " + bytesAvailable.ToString();
        }

        #endregion

        #region test access

        /// <summary>
        /// signal calling thread to wait til dirty data is all written or
        /// timeout reached
        /// post-dispose - this is really only needed for tests
        /// </summary>
        internal void WaitForAllDataFlushed(int timeoutMS)
        {
            // Starts an immediate, non-lazy flush if anything is unflushed, then polls every 50
            // ms, calling DoEvents each time, until everything is flushed or timeoutMS has passed.
            // It logs a warning if data is still unflushed.
            StatusHandler.PostStatusMessage("Waiting for SS data flush to complete...");
            DateTime startTime = DateTime.Now;
            DateTime timeLimit = startTime.AddMilliseconds(timeoutMS);

            bool cleaned = this.AllDataFlushed;
            if (!cleaned)
            {
                // A pending lazy wait still counts as unflushed until its task ends, and this call
                // does not shorten that wait.
                FlushtoSecureStorage();

                while (!cleaned && DateTime.Now < timeLimit)
                {
                    System.Threading.Thread.Sleep(50);
                    DoEvents();
                    cleaned = this.AllDataFlushed;
                }
            }
            TimeSpan elapsed = DateTime.Now - startTime;
            StatusHandler.PostStatusMessage(
                string.Format("SS service ready to exit after {0}, all data flushed = {1}",
                    elapsed.TotalSeconds.ToString("#,##0.0"), cleaned));
            if (!cleaned)
            {
                MessageLogger.Instance.PublishData(
                    string.Format("InstCommonServices SecureStorage service exiting after {0}, all data not yet flushed",
                        elapsed.TotalSeconds.ToString("#,##0.0")), EventLogEntryType.Warning);
            }
        }

        #endregion

        #region common section entry access

        /// <summary>
        /// The common-entry methods work on the common section without taking _stateLock and
        /// request no flush. A change that sets the list's dirty flag is picked up through
        /// RequiresFlush and written by a later flush.
        /// </summary>
        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
        internal SSFormattedEntry GetCommonSectionEntry(string entryName)
        {
            return GetCommonSection().GetEntry(entryName);
        }

        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
        internal bool RemoveCommonSectionEntry(string entryName)
        {
            return GetCommonSection().RemoveEntry(entryName, true);
        }

        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
        internal bool HasCommonSectionEntry(string entryName)
        {
            return GetCommonSection().HasEntry(entryName);
        }

        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
        internal bool UpdateCommonSectionEntry(SSFormattedEntry formattedEntry)
        {
            return GetCommonSection().AddFormattedEntry(formattedEntry, true);
        }
        #endregion

        #region for unit testing
        internal int SectionCount
        {
            get { return _sections.Count; }
        }

        /// <summary>
        /// Adds up every section's entry count; the load status message reports this total.
        /// </summary>
        internal int TotalEntryCount
        {
            get
            {
                int count = 0;
                foreach (MutableInstSpecificStorageSection section in _sections.Values)
                {
                    count += section.Count;
                }
                return count;
            }
        }
        /// <summary>
        /// True when there are no sections or every section is empty. The load uses it to decide
        /// whether to try the old storage scheme as well.
        /// </summary>
        private bool AllSectionsEmpty
        {
            get
            {
                if (_sections.Count == 0) return true;
                foreach (MutableInstSpecificStorageSection section in _sections.Values)
                {
                    if (section.Count > 0) return false;
                }
                return true;
            }
        }
        #endregion

        #region Guis

        /// <summary>
        /// return _sections so that client window can reference host data without specific ref to RegisteredEntriesWindow class
        /// </summary>
        public ReadOnlyObservableCollection<MutableInstSpecificStorageSection> SSEntries
        {
            // Hands out the section list's own read-only view, so bindings follow changes to the
            // list.
            get { return this._sections.SSEntries; }
        }

        public string SSLastWriteText
        {
            get
            {
                // MinValue means this instance has not written since it started.
                if (_lastWriteTime == DateTime.MinValue) return "No write performed";
                return _lastWriteTime.ToShortDateString() + " " + _lastWriteTime.ToShortTimeString();
            }
        }

        public string SSRemainingBytesText
        {
            get
            {
                return SecStoreBytesFreeToString(_ssBytesFree);
            }
        }

        /// <summary>
        /// Picks the first state that applies, in this order: uninitialized, writing, lazy wait
        /// pending, dirty, written, then loaded. With _writeCount at 3 and a lazy wait pending, it
        /// reads "Saving #4 @" followed by the target time.
        /// </summary>
        public string SSLastStatusText
        {
            get
            {
                if (!_ssInitialized) return "SS Not Initialized";
                if (_writeInProcess) return string.Format("Saving #{0} ...", _writeCount + 1);
                // Between the lazy request and the task setting its target, the target is still
                // MinValue, so the estimate now plus LazyFlushMinutes is shown.
                if (_lazyFlushInProcess) return string.Format("Saving #{0} @ {1} ...", _writeCount + 1, 
                    _lazyFlushTargetTime > DateTime.MinValue ? _lazyFlushTargetTime.ToShortTimeString() : DateTime.Now.AddMinutes(LazyFlushMinutes).ToShortTimeString());
                if (_requiresFlush) return string.Format("Save #{0} Needed", _writeCount + 1);
                if (_lastWriteTime > DateTime.MinValue) return string.Format("SS Updated #{0}", _writeCount);
                return "Loaded from SS";
            }
        }


        /// <summary>
        /// The getter waits up to 20 seconds for a running write, polling every 100 ms, then
        /// returns the last stored value whatever the state.
        /// </summary>
        public int SSRemainingBytes
        {
            get
            {
                // if a write is in process, then wait for write to complete
                // otherwise if a prior write raised an exception, the return value will be unknown
                // this blocks the calling thread for not much time - overall a better solution than timing out the prop unit test
                DateTime waitTime = DateTime.Now.AddSeconds(20);
                while (_writeInProcess && DateTime.Now < waitTime)
                {
                    System.Threading.Thread.Sleep(100);
                }
                return _ssBytesFree;
            }
            private set
            {
                // Unchanged values raise no notifications. The notifications read the getter,
                // which waits while a write is running.
                if (_ssBytesFree == value) return;
                _ssBytesFree = value;
                NotifyPropertyChanged(() => SSRemainingBytes, SSRemainingBytes);
                NotifyPropertyChanged(() => SSRemainingBytesText, SSRemainingBytesText);
            }
        }
        #endregion

        #region members
        /// <summary>
        /// Set only by IsSecureStorageInitialized and never reset to false.
        /// </summary>
        bool _ssInitialized;
        bool _constructionComplete;
        /// <summary>
        /// All sections keyed by name, with the common section under the empty string.
        /// </summary>
        SSSectionList _sections = new SSSectionList();
        /// <summary>
        /// Snapshots waiting for the write task. Each pass writes only the newest one it dequeues.
        /// </summary>
        Queue<object[]> _pendingSSWrites = new Queue<object[]>();
        /// <summary>
        /// Time of the last probe that did not end in success; it limits probing to once every 20
        /// seconds.
        /// </summary>
        DateTime _ssLastCheckInitializedTime = DateTime.MinValue;

        DateTime _lastWriteTime = DateTime.MinValue;
        /// <summary>
        /// Counts successful writes; the status text shows the next number while saving.
        /// </summary>
        int _writeCount;
        /// <summary>
        /// int.MinValue means unknown, and a negative value means a shortage.
        /// </summary>
        int _ssBytesFree = int.MinValue;
        bool _requiresFlush;
        DateTime _requiresFlushSince = DateTime.MinValue;
        /// <summary>
        /// True from when a write task is started until it finishes. Together with the re-check at
        /// the end of DoSecureStorageWrite, this keeps at most one write task running.
        /// </summary>
        bool _writeInProcess;
        bool _lazyFlushInProcess;
        /// <summary>
        /// MinValue while no lazy wait has set its target.
        /// </summary>
        DateTime _lazyFlushTargetTime = DateTime.MinValue;
        private string _hostIdModel;
        private string _hostIdSerialNumber;

        #endregion
    }
}
