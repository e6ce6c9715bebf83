// Replacement for the maker's library Agilent.Sa.SystemBase: the record of the old secure storage
// scheme, which InstSpecificSecureStorageService converts to sections.
using System;

namespace Agilent.Sa.SystemBase
{
    public static class InstSpecificSecureStorageManager
    {
        [Serializable]
        public class RegisteredEntry
        {
            public string EntryName;
            public Type EntryType;
            public object Entry;
        }
    }
}
