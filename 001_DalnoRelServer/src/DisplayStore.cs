/*
 * A bounded, lock-guarded list of display records kept as string-keyed dictionaries, plus the JSON
 * shape of a user reference chip. Every DisplayStore method holds the same lock. Approval_request
 * records carry a decision key: SetApprovalDecision fills it once per open record, and
 * ExpireOpenApprovals marks every still-open one as "expired". Removal matches record instances by
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalnoRel.Server
{
    /// <summary>
    /// JSON names are snake_case. The four optional members are left out when null, while type is
    /// always written and defaults to an empty string.
    /// </summary>
    public class UserReferenceChip
    {
        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public string Type { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("ids")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Ids { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("names")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Names { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("block_definition")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? BlockDefinition { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("full_path")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? FullPath { get; set; }
    }

    public class DisplayStore
    {
        /// <summary>
        /// When the cap is reached, Add drops the oldest records so the count stays at 2000 after
        /// the insert.
        /// </summary>
        private const int MaxRecords = 2000;

        private readonly List<Dictionary<string, object>> _records = new();
        private readonly object _lock = new();

        public void Add(Dictionary<string, object> record)
        {
            lock (_lock)
            {
                if (_records.Count >= MaxRecords)
                {
                    // Example: with 2000 records, excess is 1, so the single oldest record is
                    // removed before the new one is appended.
                    int excess = _records.Count - MaxRecords + 1;
                    _records.RemoveRange(0, excess);
                }
                _records.Add(record);
            }
        }

        public List<Dictionary<string, object>> GetAll()
        {
            lock (_lock)
            {
                // The list is copied but its dictionaries are shared, so later decision updates
                // show up in earlier snapshots.
                return _records.ToList();
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _records.Clear();
            }
        }

        /// <summary>
        /// Records the decision on the open approval_request with this id. False when no such
        /// record exists or it is already decided (or expired).
        /// </summary>
        public bool SetApprovalDecision(string approvalId, string decision)
        {
            lock (_lock)
            {
                // FindLast takes the newest matching approval if ids repeat; a non-string
                // approvalId value never matches.
                var record = _records.FindLast(r => IsApproval(r) && r.TryGetValue("approvalId", out var id) && id as string == approvalId);
                // Any non-null decision, including "expired", counts as already decided.
                if (record == null || record.GetValueOrDefault("decision") != null)
                    return false;
                record["decision"] = decision;
                return true;
            }
        }

        /// <summary>
        /// Marks every approval_request still without a decision as "expired" and returns those
        /// records, so a redraw shows them expired too.
        /// </summary>
        public List<Dictionary<string, object>> ExpireOpenApprovals()
        {
            lock (_lock)
            {
                // A missing decision key and a null value both count as open.
                var open = _records.Where(r => IsApproval(r) && r.GetValueOrDefault("decision") == null).ToList();
                foreach (var record in open)
                    record["decision"] = "expired";
                return open;
            }
        }

        /// <summary>Removes exactly these record instances; others with equal content stay.</summary>
        public void Remove(IEnumerable<Dictionary<string, object>> records)
        {
            // List.Remove uses the dictionaries' reference equality and removes only the first
            // occurrence of each given instance.
            lock (_lock)
            {
                foreach (var record in records)
                    _records.Remove(record);
            }
        }

        /// <summary>
        /// A non-string type value never matches.
        /// </summary>
        private static bool IsApproval(Dictionary<string, object> record) =>
            record.TryGetValue("type", out var type) && type as string == "approval_request";
    }
}
