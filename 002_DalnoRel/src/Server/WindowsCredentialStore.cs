/*
 * Keeps string credentials in a settings store, one entry per key named with a "cred_" prefix.
 * Each entry is the base64 of DPAPI CurrentUser-protected UTF-8 bytes. Load reads the entry under
 * the caller-supplied lock and decrypts after releasing it; entries that fail to decode or decrypt
 * are logged, deleted and reported as not found. Save and Delete both go through Commit, which
 * applies the change and flushes the store while holding that same lock.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalnoRel.Server;

/// <summary>
/// Windows implementation: credentials live as base64(DPAPI) items inside the plugin's
/// settings store.
/// </summary>
internal sealed class WindowsCredentialStore : ICredentialStore
{
    private const string SettingPrefix = "cred_";

    private readonly ICredentialSettings _settings;
    private readonly Action<PluginLogEvent> _logDebug;
    private readonly Action<PluginLogEvent> _logWarn;
    private readonly Action<PluginLogEvent> _logError;
    /// <summary>
    /// Supplied by the caller, so settings access here is serialized with anything else that locks
    /// the same object.
    /// </summary>
    private readonly object _settingsLock;

    public WindowsCredentialStore(
        ICredentialSettings settings,
        object settingsLock,
        Action<PluginLogEvent> logDebug,
        Action<PluginLogEvent> logWarn,
        Action<PluginLogEvent> logError)
    {
        _settings = settings;
        _settingsLock = settingsLock;
        _logDebug = logDebug;
        _logWarn = logWarn;
        _logError = logError;
    }

    public CredentialLoadResult Load(string key)
    {
        string? blob;
        lock (_settingsLock)
        {
            // A missing entry and an empty one are both reported as not found. Only this raw read
            // is done under the lock.
            if (!_settings.TryGetString(SettingPrefix + key, out blob) || string.IsNullOrEmpty(blob))
                return CredentialLoadResult.NotFound;
        }

        try
        {
            // Invalid base64 throws FormatException, which is caught below and discarded like a
            // decryption failure.
            var encrypted = Convert.FromBase64String(blob);
            // No entropy, CurrentUser scope: protection belongs to the Windows login account.
            var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return CredentialLoadResult.Found(Encoding.UTF8.GetString(plain));
        }
        catch (CryptographicException)
        {
            // Protected under another account / profile: treated as absent and removed.
            return DiscardUnreadable(key, "CREDENTIAL_DECRYPT_FAILED");
        }
        catch (FormatException)
        {
            return DiscardUnreadable(key, "CREDENTIAL_FORMAT_INVALID");
        }
    }

    /// <summary>
    /// Protect runs inside the change delegate, so a DPAPI failure is also caught by Commit and
    /// reported as NotPersisted.
    /// </summary>
    public CredentialWriteOutcome Save(string key, string value) =>
        Commit(key, "save", () => _settings.SetString(SettingPrefix + key, Protect(value)));

    public CredentialWriteOutcome Delete(string key) =>
        Commit(key, "delete", () => _settings.DeleteItem(SettingPrefix + key));

    /// <summary>
    /// Apply an in-memory settings change and flush it before reporting success; flush
    /// failures surface as NotPersisted with a counts-only log event.
    /// </summary>
    private CredentialWriteOutcome Commit(string key, string writeType, Action change)
    {
        try
        {
            lock (_settingsLock)
            {
                // The change and the flush happen under one lock hold, so no other writer can slip
                // between the in-memory edit and Save.
                change();
                _settings.Save();
            }
        }
        catch (Exception ex)
        {
            // The event carries only the key, the write type and the exception type name, never
            // the credential value.
            _logError(new PluginLogEvent("CREDENTIAL_PERSIST_FAILED", new()
            {
                ["credential_type"] = key,
                ["write_type"] = writeType,
                ["error_type"] = ex.GetType().Name,
            }));
            return CredentialWriteOutcome.NotPersisted;
        }

        _logDebug(new PluginLogEvent("CREDENTIAL_PERSISTED", new()
        {
            ["credential_type"] = key,
            ["write_type"] = writeType,
        }));
        return CredentialWriteOutcome.Persisted;
    }

    private CredentialLoadResult DiscardUnreadable(string key, string eventCode)
    {
        _logWarn(new PluginLogEvent(eventCode, new() { ["credential_type"] = key }));
        // Delete's outcome is ignored: the load reports NotFound whether or not the removal was
        // persisted.
        Delete(key);
        return CredentialLoadResult.NotFound;
    }

    private static string Protect(string value)
    {
        // Null entropy and CurrentUser scope must match the Unprotect call in Load. Otherwise
        // existing entries stop decrypting and get discarded.
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encrypted);
    }
}
