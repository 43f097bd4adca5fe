/*
 * Plain mutable data record describing one displayed entry, with no behaviour of its own.
 */
using System.Collections.Generic;

namespace DalnoRel.Server
{
    public class DisplayRecord
    {
        public string Type { get; set; } = "";
        /// <summary>
        /// Unlike Type and Ok, this and the remaining properties have no initializer, so they read
        /// null until set, including both lists.
        /// </summary>
        public string Content { get; set; }
        public bool Ok { get; set; } = true;
        // For tool results
        public string ToolName { get; set; }
        public string ToolCallId { get; set; }
        public string ImageBase64 { get; set; }
        public string Label { get; set; }
        public string Text { get; set; }
        public List<UserReferenceChip> References { get; set; }
        public List<string> ImageBase64s { get; set; }
    }
}
