/*
 * UI-side enums, a timer abstraction and two classes of snake_case string constants.
 * AgentBusyEndReason and SnapshotTrigger name why a busy state ended and what prompts a snapshot.
 * ITimerAdapter exposes start, stop and an Elapsed event. AuthScreenTypes and HostMessageTypes are
 * string identifiers, so only their text, and not the constant names, appears in any message that
 * carries them.
 */
using System;

namespace DalnoRel.UI
{
    public enum AgentBusyEndReason
    {
        RunComplete,
        ChatError,
        Disconnect,
        SendFailed
    }

    public enum SnapshotTrigger
    {
        Turn,
        RunEnd
    }

    /// <summary>
    /// Elapsed is a plain Action event, so handlers get no sender or arguments; IsRunning lets a
    /// caller check the state before calling Start or Stop.
    /// </summary>
    public interface ITimerAdapter
    {
        bool IsRunning { get; }
        void Start();
        void Stop();
        event Action Elapsed;
    }

    /// <summary>
    /// Each value names one authentication screen, written in lowercase snake_case like the
    /// HostMessageTypes values.
    /// </summary>
    public static class AuthScreenTypes
    {
        public const string Welcome = "welcome";
        public const string Restoring = "restoring";
        public const string LoginProgress = "login_progress";
        public const string BrowserSetup = "browser_setup";
        public const string NotActivated = "not_activated";
    }

    public static class HostMessageTypes
    {
        public const string ClearAll = "clear_all";
        public const string AddMessage = "add_message";
        public const string AddUserMessage = "add_user_message";
        public const string AddStatus = "add_status";
        public const string AddRunInterrupted = "add_run_interrupted";
        public const string AddChatError = "add_chat_error";
        /// <summary>
        /// StartStreaming, AppendStreaming and StopStreaming follow a start, append, stop pattern,
        /// which StartThinkingStream, AppendThinkingStream and StopThinkingStream repeat for the
        /// thinking stream.
        /// </summary>
        public const string StartStreaming = "start_streaming";
        public const string AppendStreaming = "append_streaming";
        public const string StopStreaming = "stop_streaming";
        public const string DiscardResponseStream = "discard_response_stream";
        public const string ShowThinkingPlaceholder = "show_thinking_placeholder";
        public const string HideThinkingPlaceholder = "hide_thinking_placeholder";
        public const string StartThinkingStream = "start_thinking_stream";
        public const string AppendThinkingStream = "append_thinking_stream";
        public const string StopThinkingStream = "stop_thinking_stream";
        /// <summary>
        /// Tool calls have both StartToolCall and AddToolCall, separate update messages for the
        /// call and for its result, and FinishPendingToolCalls for pending calls.
        /// </summary>
        public const string StartToolCall = "start_tool_call";
        public const string UpdateToolCall = "update_tool_call";
        public const string AddToolCall = "add_tool_call";
        public const string UpdateToolResult = "update_tool_result";
        public const string FinishPendingToolCalls = "finish_pending_tool_calls";
        public const string AddViewportCapture = "add_viewport_capture";
        /// <summary>
        /// ShowConnectionStatus and HideConnectionStatus form a pair, as do ShowThinkingPlaceholder
        /// and HideThinkingPlaceholder.
        /// </summary>
        public const string ShowConnectionStatus = "show_connection_status";
        public const string HideConnectionStatus = "hide_connection_status";
        public const string SetConnected = "set_connected";
        public const string SetUpdateRequired = "set_update_required";
        public const string SetVoiceEnabled = "set_voice_enabled";
        public const string ShowAuthScreen = "show_auth_screen";
        public const string SetAgentBusy = "set_agent_busy";
        public const string UpdateToolbarState = "update_toolbar_state";
        public const string AddImageFromPlugin = "add_image_from_plugin";
        public const string UpdateReferenceIndex = "update_reference_index";
        public const string OnSelectedObjects = "on_selected_objects";
        public const string OnEntitiesResolved = "on_entities_resolved";
        public const string UpdateContextUsage = "update_context_usage";
        public const string ResetContextUsage = "reset_context_usage";
        public const string SetVoiceResult = "set_voice_result";
        public const string SetVoiceError = "set_voice_error";
        public const string ShowToast = "show_toast";
        public const string AskQuestion = "ask_question";
        public const string UpdateCplaneState = "update_cplane_state";
        public const string ShowCompactionBanner = "show_compaction_banner";
        public const string CompactionBusy = "compaction_busy";
        public const string CompactionDone = "compaction_done";
        public const string CompactionFailed = "compaction_failed";
        public const string PrefillCompose = "prefill_compose";
        public const string ShowApproval = "show_approval";
        public const string SetDimensionsOverlay = "set_dimensions_overlay";
    }
}
