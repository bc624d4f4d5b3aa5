/*
 * Point-in-time view of live file-sharing activity: connected sessions, open files, per-share
 * throughput samples and access problems, grouped under one snapshot with its collection time and
 * staleness flag.
 */
using System;
using System.Collections.Generic;

namespace LanShareAssistant.Domain
{
    public sealed class SessionState
    {
        public string SessionId { get; set; }
        public string ClientName { get; set; }
        public string ClientAddress { get; set; }
        public string UserName { get; set; }
        public TimeSpan ConnectedDuration { get; set; }
        public TimeSpan IdleDuration { get; set; }
        public int OpenFileCount { get; set; }
        public string Dialect { get; set; }
        /// <summary>
        /// Nullable so a session can leave signing and encryption unset instead of reporting false.
        /// </summary>
        public bool? Signed { get; set; }
        public bool? Encrypted { get; set; }
    }
    public sealed class OpenFileState
    {
        public ulong FileId { get; set; }
        /// <summary>
        /// Numeric here, while SessionState.SessionId is a string, so matching the two needs a
        /// conversion.
        /// </summary>
        public ulong SessionId { get; set; }
        public string Path { get; set; }
        public string ShareRelativePath { get; set; }
        public string UserName { get; set; }
        public string ClientName { get; set; }
        public int LockCount { get; set; }
        public bool? Signed { get; set; }
        public bool? Encrypted { get; set; }
    }
    public sealed class SharePerformanceSample
    {
        public string ShareName { get; set; }
        public DateTime CollectedAt { get; set; }
        /// <summary>
        /// Rates in bytes per second, paired with the time this share was sampled.
        /// </summary>
        public long ReadBytesPerSecond { get; set; }
        public long WriteBytesPerSecond { get; set; }
    }
    public sealed class RuntimeSnapshot
    {
        /// <summary>
        /// All four lists start empty, so a snapshot with nothing collected still enumerates
        /// without null checks.
        /// </summary>
        public RuntimeSnapshot() { Sessions = new List<SessionState>(); OpenFiles = new List<OpenFileState>(); Performance = new List<SharePerformanceSample>(); AccessIssues = new List<string>(); }
        public DateTime CollectedAt { get; set; }
        public bool IsStale { get; set; }
        public bool PerformanceAvailable { get; set; }
        public IList<SessionState> Sessions { get; set; }
        public IList<OpenFileState> OpenFiles { get; set; }
        public IList<SharePerformanceSample> Performance { get; set; }
        public IList<string> AccessIssues { get; set; }
    }
}
