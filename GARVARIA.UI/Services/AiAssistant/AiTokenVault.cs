using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace GARVARIA.UI.Services.AiAssistant;

// Cross-platform encrypted storage for the AI provider token.
//
// Design — Credential Locker style:
//   - Token (the secret the user pastes in Settings) is encrypted with
//     AES-GCM under a key derived via PBKDF2-SHA256 (200k iterations) from
//     the pepper, salted with SHA-256 of (user profile path | machine name).
//   - The encrypted blob is written to the per-user application-data
//     folder under an app-specific subdirectory (Bramevo/AiAssistant).
//   - A non-secret settings sibling (ai_settings.json) carries Provider /
//     Model / ProxyBaseUrl / Temperature / MaxOutputTokens — those are NOT
//     sensitive and live next to the credential for ease of discovery.
//
// Security posture:
//   - Reading a file requires AES-GCM tag verification — file tampering is
//     detected at decrypt time and the vault returns null instead of a
//     corrupted token.
//   - Moving the credential file to another computer or user account
//     invalidates the key, so the blob is useless outside this install.
//
// Threat-model caveat: this defends against off-disk theft (backup
// browsing, casual file grabs). A process already running as the same OS
// user can re-derive the same key from the same inputs.
public static class AiTokenVault
{
    // Pepper is a project-specific constant used as the PBKDF2 password;
    // combined with the machine + user identity it yields the per-install key.
    private const string Pepper = "<AI_VAULT_PEPPER>";

    /// <summary>
    /// File names inside VaultDirectory. Changing them orphans existing tokens and settings.
    /// </summary>
    private const string TokenFileName = "ai_token.bin";
    private const string VoiceTokenFileName = "ai_voice_token.bin";
    private const string SettingsFileName = "ai_settings.json";
    /// <summary>
    /// The blob layout depends on these sizes; SaveTo and TryReadFrom must agree on them.
    /// </summary>
    private const int GcmTagSize = 16;
    private const int NonceSize = 12;

    /// <summary>
    /// One process-wide lock serializes token reads, writes and deletes. The settings file methods
    /// do not take it.
    /// </summary>
    private static readonly object _gate = new();

    // ── public surface ──────────────────────────────────────────────────────

    private static string VaultDirectory
    {
        get
        {
            // The Create option asks the runtime to create the base application-data folder if
            // needed. CreateDirectory then adds the app subfolder and is a no-op when it already
            // exists.
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                    Environment.SpecialFolderOption.Create),
                "Bramevo", "AiAssistant");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static bool HasToken => FileExists(TokenFileName);
    public static bool HasVoiceToken => FileExists(VoiceTokenFileName);

    /// <summary>
    /// Reports presence only. A file that exists can still fail to decrypt in TryReadFrom.
    /// </summary>
    private static bool FileExists(string fileName)
    {
        try { return File.Exists(Path.Combine(VaultDirectory, fileName)); }
        catch { return false; }
    }

    public static void Save(string token)
        => SaveTo(TokenFileName, token);

    public static void SaveVoiceToken(string token)
        => SaveTo(VoiceTokenFileName, token);

