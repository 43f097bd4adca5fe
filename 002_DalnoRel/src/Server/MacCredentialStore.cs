/*
 * Keeps plugin credentials in the macOS Keychain as generic passwords under one fixed service
 * name, with the caller's key as the account. Load, Save and Delete each go through RunSecurity,
 * which calls the injected runner (by default MacSecurityCli.Run on the fixed security path).
 * RunSecurity logs a thrown exception or a timeout and turns it into null; otherwise it returns
 * the exit code, stdout and stderr length. MacSecurityCli.Classify then sorts the exit code into
 * success, missing item or failure, and Report turns a write's verdict into a persisted or
 * not-persisted outcome with one log event.
 */
namespace DalnoRel.Server;

/// <summary>
/// The credential store's macOS implementation: every access goes through
/// <c>/usr/bin/security</c>. Saved values and CLI output never reach logs; only key
/// names, CLI exit codes and stderr lengths may.
/// </summary>
internal sealed class MacCredentialStore : ICredentialStore
{
    private const string ServiceName = "dalnorel-plugin";
    private const string SecurityPath = "/usr/bin/security";

    /// <summary>Timeout for a bounded Keychain read or delete.</summary>
    internal const int ReadDeleteTimeoutMs = 5000;
    /// <summary>Timeout for a Keychain save; its secret travels over <c>-i</c> standard input.</summary>
    internal const int SaveTimeoutMs = 60000;

    private readonly Action<PluginLogEvent> _logDebug;
    private readonly Action<PluginLogEvent> _logWarn;
    private readonly Action<PluginLogEvent> _logError;
    /// <summary>
    /// Takes standard input (null for none), a timeout in milliseconds and the argument list.
    /// Through the constructor parameter, a different runner can stand in for the real CLI.
    /// </summary>
    private readonly Func<string?, int, IReadOnlyList<string>, SecurityRunResult?> _runSecurity;

    public MacCredentialStore(
        Action<PluginLogEvent> logDebug,
        Action<PluginLogEvent> logWarn,
        Action<PluginLogEvent> logError,
        Func<string?, int, IReadOnlyList<string>, SecurityRunResult?>? runSecurity = null)
    {
        _logDebug = logDebug;
        _logWarn = logWarn;
        _logError = logError;
        _runSecurity = runSecurity
            ?? ((standardInput, timeoutMs, arguments) =>
                MacSecurityCli.Run(SecurityPath, standardInput, timeoutMs, arguments));
    }

    public CredentialLoadResult Load(string key)
    {
        // With -w the CLI prints only the password to stdout, and a null standard input leaves
        // stdin unredirected.
        var run = RunSecurity(key, "load", ReadDeleteTimeoutMs,
            null, "find-generic-password", "-s", ServiceName, "-a", key, "-w");
        if (run is null)
            return CredentialLoadResult.Unavailable;

        switch (MacSecurityCli.Classify(run.ExitCode))
        {
            case SecurityOutcome.Succeeded:
                // Trim drops the trailing newline from the CLI output, and a value that is empty
                // after trimming counts as no credential.
                var value = run.Output.Trim();
                return value.Length > 0
                    ? CredentialLoadResult.Found(value)
                    : CredentialLoadResult.NotFound;
            case SecurityOutcome.ItemNotFound:
                return CredentialLoadResult.NotFound;
            default:
                _logWarn(new PluginLogEvent("CREDENTIAL_LOAD_FAILED", new()
                {
                    ["credential_type"] = key,
                    ["exit_code"] = run.ExitCode,
                    ["stderr_length"] = run.ErrorLength
                }));
                return CredentialLoadResult.Unavailable;
        }
    }

    public CredentialWriteOutcome Save(string key, string value)
    {
        // The builder refuses a value that holds a line feed or NUL, or one that pushes the
        // command line past its UTF-8 byte limit; in those cases the CLI is never started.
        if (!MacKeychainCommand.TryBuildAddGenericPassword(ServiceName, key, value, out var command))
        {
            _logError(new PluginLogEvent("CREDENTIAL_PERSIST_FAILED", new()
            {
                ["credential_type"] = key,
                ["write_type"] = "save",
                ["reason_code"] = "value_not_encodable"
            }));
            return CredentialWriteOutcome.NotPersisted;
        }

        // The command goes to security -i over stdin rather than as arguments, ended by a line
        // feed. The built command carries -U, so an existing item is updated.
        var run = RunSecurity(key, "save", SaveTimeoutMs, command + "\n", "-i");
        return Report(key, "save", run, run is not null
            && MacSecurityCli.Classify(run.ExitCode) == SecurityOutcome.Succeeded);
    }

    public CredentialWriteOutcome Delete(string key)
    {
        var run = RunSecurity(key, "delete", ReadDeleteTimeoutMs,
            null, "delete-generic-password", "-s", ServiceName, "-a", key);
        // A missing item deletes fine — the caller asked for it to be gone.
        return Report(key, "delete", run, run is not null
            && MacSecurityCli.Classify(run.ExitCode) != SecurityOutcome.Failed);
    }

    private CredentialWriteOutcome Report(string key, string writeType, SecurityRunResult? run, bool persisted)
    {
        // RunSecurity has already logged a null run, so this returns without logging a second
        // event.
        if (run is null)
            return CredentialWriteOutcome.NotPersisted;

        if (!persisted)
        {
            _logError(new PluginLogEvent("CREDENTIAL_PERSIST_FAILED", new()
            {
                ["credential_type"] = key,
                ["write_type"] = writeType,
                ["exit_code"] = run.ExitCode,
                ["stderr_length"] = run.ErrorLength
            }));
            return CredentialWriteOutcome.NotPersisted;
        }

        _logDebug(new PluginLogEvent("CREDENTIAL_PERSISTED", new()
        {
            ["credential_type"] = key,
            ["write_type"] = writeType
        }));
        return CredentialWriteOutcome.Persisted;
    }

    /// <summary>
    /// Single transport exception seam: a wrapper that throws or times out yields
    /// <c>null</c>, and every caller downgrades that to a failed load or
    /// <see cref="CredentialWriteOutcome.NotPersisted"/>.
    /// </summary>
    private SecurityRunResult? RunSecurity(
        string key, string commandType, int timeoutMs, string? standardInput, params string[] arguments)
    {
        SecurityRunResult run;
        try
        {
            run = _runSecurity(standardInput, timeoutMs, arguments)!;
        }
        catch (Exception ex)
        {
            _logError(new PluginLogEvent("CREDENTIAL_CLI_FAILED", new()
            {
                ["credential_type"] = key,
                ["command_type"] = commandType,
                ["error_type"] = ex.GetType().Name
            }));
            return null;
        }

        // A timed-out run carries exit code -1 and empty output, so it becomes null here before
        // any caller can classify it as a failing exit.
        if (run.TimedOut)
        {
            _logError(new PluginLogEvent("CREDENTIAL_CLI_TIMED_OUT", new()
            {
                ["credential_type"] = key,
                ["command_type"] = commandType,
                ["timeout_ms"] = timeoutMs
            }));
            return null;
        }

        return run;
    }
}
