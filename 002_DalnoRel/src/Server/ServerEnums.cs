/*
 * Internal and public enums plus string-constant classes for authentication, credential storage,
 * batch execution, connection state, the core API, documents and the panel. The enums give typed
 * states and outcomes. The constant classes hold snake_case labels whose exact text matters
 * wherever they are compared or serialized.
 */
namespace DalnoRel.Server
{
    // ==================== Authentication ====================

    internal enum AuthState
    {
        NotAuthenticated,
        Authenticating,
        AwaitingBrowserSetup,
        Authenticated,
        SessionExpired,
        Restoring
    }

    internal enum LoginAttemptResult
    {
        Succeeded,
        Failed,
        Superseded
    }

    internal enum LoginPhase
    {
        SignIn,
        BrowserSetup
    }

    internal enum LoginStepOutcome
    {
        CommitAndSucceed,
        RedirectToPlatform,
        Fail
    }

    /// <summary>
    /// Keeps TransientFailure separate from InvalidGrant and MissingOrg, so a passing failure can
    /// be handled differently from a rejected grant.
    /// </summary>
    internal enum TokenRefreshOutcome
    {
        Success,
        TransientFailure,
        InvalidGrant,
        MissingOrg
    }

    /// <summary>
    /// Unavailable is distinct from NotFound, so a store that cannot be read need not be treated as
    /// an absent credential.
    /// </summary>
    internal enum CredentialLoadOutcome
    {
        Found,
        NotFound,
        Unavailable
    }

    internal enum CredentialWriteOutcome
    {
        Persisted,
        NotPersisted
    }

    internal enum SecurityOutcome
    {
        Succeeded,
        ItemNotFound,
        Failed
    }

    // ==================== Batches ====================

    internal static class BatchFailedPhase
    {
        /// <summary>
        /// The labels name batch phases in order: begin, then the loop, then the per-op query, emit
        /// and mutation steps, and finally finalize.
        /// </summary>
        internal const string BatchBegin = "batch_begin";
        internal const string BatchLoop = "batch_loop";
        internal const string QueryOp = "query_op";
        internal const string StartEmit = "start_emit";
        internal const string MutationOp = "mutation_op";
        internal const string ResultEmit = "result_emit";
        internal const string BatchFinalize = "batch_finalize";
    }

    public enum BatchRollbackStatus
    {
        RolledBack,
        RolledBackAssetsKept,
        NotNeeded,
        Persisted,
        Failed
    }

    public enum BatchTerminalStatus
    {
        Success,
        OpFailure,
        OpTimeout,
        BatchTimeout,
        FinalizeFailure,
        UnexpectedException
    }

    internal static class InnerOpRecordTypes
    {
        internal const string ToolCall = "tool_call";
        internal const string ToolResult = "tool_result";
    }

    // ==================== Connection ====================

    public enum ConnectionStateKind
    {
        Disconnected,
        Connecting,
        Handshaking,
        Active,
        Reconnecting,
        RateLimited,
        PendingActivation,
        Rejected,
        BusyElsewhere,
        Displaced,
        ShuttingDown
    }

    /// <summary>
    /// Four kinds (PendingActivation, Rejected, BusyElsewhere, RateLimited) share a name with a
    /// ConnectionStateKind member; Welcome and Closed do not.
    /// </summary>
    public enum HandshakeOutcomeKind
    {
        Welcome,
        PendingActivation,
        Rejected,
        BusyElsewhere,
        RateLimited,
        Closed
    }

    public enum RateLimitAction
    {
        Wait,
        GiveUp
    }

    public enum TransportFrameKind
    {
        Text,
        Closed
    }

    /// <summary>
    /// The two unparsable cases record which version string could not be parsed: the plugin's own
    /// or the required one.
    /// </summary>
    public enum VersionCheckStatus
    {
        NoRequirement,
        UpToDate,
        UpdateRequired,
        PluginVersionUnparsable,
        RequiredVersionUnparsable
    }

    // ==================== Core API ====================

    public enum CoreApiOutcomeKind
    {
        Success,
        NoSession,
        Unauthorized,
        HttpError,
        NetworkError
    }

    // ==================== Documents ====================

    internal enum DocumentObservationReason
    {
        Open,
        New,
        ActiveChanged,
        PropertiesChanged
    }

    internal enum DocumentOpenKind
    {
        NewDocument,
        Merge,
        Reference
    }

    public enum SaveOutcome
    {
        Saved,
        Failed
    }

    // ==================== Panel ====================

    internal enum FirstRunDecision
    {
        Wait,
        Skip,
        MarkShown,
        Open
    }

    internal enum FirstRunVerifyOutcome
    {
        Pending,
        Shown,
        NotShown
    }

    /// <summary>
    /// Public, unlike most panel enums here; FirstRunAuto keeps an automatic first-run opening
    /// apart from Command and Rhino.
    /// </summary>
    public enum PanelOpenTrigger
    {
        FirstRunAuto,
        Command,
        Rhino
    }

    public enum SectionStatus
    {
        Loading,
        Error,
        Empty,
        Ready
    }

    internal enum UserMessageTrigger
    {
        Message,
        AskAnswer,
        VoiceSubmit
    }
}
