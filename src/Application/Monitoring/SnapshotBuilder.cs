/*
 * Combines one round of collector results into a new RuntimeSnapshot stamped with the given time.
 * For sessions and open files, a failed collector marks the snapshot stale, copies that list from
 * the previous snapshot when one exists, and records the collector's message. Performance data is
 * never carried over; it is only flagged unavailable. Successful results are copied into new
 * lists, and a null value becomes an empty list.
 */
using System.Collections.Generic;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Application.Monitoring
{
    public sealed class SnapshotBuilder
    {
        public RuntimeSnapshot Build(
            System.DateTime now,
            RuntimeSnapshot previous,
            CollectorResult<IList<SessionState>> sessions,
            CollectorResult<IList<OpenFileState>> files,
            CollectorResult<IList<SharePerformanceSample>> performance)
        {
            RuntimeSnapshot snapshot = new RuntimeSnapshot { CollectedAt = now };
            if (sessions.Status == CollectorStatus.Success)
            {
                snapshot.Sessions = new List<SessionState>(sessions.Value ?? new List<SessionState>());
            }
            else
            {
                snapshot.IsStale = true;
                // Copying into a new list keeps later changes to this snapshot's list out of the
                // previous snapshot.
                if (previous != null) { snapshot.Sessions = new List<SessionState>(previous.Sessions); }
                AddIssue(snapshot, sessions.Message);
            }
            if (files.Status == CollectorStatus.Success)
            {
                snapshot.OpenFiles = new List<OpenFileState>(files.Value ?? new List<OpenFileState>());
            }
            else
            {
                snapshot.IsStale = true;
                if (previous != null) { snapshot.OpenFiles = new List<OpenFileState>(previous.OpenFiles); }
                AddIssue(snapshot, files.Message);
            }
            if (performance.Status == CollectorStatus.Success)
            {
                snapshot.PerformanceAvailable = true;
                snapshot.Performance = new List<SharePerformanceSample>(performance.Value ?? new List<SharePerformanceSample>());
            }
            else
            {
                snapshot.PerformanceAvailable = false;
                AddIssue(snapshot, performance.Message);
            }
            return snapshot;
        }

        private static void AddIssue(RuntimeSnapshot snapshot, string message)
        {
            // Null or blank messages are dropped, so AccessIssues holds only readable entries.
            if (!string.IsNullOrWhiteSpace(message)) { snapshot.AccessIssues.Add(message); }
        }
    }
}
