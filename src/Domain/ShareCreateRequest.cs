/*
 * Input for creating a share (name, folder, description and account access levels), and a plain
 * view of an existing share including its use count and its security descriptor in SDDL text.
 */
using System.Collections.Generic;

namespace LanShareAssistant.Domain
{
    public sealed class ShareCreateRequest
    {
        public ShareCreateRequest() { Assignments = new List<ShareAssignment>(); }
        public string ShareName { get; set; }
        public string TargetPath { get; set; }
        public string Description { get; set; }
        public IList<ShareAssignment> Assignments { get; set; }
    }

    public sealed class SmbShareState
    {
        public string ShareName { get; set; }
        public string TargetPath { get; set; }
        public string Description { get; set; }
        public int CurrentUses { get; set; }
        public string SecurityDescriptorSddl { get; set; }
    }
}
