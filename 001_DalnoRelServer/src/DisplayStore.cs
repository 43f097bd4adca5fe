using System;
using System.Collections.Generic;
using System.Linq;

namespace DalnoRel.Server
{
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
        private const int MaxRecords = 2000;

        private readonly List<Dictionary<string, object>> _records = new();
        private readonly object _lock = new();

        public void Add(Dictionary<string, object> record)
        {
            lock (_lock)
            {
                // Keeps at most 2000 records by dropping the oldest first. At 2000, one record is
                // removed before the add.
                if (_records.Count >= MaxRecords)
                {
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
                // Returns a copy, so callers can iterate without holding the lock. The record
                // dictionaries themselves are shared with the store.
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
    }
}
