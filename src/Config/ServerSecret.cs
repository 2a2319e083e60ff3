/*
 * Encrypts and decrypts server secrets with AES-GCM under a 32-byte key kept in a file in the data
 * directory and cached in memory once read. Protect creates the key on first use. Unprotect only
 * reads an existing key and returns null when the prefix is missing, the key is missing or not 32
 * bytes long, or decryption fails. Both methods share the cached key through one lock.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DormeLor.Platform;

namespace DormeLor.Config;

/// <summary>
/// Šifrování serverových tajemství at-rest. Klíč secret.key (32 B AES-GCM) v
/// <see cref="AppPaths.DataDir"/> vzniká při prvním použití. Formát: <c>sv1:</c> + Base64(nonce12 ‖
/// tag16 ‖ ciphertext). Hodnoty bez prefixu nejsou šifrované a vrací se null.
/// </summary>
public static class ServerSecret
{
    const string Prefix = "sv1:";
    /// <summary>
    /// This fixed associated data is authenticated with every value, so a blob made with different
    /// associated data fails to decrypt.
    /// </summary>
    static readonly byte[] Aad = Encoding.UTF8.GetBytes("Brirevan.INDUSTRY.Server.Secret.v1");
    static readonly object Lock = new();
    static byte[] _key;

    public static string KeyPath => Path.Combine(AppPaths.DataDir, "secret.key");

    public static string Protect(string plain)
    {
        var pt = Encoding.UTF8.GetBytes(plain ?? "");
        // The plaintext bytes are zeroed in the finally block even if getting the key or
        // encrypting throws.
        try
        {
            var key = Key(true);
            // A fresh random 12-byte nonce on each call means that encrypting the same text twice
            // gives different output.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var ct = new byte[pt.Length];
            using (var aes = new AesGcm(key, 16)) aes.Encrypt(nonce, pt, ct, tag, Aad);
            // The layout is nonce at bytes 0–11, tag at 12–27 and ciphertext from 28. A 5-byte
            // plaintext gives a 33-byte blob, which is 44 Base64 characters after the prefix.
            var blob = new byte[12 + 16 + ct.Length];
            nonce.CopyTo(blob, 0);
            tag.CopyTo(blob, 12);
            ct.CopyTo(blob, 28);
            return Prefix + Convert.ToBase64String(blob);
        }
        finally { CryptographicOperations.ZeroMemory(pt); }
    }

    public static string Unprotect(string enc)
    {
        try
        {
            if (string.IsNullOrEmpty(enc) || !enc.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            var key = Key(false);
            if (key == null) return null;
            var blob = Convert.FromBase64String(enc.Substring(Prefix.Length));
            // A blob shorter than nonce plus tag is rejected. A blob of exactly 28 bytes decrypts
            // to an empty string.
            if (blob.Length < 12 + 16) return null;
            var pt = new byte[blob.Length - 28];
            // Decrypt throws when the tag does not match (wrong key or altered data), and the
            // catch turns that into null.
            using (var aes = new AesGcm(key, 16))
                aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), pt, Aad);
            try { return Encoding.UTF8.GetString(pt); }
            finally { CryptographicOperations.ZeroMemory(pt); }
        }
        catch (Exception ex) { ConsoleLogger.Warn("[Secret] Tajný údaj nejde rozšifrovat: " + ex.Message); return null; }
    }

    static byte[] Key(bool create)
    {
        lock (Lock)
        {
            if (_key != null) return _key;
            var p = KeyPath;
            if (File.Exists(p))
            {
                var b = File.ReadAllBytes(p);
                // A key file of any other length gives null and is not cached, so each later call
                // reads the file again.
                return _key = b.Length == 32 ? b : null;
            }
            // Unprotect passes false here, so decrypting never creates a key file.
            if (!create) return null;
            var k = RandomNumberGenerator.GetBytes(32);
            // Off Windows the file is created with owner-only read/write mode and CreateNew, which
            // throws if the file appeared in the meantime.
            if (!OperatingSystem.IsWindows())
                using (var fs = new FileStream(p, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                    fs.Write(k);
            else
                File.WriteAllBytes(p, k);   // Windows: klíč dědí ACL adresáře
            return _key = k;
        }
    }
}
