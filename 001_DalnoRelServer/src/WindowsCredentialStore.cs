/*
 * Stores named secrets in the plugin settings, encrypted with Windows DPAPI for the current user
 * and kept as base64 text. Save encodes the value as UTF-8, protects it, base64-encodes it and
 * writes it under a prefixed key; Load reverses those steps; Delete removes the entry. When the
 * plugin instance is unavailable, Save and Delete do nothing and Load returns null.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DalnoRel.Server;

/// <summary>
/// Credential storage with DPAPI encryption for secret values,
/// kept in the plugin settings.
/// </summary>
internal sealed class WindowsCredentialStore : ICredentialStore
{
    /// <summary>
    /// Every key is prefixed, so the credential "token" is stored as the setting "cred_token".
    /// </summary>
    private const string SettingPrefix = "cred_";

    public string? Load(string key)
    {
        var plugin = DalnoRelPlugin.Instance;
        if (plugin == null) return null;

        // A missing or empty setting returns null without attempting decryption.
        if (!plugin.Settings.TryGetString(SettingPrefix + key, out var encrypted) || string.IsNullOrEmpty(encrypted))
            return null;

        // DPAPI-decrypt the stored value.
        try
        {
            var cipherBytes = Convert.FromBase64String(encrypted);
            // CurrentUser scope with no extra entropy means only the same Windows user account can
            // decrypt the value.
            var plainBytes = ProtectedData.Unprotect(cipherBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (CryptographicException)
        {
            // Data corrupted or protected for a different user — clear it.
            Log.Warn("CredentialStore: failed to decrypt key '" + key + "' — clearing corrupted entry");
            // The unreadable entry is removed, so later loads return null directly instead of
            // failing and warning again.
            Delete(key);
            return null;
        }
        catch (FormatException)
        {
            // Invalid base64 — clear corrupted entry.
            Log.Warn("CredentialStore: invalid base64 for key '" + key + "' — clearing");
            Delete(key);
            return null;
        }
    }

    public void Save(string key, string value)
    {
        var plugin = DalnoRelPlugin.Instance;
        if (plugin == null) return;

        // DPAPI-encrypt before storing.
        var plainBytes = Encoding.UTF8.GetBytes(value);
        var cipherBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
        var encoded = Convert.ToBase64String(cipherBytes);

        // Writing the same key again overwrites the previous ciphertext.
        plugin.Settings.SetString(SettingPrefix + key, encoded);
    }

    public void Delete(string key)
    {
        var plugin = DalnoRelPlugin.Instance;
        if (plugin == null) return;

        plugin.Settings.DeleteItem(SettingPrefix + key);
    }
}
