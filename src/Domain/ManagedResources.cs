/*
 * Persisted records of the accounts and shares the tool manages. Shares refer to accounts through
 * per-account assignments keyed by SID string. They locate their folder through a volume identity
 * plus a relative path, and also keep stored absolute paths.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LanShareAssistant.Domain
{
    [DataContractAttribute]
    public sealed class ManagedAccount
    {
        [DataMemberAttribute(Order = 1)] public Guid AccountId { get; set; }
        [DataMemberAttribute(Order = 2)] public string Sid { get; set; }
        [DataMemberAttribute(Order = 3)] public string UserName { get; set; }
        [DataMemberAttribute(Order = 4)] public string DisplayName { get; set; }
        [DataMemberAttribute(Order = 5)] public bool Enabled { get; set; }
        [DataMemberAttribute(Order = 6)] public bool InteractiveLogonDenied { get; set; }
        [DataMemberAttribute(Order = 7)] public bool CreatedByTool { get; set; }
    }

    [DataContractAttribute]
    public sealed class ShareAssignment
    {
        /// <summary>
        /// Holds the SID rather than AccountId, the same form kept in
        /// ExitRecoveryState.AccountSids.
        /// </summary>
        [DataMemberAttribute(Order = 1)] public string AccountSid { get; set; }
        [DataMemberAttribute(Order = 2)] public AccessLevel Access { get; set; }
    }

    [DataContractAttribute]
    public sealed class ManagedShare
    {
        /// <summary>
        /// Only objects built in code get this empty list; DataContractSerializer skips
        /// constructors, so a loaded share without assignments keeps null.
        /// </summary>
        public ManagedShare() { Assignments = new List<ShareAssignment>(); }
        [DataMemberAttribute(Order = 1)] public Guid ShareId { get; set; }
        [DataMemberAttribute(Order = 2)] public string ShareName { get; set; }
        [DataMemberAttribute(Order = 3)] public string Description { get; set; }
        [DataMemberAttribute(Order = 4)] public VolumeIdentity Volume { get; set; }
        [DataMemberAttribute(Order = 5)] public string RelativePath { get; set; }
        [DataMemberAttribute(Order = 6)] public string StableTargetPath { get; set; }
        [DataMemberAttribute(Order = 7)] public string LastKnownAbsolutePath { get; set; }
        [DataMemberAttribute(Order = 8)] public List<ShareAssignment> Assignments { get; set; }
    }
}
