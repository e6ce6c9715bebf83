using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    /// Challenge/response check of the clients of the remoted services: issues challenges per
    /// client name, answers a client's challenge from the key entry and checks a client's code
    /// with the validator key.
    /// </summary>
    internal sealed class AuthenticationService
    {
        /// <summary>
        /// Key entries are static and shared process-wide; validators and challenges belong to the
        /// single instance exposed by Instance.
        /// </summary>
        private static object _keyLock = new object();
        private static Dictionary<string, string[]> _keyEntries = new Dictionary<string, string[]>();
        private static AuthenticationService _instance = new AuthenticationService();

        private object _stateLock = new object();
        private Dictionary<string, string> _validators = new Dictionary<string, string>();
        private Dictionary<string, uint> _challenges = new Dictionary<string, uint>();

        internal static AuthenticationService Instance { get { return _instance; } }

        #region key entries

        internal static bool HasKeyEntry(string keyName)
        {
            lock (_keyLock)
            {
                return _keyEntries.ContainsKey(keyName);
            }
        }

        internal static void AddKey(string keyName, string forwardKeyPart, string reverseKeyPart)
        {
            lock (_keyLock)
            {
                // A second AddKey with the same name replaces the entry without error.
                _keyEntries[keyName] = new string[] { forwardKeyPart, reverseKeyPart };
            }
        }

        internal bool HasValidator(string keyName)
        {
            lock (_stateLock)
            {
                return _validators.ContainsKey(keyName);
            }
        }

        internal void AddValidator(string keyName, string validatorKey)
        {
            lock (_stateLock)
            {
                _validators[keyName] = validatorKey;
            }
        }

        #endregion

        #region challenge and response

        /// <summary>
        /// Issues a new non-zero challenge to the client name, replacing the one before.
        /// </summary>
        internal uint GenerateChallengeCode(string procConfigName)
        {
            lock (_stateLock)
            {
                uint challengeCode = 0;
                // 0 is the "no code" value that ValidateAuthorizationCode rejects, so it is never
                // issued.
                while (challengeCode == 0)
                {
                    challengeCode = (uint)KeyMangler.GenericRandomSequence.Next();
                }
                // One outstanding challenge per client name; issuing a new one makes answers to
                // the old one fail.
                _challenges[procConfigName] = challengeCode;
                return challengeCode;
            }
        }

        /// <summary>
        /// The answer to a client's challenge, derived from the key entry; 0 for an unknown key name.
        /// </summary>
        internal uint GenerateAuthCode(string procConfigName, uint challengeCode, string keyName)
        {
            string[] keyEntry;
            lock (_keyLock)
            {
                // Only the lookup is locked; the hash is computed outside the lock.
                if (!_keyEntries.TryGetValue(keyName, out keyEntry))
                    return 0;
            }
            return DeriveCode(procConfigName, challengeCode, keyEntry);
        }

        /// <summary>
        /// True only when a challenge was issued to the client name and the code is the one the
        /// validator key derives for it.
        /// </summary>
        internal bool ValidateAuthorizationCode(string procConfigName, uint code, string keyName)
        {
            // Rejecting 0 here also rejects any text that ChallengeCodeEntry.ParseCode could not
            // read.
            if (code == 0 || procConfigName == null)
                return false;

            lock (_stateLock)
            {
                string validatorKey;
                uint challengeCode;
                // The challenge is not removed on success, so the same code keeps validating until
                // the client is issued a new challenge.
                if (!_validators.TryGetValue(keyName, out validatorKey) || !_challenges.TryGetValue(procConfigName, out challengeCode))
                    return false;

                // The validator key goes in as a single part, so it matches only if it equals the
                // forward and reverse parts joined by "\n".
                return code == DeriveCode(procConfigName, challengeCode, validatorKey);
            }
        }

        /// <summary>
        /// First 32 bits of the SHA-1 hash of the key parts, the client name and the challenge.
        /// </summary>
        private static uint DeriveCode(string procConfigName, uint challengeCode, params string[] keyParts)
        {
            // For parts "a" and "b", client "c" and challenge 42, the material is "a\nb\nc\n42".
            string material = string.Join("\n", keyParts) + "\n" + procConfigName + "\n" + challengeCode.ToString();
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(material));
                // The first four hash bytes are read big-endian: 0x12, 0x34, 0x56, 0x78 gives
                // 0x12345678.
                return (uint)hash[0] << 24 | (uint)hash[1] << 16 | (uint)hash[2] << 8 | hash[3];
            }
        }

        #endregion
    }
}
