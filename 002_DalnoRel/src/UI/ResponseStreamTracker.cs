using System;
using System.Collections.Generic;
using DalnoRel.Server;

namespace DalnoRel.UI
{
    /// <summary>
    /// Tracks assistant text/thinking/tool-call stream elements for one response run (or an
    /// aggregate run): in-flight state, completed bubble counts and pending tool-call ids for
    /// discard on retry/stop, and persisted thinking records.
    /// </summary>
    public sealed class ResponseStreamTracker
    {
        readonly Action<HostMessage> _post;
        readonly DisplayStore _display;
        bool _isStreamingText;
        bool _isStreamingThinking;
        bool _hasLeadingTextContent;
        int _textStreamCount;
        int _thinkingStreamCount;
        bool _hadStreamedText;
        readonly List<string> _pendingToolCallIds = new List<string>();
        readonly List<Dictionary<string, object>> _thinkingRecords = new List<Dictionary<string, object>>();

        /// <summary>Creates a tracker that posts stream messages and persists thinking to the display store.</summary>
        public ResponseStreamTracker(Action<HostMessage> post, DisplayStore display)
        {
            _post = post;
            _display = display;
        }

        /// <summary>Begins a run in this tracker: clears the per-run streamed-text flag and the
        /// prior run's completed-element tracking.
        /// </summary>
        public void BeginRun()
        {
            _hadStreamedText = false;
            // Element counts from the previous run are cleared so a discard affects only this
            // run's bubbles.
            ForgetResponseElements();
        }

        /// <summary>
        /// Called when a response ends. Finishes any in-flight stream and forgets the run's
        /// element tracking so a later discard does not replay stale ids.
        /// </summary>
        public void EndResponse()
        {
            FinishAll();
            ForgetResponseElements();
        }

        /// <summary>
        /// Drops the in-flight stream state and clears the 'already streamed' flag plus the
        /// prior run's element tracking, without posting any stop messages.
        /// </summary>
        public void Reset()
        {
            _isStreamingText = false;
            _isStreamingThinking = false;
            _hasLeadingTextContent = false;
            _hadStreamedText = false;
            ForgetResponseElements();
        }

        void ForgetResponseElements()
        {
            _textStreamCount = 0;
            _thinkingStreamCount = 0;
            _pendingToolCallIds.Clear();
            _thinkingRecords.Clear();
        }

        public void ToolStarted(string toolCallId)
        {
            if (!string.IsNullOrEmpty(toolCallId))
                _pendingToolCallIds.Add(toolCallId);
        }

        public void ToolClaimed(string toolCallId)
        {
            if (!string.IsNullOrEmpty(toolCallId))
                _pendingToolCallIds.Remove(toolCallId);
        }

        public void TextDelta(string text, string streamId)
        {
            // Text and thinking never stream at the same time; starting one closes the other.
            FinishThinking();
            if (!_isStreamingText)
            {
                _isStreamingText = true;
                _hadStreamedText = true;
                // Each new text bubble trims its leading newlines again.
                _hasLeadingTextContent = false;
                _textStreamCount++;
                _post(HostMessages.StartStreaming(streamId));
            }

            if (!_hasLeadingTextContent)
            {
                // Newlines are stripped only until the first non-empty content, so a delta of only
                // newlines posts nothing and the next delta is trimmed too.
                text = text.TrimStart('\n', '\r');
                if (text.Length > 0)
                    _hasLeadingTextContent = true;
            }

            if (text.Length > 0)
                _post(HostMessages.AppendStreaming(text, streamId));
        }

        public void ThinkingDelta(string text)
        {
            FinishText();
            if (!_isStreamingThinking)
            {
                _isStreamingThinking = true;
                _thinkingStreamCount++;
                _post(HostMessages.StartThinkingStream());
            }

            _post(HostMessages.AppendThinkingStream(text));
        }

        public void FinishText()
        {
            if (!_isStreamingText)
                return;
            _isStreamingText = false;
            _hasLeadingTextContent = false;
            // Stop messages are posted only when a stream was open, so repeated Finish calls are
            // harmless.
            _post(HostMessages.StopStreaming());
        }

        public void FinishThinking()
        {
            if (!_isStreamingThinking)
                return;
            _isStreamingThinking = false;
            _post(HostMessages.StopThinkingStream());
        }

        public void ThinkingStopped(string content)
        {
            FinishThinking();
            // An empty thinking block closes the stream but is not persisted.
            if (string.IsNullOrEmpty(content))
                return;

            var thinkingRecord = new Dictionary<string, object>
            {
                ["type"] = "thinking",
                ["content"] = content,
            };
            _display.Add(thinkingRecord);
            // Kept alongside the store entry so Discard can remove exactly this run's rows.
            _thinkingRecords.Add(thinkingRecord);
        }

        public void FinishAll()
        {
            FinishText();
            FinishThinking();
        }

        public bool ConsumeHadStreamedText()
        {
            var value = _hadStreamedText;
            // Read-and-clear: a second call returns false until another text stream starts.
            _hadStreamedText = false;
            return value;
        }

        /// <summary>
        /// Posts a discard when text, thinking, or pending tool-call bubbles exist, removes this
        /// run's display-persisted thinking rows, and resets. Returns the discarded counts.
        /// </summary>
        public (int TextCount, int ThinkingCount, int ToolCallCount) Discard()
        {
            // Counts are captured before Reset zeroes them, so the return value reflects what was
            // discarded.
            var discarded = (_textStreamCount, _thinkingStreamCount, _pendingToolCallIds.Count);
            if (_textStreamCount > 0 || _thinkingStreamCount > 0 || _pendingToolCallIds.Count > 0)
            {
                _post(HostMessages.DiscardResponseStream(
                    _textStreamCount,
                    _thinkingStreamCount,
                    _pendingToolCallIds.ToArray()));
            }

            // Persisted thinking rows are removed even when no discard message was posted.
            _display.Remove(_thinkingRecords);
            Reset();
            return discarded;
        }
    }
}
