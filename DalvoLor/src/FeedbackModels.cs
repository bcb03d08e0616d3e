/*
 * Two mutable data holders for a feedback submission: a draft carrying product key, description,
 * contact, a diagnostics flag that starts true, a list of attachment drafts and an optional string
 * map, plus the attachment draft itself.
 */
using System.Collections.Generic;

namespace DalvoLor
{
    public sealed class FeedbackDraft
    {
        public string ProductKey { get; set; } = "";
        public string Description { get; set; } = "";
        public string Contact { get; set; } = "";
        public bool IncludeDiagnostics { get; set; } = true;
        public List<FeedbackAttachmentDraft> Attachments { get; set; } = new List<FeedbackAttachmentDraft>();
        /// <summary>
        /// This has no initializer, so it starts null, unlike the other members, which start empty
        /// or true.
        /// </summary>
        public Dictionary<string, string> AiContext { get; set; }
    }

    public sealed class FeedbackAttachmentDraft
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string FileName { get; set; } = "";
        public string MimeType { get; set; } = "";
    }
}
