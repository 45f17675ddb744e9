/*
 * Persists one login session to a single file and reads it back. Save puts the session fields into
 * an inner JSON object, encrypts its UTF-8 bytes with Windows DPAPI for the current user, and
 * wraps the Base64 ciphertext in an outer JSON object tagged with a version number; Load reverses
 * these steps. All file access runs under one lock. Load deletes the file whenever it finds a
 * wrong version, no ciphertext, no token, or any failure while reading, decrypting or parsing, so
 * a bad file is dropped rather than read again. TestPath redirects the file location.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ValdeVik.Client.Services
{
    internal static class SessionStore
    {
        /// <summary>
        /// Written as "version" in the outer object; Load deletes any file whose version differs,
        /// so raising this discards every session saved before.
        /// </summary>
        private const int CurrentVersion = 1;
        private static readonly object Gate = new object();
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; data protected with different bytes
        /// fails to decrypt, and Load then deletes the file.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ValdeVik/session/v1");

        /// <summary>
        /// When non-empty, this path replaces AppPaths.Session for reading, writing and deleting,
        /// and EnsureDirectory creates its folder instead of the app root.
        /// </summary>
        internal static string TestPath { get; set; }

        private static string FilePath
        {
            get
            {
                if (!string.IsNullOrEmpty(TestPath))
                    return TestPath;
                return AppPaths.Session;
            }
        }

        /// <summary>
        /// Returns false when the folder can't be created, which makes Save skip writing. For a
        /// bare file name with no folder part, nothing is created and true is returned.
        /// </summary>
        private static bool EnsureDirectory()
        {
            if (string.IsNullOrEmpty(TestPath))
                return AppPaths.EnsureRoot();
            try
            {
                string folder = Path.GetDirectoryName(TestPath);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void Save(StoredSession session)
        {
            // A session without a token is never written, matching Load, which treats a missing
            // token as no session.
            if (session == null || string.IsNullOrEmpty(session.AccessToken))
                return;
            lock (Gate)
            {
                try
                {
                    if (!EnsureDirectory())
                        return;
                    // The expiry is stored as round-trip "o" text so ParseUtc can restore the same
                    // instant and kind.
                    var inner = new Dictionary<string, object>
                    {
                        { "access_token", session.AccessToken },
                        { "account_id", session.AccountId },
                        { "username", session.Username },
                        { "phone", session.Phone },
                        { "status", session.Status },
                        { "expires_at", session.ExpiresAtUtc.ToString("o") }
                    };
                    var serializer = new JavaScriptSerializer();
                    string innerJson = serializer.Serialize(inner);
                    byte[] plain = Encoding.UTF8.GetBytes(innerJson);
                    // CurrentUser scope means only the same Windows user can decrypt the file.
                    byte[] cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                    var root = new Dictionary<string, object>
                    {
                        { "version", CurrentVersion },
                        { "protected", Convert.ToBase64String(cipher) }
                    };
                    string json = serializer.Serialize(root);
                    // Writes UTF-8 without a byte-order mark, replacing any earlier file; every
                    // exception in Save is swallowed, so a failed save is silent to the caller.
                    File.WriteAllText(FilePath, json, new UTF8Encoding(false));
                }
                catch (Exception) { }
            }
        }

        public static StoredSession Load()
        {
            lock (Gate)
            {
                try
                {
                    if (!File.Exists(FilePath))
                        return null;
                    string json = File.ReadAllText(FilePath, Encoding.UTF8);
                    if (string.IsNullOrWhiteSpace(json))
                        return null;
                    var serializer = new JavaScriptSerializer();
                    var root = serializer.Deserialize<Dictionary<string, object>>(json);
                    // The version is read through its text form, so a missing or non-numeric value
                    // gives -1 and counts as a mismatch.
                    if (IntValue(root, "version") != CurrentVersion)
                    {
                        ClearLocked();
                        return null;
                    }
                    string cipherBase64 = TextValue(root, "protected");
                    if (string.IsNullOrEmpty(cipherBase64))
                    {
                        ClearLocked();
                        return null;
                    }
                    // Bad Base64, a failed Unprotect (another user or other entropy) or malformed
                    // inner JSON all throw and reach the catch below, which deletes the file.
                    byte[] cipher = Convert.FromBase64String(cipherBase64);
                    byte[] plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
                    string innerJson = Encoding.UTF8.GetString(plain);
                    var inner = serializer.Deserialize<Dictionary<string, object>>(innerJson);
                    string token = TextValue(inner, "access_token");
                    if (string.IsNullOrEmpty(token))
                    {
                        ClearLocked();
                        return null;
                    }
                    return new StoredSession
                    {
                        AccessToken = token,
                        AccountId = TextValue(inner, "account_id"),
                        Username = TextValue(inner, "username"),
                        Phone = TextValue(inner, "phone"),
                        Status = TextValue(inner, "status"),
                        ExpiresAtUtc = ParseUtc(TextValue(inner, "expires_at"))
                    };
                }
                catch (Exception)
                {
                    ClearLocked();
                    return null;
                }
            }
        }

        /// <summary>
        /// Load calls ClearLocked directly instead, since it already holds Gate.
        /// </summary>
        public static void Clear()
        {
            lock (Gate)
            {
                ClearLocked();
            }
        }

        /// <summary>
        /// The caller must hold Gate. Delete errors are ignored, so the file can still exist
        /// afterwards.
        /// </summary>
        private static void ClearLocked()
        {
            try
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Text with an offset parses to local time and is converted to UTC; text with no zone
        /// parses as Unspecified, which ToUniversalTime treats as local. Missing or unparseable
        /// text gives DateTime.MaxValue, so the session reads as never expiring.
        /// </summary>
        internal static DateTime ParseUtc(string raw)
        {
            DateTime value;
            if (!string.IsNullOrEmpty(raw) && DateTime.TryParse(raw, null,
                DateTimeStyles.RoundtripKind, out value))
            {
                if (value.Kind != DateTimeKind.Utc)
                    return value.ToUniversalTime();
                return value;
            }
            return DateTime.MaxValue;
        }

        /// <summary>
        /// Returns null for a null dictionary, an absent key or a null value; any other value
        /// becomes text through ToString.
        /// </summary>
        private static string TextValue(Dictionary<string, object> source, string key)
        {
            object raw;
            if (source != null && source.TryGetValue(key, out raw) && raw != null)
                return raw.ToString();
            return null;
        }

        private static int IntValue(Dictionary<string, object> source, string key)
        {
            int value;
            return int.TryParse(TextValue(source, key), out value) ? value : -1;
        }
    }
}
