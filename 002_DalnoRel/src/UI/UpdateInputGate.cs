using DalnoRel.Server;
using System.Collections.Generic;

namespace DalnoRel.UI;

/// <summary>
/// The outcome of evaluating an inbound UI command against the update gate.
/// </summary>
/// <param name="IsBlocked">True when the command must be short-circuited (not dispatched).</param>
/// <param name="ShowUpdateScreen">True when the UI should be flipped to the update screen.</param>
/// <param name="LogEvent">The blocked-command log event, or null when not blocked.</param>
/// <param name="VoiceErrorCode">
/// When non-null, the blocked command was <c>voice_audio</c> and this is the error code to
/// echo back with its voice id.
/// </param>
internal sealed record InputGateOutcome(
    bool IsBlocked,
    bool ShowUpdateScreen,
    PluginLogEvent? LogEvent,
    string? VoiceErrorCode)
{
    /// <summary>"Do not gate" — the command proceeds to dispatch.</summary>
    internal static readonly InputGateOutcome Pass = new(false, false, null, null);
}

/// <summary>
/// Pure policy core of the update input gate. Decides, for one decoded inbound
/// command, whether to pass it through to dispatch or block it and flip the UI
/// to the update panel.
/// </summary>
internal static class UserInputGate
{
    /// <summary>The blocked-command log code.</summary>
    internal const string BlockedLogCode = "USER_INPUT_BLOCKED_UPDATE_REQUIRED";

    /// <summary>The distinct voice error code the overlay handles.</summary>
    internal const string UpdateRequiredVoiceErrorCode = "PLUGIN_UPDATE_REQUIRED";

    /// <summary>
    /// Commands that pass through the gate — they do not generate a new user
    /// message: they cancel, reset, or reconcile state.
    /// </summary>
    internal static readonly IReadOnlySet<string> OpenCommands = new HashSet<string>
    {
        "stop", "new_chat", "resolve_approval",
        "capture_viewport", "request_selected_objects", "request_reference_index",
        "open_image_picker", "remove_image", "paste_image_from_clipboard", "attach_image",
        "select_objects_in_viewport", "select_by_layer", "select_by_block_definition",
        "resolve_entities", "retry_connection", "login", "cancel_login",
        "check_activation", "js_error", "zoom_to_objects", "zoom_to_layer",
        "zoom_to_block_definition",
    };

    /// <summary>Commands blocked while an update is required.</summary>
    internal static readonly IReadOnlySet<string> GatedCommands = new HashSet<string>
    {
        "send_message", "answer_question",
        "voice_audio", "compact_context",
    };

    /// <summary>
    /// Whether a decoded command type is blocked now. Only the gated user-input
    /// commands are ever blocked, and only while the update is required.
    /// </summary>
    internal static bool IsBlocked(string cmd, bool isUpdateRequired) =>
        isUpdateRequired && GatedCommands.Contains(cmd);

    /// <summary>
    /// Compute the gate outcome for one decoded command type. A non-gated command
    /// passes (dispatch proceeds); a gated command is blocked, flips the screen,
    /// carries the blocked-command log event, and — only for <c>voice_audio</c> —
    /// names the distinct voice error code.
    /// </summary>
    internal static InputGateOutcome OutcomeFor(string cmd, bool isUpdateRequired)
    {
        // Pass is a single shared instance, so callers can compare against it without allocating
        // one per command.
        if (!IsBlocked(cmd, isUpdateRequired)) return InputGateOutcome.Pass;
        // The command type is recorded so the log shows which user input was refused; commands
        // outside both sets are never blocked, even while an update is required.
        var log = new PluginLogEvent(BlockedLogCode, new Dictionary<string, object> { ["command_type"] = cmd });
        // Only voice_audio gets an error code, because the voice overlay needs a reply tied to its
        // voice id; other blocked commands only flip the screen.
        var voiceCode = cmd == "voice_audio" ? UpdateRequiredVoiceErrorCode : null;
        // A blocked outcome always shows the update screen and always carries the log event, so
        // these two fields never vary between blocked commands.
        return new InputGateOutcome(true, true, log, voiceCode);
    }
}
