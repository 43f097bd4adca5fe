/*
 * Data shapes for JSON payloads about run interruption, context compaction, voice transcription,
 * eval anchors and document changes. Each property is mapped to a snake_case name with
 * JsonPropertyName, so renaming a C# property leaves the wire format unchanged, but editing an
 * attribute string changes it. Most string fields default to an empty string and document payloads
 * to a fresh DocumentContext, so a payload read without those fields holds those defaults instead
 * of null.
 */
using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models
{
    // ==================== Run and compaction payloads ====================

    public class RunInterruptedPayload
    {
        /// <summary>
        /// If the field is absent on input the empty string stays, but an explicit JSON null still
        /// sets null.
        /// </summary>
        [JsonPropertyName("reason")]
        public string Reason { get; set; } = "";
    }

    public class CompactionAvailablePayload
    {
        [JsonPropertyName("fill_pct")]
        public double FillPct { get; set; }
    }

    public class CompactionStartedPayload
    {
        [JsonPropertyName("reason")]
        public string Reason { get; set; } = "";
    }

    public class CompactionCompletedPayload
    {
        [JsonPropertyName("tokens_before")]
        public int TokensBefore { get; set; }

        [JsonPropertyName("tokens_after")]
        public int TokensAfter { get; set; }

        [JsonPropertyName("resume")]
        public bool Resume { get; set; }

        /// <summary>
        /// Left out of the JSON when null, so prefill_text is written only when there is text.
        /// </summary>
        [JsonPropertyName("prefill_text")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string PrefillText { get; set; }
    }

    // ==================== Voice payloads ====================

    public class VoiceResultPayload
    {
        /// <summary>
        /// There is no initializer, so Text and DetectedLanguage stay null when their fields are
        /// absent.
        /// </summary>
        [JsonPropertyName("text")]
        public string Text { get; set; }

        [JsonPropertyName("detected_language")]
        public string DetectedLanguage { get; set; }

        [JsonPropertyName("billed_seconds")]
        public int BilledSeconds { get; set; }

        [JsonPropertyName("credit_cost")]
        public int CreditCost { get; set; }
    }

    // ==================== Eval payloads ====================

    public class EvalCaptureAnchorResult
    {
        /// <summary>
        /// Unsigned, so a negative number in the JSON fails to deserialize; EvalUndoToAnchorParams
        /// carries a field with the same name and type.
        /// </summary>
        [JsonPropertyName("anchor_serial")]
        public uint AnchorSerial { get; set; }

        [JsonPropertyName("viewport_cplane_count")]
        public int ViewportCplaneCount { get; set; }

        [JsonPropertyName("named_cplane_count")]
        public int NamedCplaneCount { get; set; }

        [JsonPropertyName("dimstyle_index")]
        public int DimstyleIndex { get; set; }

        [JsonPropertyName("named_view_count")]
        public int NamedViewCount { get; set; }

        [JsonPropertyName("current_layer_index")]
        public int CurrentLayerIndex { get; set; }
    }

    public class EvalUndoToAnchorParams
    {
        [JsonPropertyName("anchor_serial")]
        public uint AnchorSerial { get; set; }
    }

    public class EvalUndoToAnchorResult
    {
        [JsonPropertyName("records_undone")]
        public int RecordsUndone { get; set; }

        [JsonPropertyName("state_restored")]
        public bool StateRestored { get; set; }
    }

    public class EvalPingResult
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }
    }

    // ==================== Document payloads ====================

    public class DocumentChangedPayload
    {
        [JsonPropertyName("document_context")]
        public DocumentContext DocumentContext { get; set; } = new DocumentContext();
    }

    public class DocumentIdentityPayload
    {
        [JsonPropertyName("document_id")]
        public string DocumentId { get; set; } = "";
    }

    public class DocumentPropertiesChangedPayload
    {
        /// <summary>
        /// Same shape as DocumentChangedPayload; only the type tells the two apart.
        /// </summary>
        [JsonPropertyName("document_context")]
        public DocumentContext DocumentContext { get; set; } = new DocumentContext();
    }
}
