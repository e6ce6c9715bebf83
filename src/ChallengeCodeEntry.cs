using System;
using System.Collections.Generic;
using System.Text;

namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    /// Holds the challenge code keys, each key part only masked, and parses codes sent as text.
    /// </summary>
    internal static class ChallengeCodeEntry
    {
        private static object _stateLock = new object();
        private static Dictionary<string, byte[][]> _maskedKeys = new Dictionary<string, byte[][]>();

        internal static bool KeyExists(string keyName)
        {
            lock (_stateLock)
            {
                return _maskedKeys.ContainsKey(keyName);
            }
        }

        /// <summary>
        /// Both parts are masked outside the lock; a repeated name replaces the earlier entry.
        /// </summary>
        internal static void AddKey(string keyName, int mask, string highKeyPart, string baseKeyPart)
        {
            byte[][] maskedParts = new byte[][] { MaskKeyPart(highKeyPart, mask), MaskKeyPart(baseKeyPart, mask) };
            lock (_stateLock)
            {
                _maskedKeys[keyName] = maskedParts;
            }
        }

        /// <summary>
        /// The decimal number in the text; 0, which is never a valid code, for anything else.
        /// </summary>
        internal static uint ParseCode(string code)
        {
            uint parsedCode;
            // " 42 " parses as 42, while null, "abc", "-1" and "4294967296" all give 0.
            if (code == null || !uint.TryParse(code.Trim(), out parsedCode))
                return 0;
            return parsedCode;
        }

        private static byte[] MaskKeyPart(string keyPart, int mask)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(keyPart);
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] ^= (byte)(mask >> (8 * (i % 4)));
            return bytes;
        }
    }
}
