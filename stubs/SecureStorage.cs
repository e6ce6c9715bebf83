// Stand-in for Keysight.SA.Ccl.Pal.SecureStorage, the instrument's secure EEPROM: the InstrSpecific
// stream is kept in a file under the temp folder, and the instrument identity is a plain one.
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Keysight.SA.Ccl.Pal
{
    public static class SecureStorage
    {
        private static readonly SecureStream _instrSpecific = new SecureStream(Path.Combine(Path.GetTempPath(), "InstCommonServices.InstrSpecific.bin"));

        public static SecureStream InstrSpecific { get { return _instrSpecific; } }

        public static string ModelNumber { get { return "N9020B"; } }

        public static string SerialNumber { get { return "MY00000001"; } }

        public static bool IsModelNumberValid { get { return !string.IsNullOrEmpty(ModelNumber); } }

        public static bool IsSerialNumberValid { get { return !string.IsNullOrEmpty(SerialNumber); } }
    }

    /// <summary>
    /// A secure storage stream: items are added in memory and written all at once.
    /// </summary>
    public sealed class SecureStream
    {
        private const int Capacity = 64 * 1024;
        private readonly string _fileName;
        private ArrayList _items = new ArrayList();

        internal SecureStream(string fileName)
        {
            _fileName = fileName;
        }

        public void Read()
        {
            lock (this)
            {
                if (!File.Exists(_fileName))
                {
                    _items = new ArrayList();
                    return;
                }
                using (var stream = File.OpenRead(_fileName))
                {
                    _items = (ArrayList)new BinaryFormatter().Deserialize(stream);
                }
            }
        }

        public ArrayList Retrieve(Type itemType)
        {
            lock (this)
            {
                var result = new ArrayList();
                foreach (object item in _items)
                {
                    if (item != null && item.GetType() == itemType)
                        result.Add(item);
                }
                return result;
            }
        }

        public void Clear()
        {
            lock (this)
            {
                _items.Clear();
            }
        }

        public void Add(object item)
        {
            lock (this)
            {
                _items.Add(item);
            }
        }

        /// <summary>
        /// Writes the items; returns the bytes left free, negative when they exceed the capacity.
        /// </summary>
        public int Write()
        {
            lock (this)
            {
                using (var stream = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(stream, _items);
                    File.WriteAllBytes(_fileName, stream.ToArray());
                    return Capacity - (int)stream.Length;
                }
            }
        }
    }
}
