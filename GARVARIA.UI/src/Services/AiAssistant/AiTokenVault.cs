using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace GARVARIA.UI.Services.AiAssistant
{
    /// <summary>
    /// Stores the AI provider's bearer token using AES-GCM with a machine-local key.
    ///
    /// Storage layout (per platform AppData convention):
    ///   Windows: %APPDATA%\Uniprime\AiAssistant\ai_token.bin
    ///   macOS:   ~/Library/Application Support/Bramevo/AiAssistant/ai_token.bin
    ///
    /// The blob is &lt;nonce:12 bytes&gt; &lt;tag:16 bytes&gt; &lt;ciphertext:n bytes&gt;.
    /// On TryRead failure (wrong key, file corrupted, manually edited) we return null
    /// and the caller treats it as "no key saved" — fail closed.
    /// </summary>
    public static class AiTokenVault
    {
        // Compiled-in pepper mixed into the key derivation.
        private const string Pepper = "<PEPPER_PLACEHOLDER>";
        /// <summary>
        /// The token file and the settings file share VaultDirectory, but only the token file is
        /// encrypted.
        /// </summary>
        private const string TokenFileName = "ai_token.bin";
        private const string SettingsFileName = "ai_settings.json";
        private const int GcmTagSize = 16;
        private const int NonceSize = 12;
        /// <summary>
        /// Serialises Save, TryRead and Clear, so within this process a read never sees a
        /// half-written blob. The settings methods do not take this lock.
        /// </summary>
        private static readonly object _gate = new();

        /// <summary>
        /// Creates the directory on every access. That can throw, and callers catch it.
        /// </summary>
        private static string VaultDirectory
        {
            get
            {
                // GetFolderPath with Create handles %APPDATA% on Windows and
                // ~/Library/Application Support on macOS without separate branches.
                var root = Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData,
                    Environment.SpecialFolderOption.Create);
                var dir = Path.Combine(root, "Bramevo", "AiAssistant");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>True when an encrypted token blob currently exists on disk.</summary>
        public static bool HasToken
        {
            get
            {
                // Checks existence only. A file that exists but cannot be decrypted still reports
                // true here, while TryRead returns null.
                try { return File.Exists(Path.Combine(VaultDirectory, TokenFileName)); }
                catch { return false; }
            }
        }

        /// <summary>Encrypt and persist <paramref name="token"/>. Pass <c>null</c>/empty to clear.</summary>
        public static void Save(string? token)
        {
            // Null, empty or whitespace-only input clears the stored token instead of saving it.
            if (string.IsNullOrWhiteSpace(token))
            {
                Clear();
                return;
            }
            lock (_gate)
            {
                var key = DeriveKey();
                // A fresh random nonce is used on every save. The key is fixed per machine and
                // user, so reusing a nonce would break GCM.
                var nonce = RandomNumberGenerator.GetBytes(NonceSize);
                var plaintext = Encoding.UTF8.GetBytes(token);
                var ciphertext = new byte[plaintext.Length];
                var tag = new byte[GcmTagSize];
                using (var aes = new AesGcm(key, GcmTagSize))
                    aes.Encrypt(nonce, plaintext, ciphertext, tag);

                // The layout is nonce, then tag, then ciphertext, and it must match the offsets in
                // TryRead. For example, a 40-byte token gives 12 + 16 + 40 = 68 bytes.
                var blob = new byte[NonceSize + GcmTagSize + ciphertext.Length];
                Buffer.BlockCopy(nonce, 0, blob, 0, NonceSize);
                Buffer.BlockCopy(tag, 0, blob, NonceSize, GcmTagSize);
                Buffer.BlockCopy(ciphertext, 0, blob, NonceSize + GcmTagSize, ciphertext.Length);

                var path = Path.Combine(VaultDirectory, TokenFileName);
                // Overwrites the file in place. The owner-only mode is applied afterwards.
                File.WriteAllBytes(path, blob);
                // chmod 0600 on Unix; Windows ACL handles itself by inheritance.
                try
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ||
                        RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        File.SetUnixFileMode(path,
                            UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    }
                }
                catch { /* non-fatal */ }
                // Zero buffers we own.
                CryptographicOperations.ZeroMemory(plaintext);
                CryptographicOperations.ZeroMemory(key);
            }
        }

        /// <summary>Read and decrypt. Returns null if nothing saved or the blob is unreadable.</summary>
        public static string? TryRead()
        {
            lock (_gate)
            {
                try
                {
                    var path = Path.Combine(VaultDirectory, TokenFileName);
                    if (!File.Exists(path)) return null;
                    var blob = File.ReadAllBytes(path);
                    // At least one ciphertext byte is required. Save never stores an empty token,
                    // because blank input clears instead.
                    if (blob.Length < NonceSize + GcmTagSize + 1) return null;
                    var nonce = new byte[NonceSize];
                    var tag = new byte[GcmTagSize];
                    var ciphertext = new byte[blob.Length - NonceSize - GcmTagSize];
                    Buffer.BlockCopy(blob, 0, nonce, 0, NonceSize);
                    Buffer.BlockCopy(blob, NonceSize, tag, 0, GcmTagSize);
                    Buffer.BlockCopy(blob, NonceSize + GcmTagSize, ciphertext, 0, ciphertext.Length);
                    var plaintext = new byte[ciphertext.Length];
                    var key = DeriveKey();
                    try
                    {
                        using var aes = new AesGcm(key, GcmTagSize);
                        // Decrypt checks the tag and throws CryptographicException on a mismatch.
                        // A wrong key or an edited byte therefore yields null rather than garbage
                        // text.
                        aes.Decrypt(nonce, ciphertext, tag, plaintext);
                        return Encoding.UTF8.GetString(plaintext);
                    }
                    finally
                    {
                        // This zeroes the byte buffer after the string has been built from it. The
                        // returned string itself is not cleared.
                        CryptographicOperations.ZeroMemory(plaintext);
                        CryptographicOperations.ZeroMemory(key);
                    }
                }
                catch (CryptographicException)
                {
                    // Tampered or wrong-machine-key blob. Treat as no-token so we
                    // fail closed.
                    return null;
                }
                catch { return null; }
            }
        }

        /// <summary>Wipe the encrypted token blob.</summary>
        public static void Clear()
        {
            lock (_gate)
            {
                try
                {
                    var path = Path.Combine(VaultDirectory, TokenFileName);
                    if (File.Exists(path)) File.Delete(path);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns an empty string both for a missing file and for a read error, so the caller
        /// cannot tell the two apart.
        /// </summary>
        internal static string ReadSettingsRaw()
        {
            try
            {
                var path = Path.Combine(VaultDirectory, SettingsFileName);
                return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Write errors are swallowed, and null contents write an empty file.
        /// </summary>
        internal static void WriteSettingsRaw(string contents)
        {
            try
            {
                var path = Path.Combine(VaultDirectory, SettingsFileName);
                File.WriteAllText(path, contents ?? string.Empty, Encoding.UTF8);
            }
            catch { }
        }

        // Machine-local key derivation: PBKDF2(pepper, SHA-256(userProfile + "|" + machineName), 200_000, 32 bytes).
        // Deterministic per machine and user, so no separate salt file is needed.
        private static byte[] DeriveKey()
        {
            // The key depends on the profile path and the machine name. Changing either makes
            // existing blobs unreadable, and TryRead then returns null.
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) ?? string.Empty;
            var machine = Environment.MachineName ?? string.Empty;
            var seedString = profile + "|" + machine;
            var seedHash = SHA256.HashData(Encoding.UTF8.GetBytes(seedString));
            // 200_000 iterations and a 32-byte output (AES-256). Changing either value makes
            // tokens that are already saved unreadable.
            return Rfc2898DeriveBytes.Pbkdf2(
                password: Pepper,
                salt: seedHash,
                iterations: 200_000,
                hashAlgorithm: HashAlgorithmName.SHA256,
                outputLength: 32);
        }
    }
}
