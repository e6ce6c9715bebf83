// Replacement for the maker's library Agilent.SA.LogicalLicenses: the masked serializer of waveform
// license slot data exchanged with the xSA processes, and the deprecated slot table.
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Agilent.SA.LogicalLicenses
{
    public static class WfmDataSerializer
    {
        /// <summary>
        /// Binary-serializes the list and XORs each byte with the mask's bytes in turn.
        /// </summary>
        public static byte[] Serialize(ArrayList data, uint mask)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, data);
                return ApplyMask(stream.ToArray(), mask);
            }
        }

        /// <summary>
        /// Reverses Serialize(); false, with result left alone, when the data is not a masked ArrayList.
        /// </summary>
        public static bool Deserialize(byte[] data, uint mask, ref ArrayList result)
        {
            if (data == null || data.Length == 0)
                return false;

            try
            {
                using (var stream = new MemoryStream(ApplyMask((byte[])data.Clone(), mask)))
                {
                    var list = new BinaryFormatter().Deserialize(stream) as ArrayList;
                    if (list == null)
                        return false;
                    result = list;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static byte[] ApplyMask(byte[] bytes, uint mask)
        {
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] ^= (byte)(mask >> (8 * (i % 4)));
            return bytes;
        }
    }

    /// <summary>
    /// Deprecated waveform license slot table: slot key to its byte[] record.
    /// </summary>
    [Serializable]
    public class WaveformLicenseSlotHandler : Hashtable
    {
        protected WaveformLicenseSlotHandler(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// The byte[] records as a new list, the empty ones only when asked for.
        /// </summary>
        public ArrayList CreateSecureStorageData(bool includeEmptyRecords)
        {
            var data = new ArrayList();
            foreach (object record in Values)
            {
                var bytes = record as byte[];
                if (bytes != null && (includeEmptyRecords || bytes.Length > 0))
                    data.Add(bytes);
            }
            return data;
        }
    }
}
