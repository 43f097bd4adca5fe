using System.Collections.Generic;

namespace DalnoRel.Server
{
    /// <summary>
    /// A plugin log event: a stable code plus flat safe fields. Never carries a tokenHash, scope,
    /// email, PKCE value, or launch baseUrl.
    /// </summary>
    public sealed class PluginLogEvent
    {
        /// <summary>Stable SCREAMING_SNAKE code, e.g. "RECONNECT_RETRY_FAILED".</summary>
        public string EventCode { get; }

        /// <summary>Flat safe fields, e.g. error_type.</summary>
        public Dictionary<string, object>? Fields { get; }

        /// <summary>
        /// Fields may be null for events that carry only a code.
        /// </summary>
        public PluginLogEvent(string eventCode, Dictionary<string, object>? fields = null)
        {
            EventCode = eventCode;
            Fields = fields;
        }
    }
}
