// Stand-in for Windows DPAPI (ProtectedData), which on Linux only throws PlatformNotSupportedException.
// Here it is real per-user encryption: AES-GCM under a random 256-bit key kept in the user's home
// (~/.config/dalnorel-dpapi/key, mode 600, created on first use), the optional entropy bound in as
// associated data. A blob made by another user, with other entropy, or altered, fails to decrypt
// with a CryptographicException, as DPAPI's does.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int KeySize = 32, NonceSize = 12, TagSize = 16;
    private static readonly object KeyLock = new();

    /// <summary>Blob layout: nonce (12 bytes) | tag (16 bytes) | ciphertext.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        using var aes = new AesGcm(UserKey(scope), TagSize);
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not a protected blob.");
        using var aes = new AesGcm(UserKey(scope), TagSize);
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        // A wrong key, wrong entropy or altered blob throws AuthenticationTagMismatchException,
        // a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    /// <summary>The current user's key, created with owner-only permissions on first use.</summary>
    private static byte[] UserKey(DataProtectionScope scope)
    {
        // Machine-wide protection needs a key every user can read; no caller asks for it.
        if (scope != DataProtectionScope.CurrentUser)
            throw new PlatformNotSupportedException("Only DataProtectionScope.CurrentUser is supported.");
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "dalnorel-dpapi");
        var path = Path.Combine(dir, "key");
        lock (KeyLock)
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                try
                {
                    using var stream = new FileStream(path, new FileStreamOptions
                    {
                        Mode = FileMode.CreateNew,
                        Access = FileAccess.Write,
                        UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                    });
                    stream.Write(RandomNumberGenerator.GetBytes(KeySize));
                }
                catch (IOException) when (File.Exists(path))
                {
                    // Another process created it first: use theirs.
                }
            }
            var key = File.ReadAllBytes(path);
            if (key.Length != KeySize)
                throw new CryptographicException($"The protection key {path} is damaged.");
            return key;
        }
    }
}
