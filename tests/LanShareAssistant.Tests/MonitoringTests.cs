/*
 * Checks how SnapshotBuilder merges collector results with the previous snapshot. It does a first
 * build from collectors that all succeed, then a second build that passes that snapshot as the
 * prior one while one collector fails and another is unavailable.
 */
using System;
using System.Collections.Generic;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Domain;
using Xunit;

namespace LanShareAssistant.Tests
{
    public sealed class MonitoringTests
    {
        [Fact]
        public void FailedCollectorsKeepThePreviousDataMarkedStaleWithTheirReasons()
        {
            SnapshotBuilder builder = new SnapshotBuilder();
            // The null previous snapshot leaves nothing to fall back on. With every collector
            // succeeding, the result is not stale, and performance counts as available even though
            // its sample list is empty.
            RuntimeSnapshot fresh = builder.Build(DateTime.UtcNow, null,
                CollectorResult<IList<SessionState>>.Success(new List<SessionState> { new SessionState { SessionId = "1" } }),
                CollectorResult<IList<OpenFileState>>.Success(new List<OpenFileState> { new OpenFileState { FileId = 7 } }),
                CollectorResult<IList<SharePerformanceSample>>.Success(new List<SharePerformanceSample>()));
            Assert.False(fresh.IsStale);
            Assert.True(fresh.PerformanceAvailable);

            // Sessions fail, so the asserts expect the one session from fresh to carry over,
            // flagged stale, with the failure text added to AccessIssues. Open files succeed with
            // an empty list, and that list replaces the earlier entry instead of falling back to
            // it. The unavailable performance result clears PerformanceAvailable.
            RuntimeSnapshot stale = builder.Build(DateTime.UtcNow, fresh,
                CollectorResult<IList<SessionState>>.Failure("SESSIONS", "会话读取失败"),
                CollectorResult<IList<OpenFileState>>.Success(new List<OpenFileState>()),
                CollectorResult<IList<SharePerformanceSample>>.Unavailable("PERF"));
            Assert.True(stale.IsStale);
            Assert.Equal("1", Assert.Single(stale.Sessions).SessionId);
            Assert.Empty(stale.OpenFiles);
            Assert.False(stale.PerformanceAvailable);
            Assert.Contains("会话读取失败", stale.AccessIssues);
        }
    }
}