    private static void SaveTo(string fileName, string token)
    {
        // Saving a blank token deletes the stored one rather than encrypting an empty string.
        if (string.IsNullOrWhiteSpace(token))
        {
            ClearFile(fileName);
            return;
        }

        lock (_gate)
        {
            // The key is re-derived on each save (200k PBKDF2 rounds) and not cached, so every
            // save and read pays that cost.
            var key = DeriveKey();
            // A fresh random 12-byte nonce on every save. Reusing a nonce under the same derived
            // key would break AES-GCM.
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var plain = Encoding.UTF8.GetBytes(token);
            // GCM ciphertext is the same length as the plaintext; authentication lives in the
            // separate 16-byte tag.
            var cipher = new byte[plain.Length];
            var tag = new byte[GcmTagSize];

            using (var gcm = new AesGcm(key, GcmTagSize))
            {
                gcm.Encrypt(nonce, plain, cipher, tag);
            }

            // Layout: [12 nonce][16 tag][N ctxt]
            var blob = new byte[NonceSize + GcmTagSize + cipher.Length];
            // Nonce at 0, tag at 12, ciphertext from 28. TryReadFrom slices with the same offsets.
            Buffer.BlockCopy(nonce, 0, blob, 0, NonceSize);
            Buffer.BlockCopy(tag, 0, blob, NonceSize, GcmTagSize);
            Buffer.BlockCopy(cipher, 0, blob, NonceSize + GcmTagSize, cipher.Length);

            var path = Path.Combine(VaultDirectory, fileName);
            // Overwrites any previous token. The write is not atomic, so an interrupted write
            // leaves a blob that later fails to decrypt and reads as null.
            File.WriteAllBytes(path, blob);

            // Best-effort: lock down file permissions on POSIX.
            try
            {
                // Permission tightening runs only on macOS and Linux and happens after the write,
                // so the file briefly has default permissions.
                var os = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ||
                         RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
                if (os)
                {
                    File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
            }
            catch { /* platform without unix modes — ignore */ }

            // Defensive cleanup of plaintext from working memory.
            CryptographicOperations.ZeroMemory(plain);
            // Zeroing is skipped if an earlier step throws. The token string itself stays in
            // managed memory regardless.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static string? TryRead()
        => TryReadFrom(TokenFileName);

    public static string? TryReadVoiceToken()
        => TryReadFrom(VoiceTokenFileName);

    /// <summary>
    /// Returns null for a missing, short, tampered, foreign-machine or unreadable file alike;
    /// callers cannot tell these apart.
    /// </summary>
    private static string? TryReadFrom(string fileName)
    {
        lock (_gate)
        {
            try
            {
                var path = Path.Combine(VaultDirectory, fileName);
                // The key is only derived once a file exists, avoiding PBKDF2 work when there is
                // nothing to read.
                if (!File.Exists(path)) return null;
                var blob = File.ReadAllBytes(path);
                // Minimum is 29 bytes, so a blob with an empty ciphertext is rejected even though
                // SaveTo never writes one.
                if (blob.Length < NonceSize + GcmTagSize + 1) return null;

                var nonce = new byte[NonceSize];
                var tag = new byte[GcmTagSize];
                var cipher = new byte[blob.Length - NonceSize - GcmTagSize];
                Buffer.BlockCopy(blob, 0, nonce, 0, NonceSize);
                Buffer.BlockCopy(blob, NonceSize, tag, 0, GcmTagSize);
                Buffer.BlockCopy(blob, NonceSize + GcmTagSize, cipher, 0, cipher.Length);

                var plain = new byte[cipher.Length];
                // The key must match the one used at save time. A different profile path or
                // machine name yields another key and a tag failure.
                var key = DeriveKey();
                try
                {
                    using var gcm = new AesGcm(key, GcmTagSize);
                    // Throws CryptographicException on tag mismatch before any plaintext is
                    // returned.
                    gcm.Decrypt(nonce, cipher, tag, plain);
                    return Encoding.UTF8.GetString(plain);
                }
                finally
                {
                    // The finally runs after the string is built, so zeroing the buffer does not
                    // affect the returned token.
                    CryptographicOperations.ZeroMemory(plain);
                    CryptographicOperations.ZeroMemory(key);
                }
            }
            catch (CryptographicException)
            {
                // Tag mismatch — wrong account / corrupted file. Don't blow
                // up the app; pretend nothing is there so the user can re-enter it.
                return null;
            }
            catch
            {
                // I/O and other errors are swallowed the same way, so a vault problem never
                // surfaces as an exception.
                return null;
            }
        }
    }

    /// <summary>
    /// Removes both tokens. The settings JSON is left in place.
    /// </summary>
    public static void Clear()
    {
        ClearFile(TokenFileName);
        ClearFile(VoiceTokenFileName);
    }

    /// <summary>
    /// Deletion errors are ignored, so a token may still exist after this returns.
    /// </summary>
    private static void ClearFile(string fileName)
    {
        lock (_gate)
        {
            try
            {
                var path = Path.Combine(VaultDirectory, fileName);
                if (File.Exists(path)) File.Delete(path);
            }
            catch { /* ignore — best effort */ }
        }
    }

    // Plain (non-secret) JSON settings stored next to the encrypted blob.
    // Provider/Model/ProxyBaseUrl/Temperature/MaxOutputTokens live here.
    internal static string ReadSettingsRaw()
    {
        try
        {
            string path = Path.Combine(VaultDirectory, SettingsFileName);
            // An empty string doubles as "no settings", which AiSettings.Load treats as defaults.
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Written as plain text with no encryption or lock, so nothing secret may go through here.
    /// </summary>
    internal static void WriteSettingsRaw(string contents)
    {
        try
        {
            string path = Path.Combine(VaultDirectory, SettingsFileName);
            // A failed write is silent. The in-memory settings stay as set, but the next Load
            // returns whatever file, if any, remains.
            File.WriteAllText(path, contents ?? string.Empty, Encoding.UTF8);
        }
        catch
        {
            // Best-effort; settings reset to defaults if write fails.
        }
    }

    // ── key derivation ──────────────────────────────────────────────────────

    private static byte[] DeriveKey()
    {
        // Both salt inputs are read fresh on every call. Renaming the machine or moving the
        // profile changes the key and makes stored tokens unreadable.
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) ?? string.Empty;
        var machine = Environment.MachineName ?? string.Empty;

        // userProfile and machine tie the salt to this (machine, OS account);
        // the pepper is the PBKDF2 password.
        string salt = userProfile + "|" + machine;
        // Hashing gives a fixed 32-byte salt whatever the path length or characters.
        var saltBytes = SHA256.HashData(Encoding.UTF8.GetBytes(salt));
        // 32 output bytes give an AES-256 key. The iteration count, hash and length must stay
        // fixed or existing blobs stop decrypting.
        return Rfc2898DeriveBytes.Pbkdf2(Pepper, saltBytes, 200_000, HashAlgorithmName.SHA256, 32);
    }
}
