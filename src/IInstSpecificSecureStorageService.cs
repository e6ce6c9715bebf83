using Agilent.SA.InstInterfaces;

namespace Agilent.SA.InstCommonServices
{
    // Interface for secure storage on a per-instrument basis
    public interface IInstSpecificSecureStorageService: ICommonServiceStartupComplete
    {
        // Return InstSpecificSecureStorageSection 
        // This section will be a reference to the internal structure
        // and changes made to it will be reflected in the next save
        // This class is abstract and what is returned is the available class
        // lowest up on the object hierarchy (SA radio standard sections,
        // or user defined sections, or sections defined for a premium feature)
        InstSpecificSecureStorageSection GetSection(string name);

        // Save updates the secure storage on board only for the input section
        // This is a relatively high overhead call because it updates the section
        // internally and then re-saves and encrypts the entire.  This can take
        // as much as hundreds of ms
        bool SaveSection(InstSpecificSecureStorageSection section);

        // The number of bytes remaining for allocation of new sections
        // after the current set that has been allocated for use
        int SSRemainingBytes { get; }
        /// <summary>
        /// Reports whether held changes still need writing to secure storage.
        /// </summary>
        bool RequiresFlush { get; }
        /// <summary>
        /// Requests that write-out. Because a save re-encrypts the whole store, flushing once after
        /// several edits costs less than saving after each one.
        /// </summary>
        void RequestFlushtoSecureStorage();
    }
}
