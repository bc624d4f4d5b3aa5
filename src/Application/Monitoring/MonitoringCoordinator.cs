/*
 * Gathers SMB session, open-file, security and performance data on a thread-pool thread, both on a
 * timer and on demand, then builds a RuntimeSnapshot and hands it to the publish callback. When a
 * SynchronizationContext is supplied, the callback runs there. Refresh requests only raise a
 * pending flag. A collecting flag lets at most one pass run at once, and each finished pass checks
 * the pending flag again, so a burst of requests collapses into a single follow-up pass. The last
 * snapshot is kept under a lock and passed into the next build, so a failed collector can fall
 * back to earlier data. Dispose cancels, stops the timer and waits on the idle event for the
 * running pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Application.Monitoring
{
    public sealed class MonitoringCoordinator : IDisposable
    {
        private readonly ISessionGateway sessions;
        private readonly IOpenFileGateway files;
        private readonly ISmbSecurityGateway security;
        private readonly IPerformanceGateway performance;
        private readonly IClock clock;
        private readonly SynchronizationContext context;
        private readonly Action<RuntimeSnapshot> publish;
        private readonly Action<string> auditWarning;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Signalled while no pass is running. It is reset before a pass is queued and set in that
        /// pass's finally block, which is what Dispose waits on.
        /// </summary>
        private readonly ManualResetEvent idle = new ManualResetEvent(true);
        private readonly Timer timer;
        private readonly object snapshotLock = new object();
        private RuntimeSnapshot previous;
        /// <summary>
        /// These 0/1 flags are changed only through Interlocked or Volatile calls, because timer,
        /// caller and worker threads touch them concurrently.
        /// </summary>
        private int collecting;
        private int pending;
        private int disposed;

        public MonitoringCoordinator(
            ISessionGateway sessions,
            IOpenFileGateway files,
            ISmbSecurityGateway security,
            IPerformanceGateway performance,
            IClock clock,
            SynchronizationContext context,
            Action<RuntimeSnapshot> publish,
            Action<string> auditWarning,
            int intervalMilliseconds)
        {
            this.sessions = sessions;
            this.files = files;
            this.security = security;
            this.performance = performance;
            this.clock = clock;
            this.context = context;
            this.publish = publish ?? delegate { };
            this.auditWarning = auditWarning ?? delegate { };
            // A non-positive interval creates no timer, so snapshots come only from RequestRefresh
            // calls. Otherwise a due time of 0 starts the first pass at once.
            timer = intervalMilliseconds <= 0 ? null : new Timer(
                _ => RequestRefresh(), null, 0, intervalMilliseconds);
        }

        public void RequestRefresh()
        {
            if (Volatile.Read(ref disposed) != 0) { return; }
            // Setting pending before trying to start means that if a pass is just finishing,
            // either this call or that pass's finally block sees the flag and starts the next
            // pass, so no request is dropped.
            Interlocked.Exchange(ref pending, 1);
            TryStartCollection();
        }

        public void NotifyOperationCompleted() { RequestRefresh(); }

        private void TryStartCollection()
        {
            // Only the caller that moves collecting from 0 to 1 may queue work. Example: three
            // requests arriving during one pass leave pending at 1 and lead to exactly one
            // follow-up pass.
            if (Interlocked.CompareExchange(ref collecting, 1, 0) != 0) { return; }
            // Requests made after pending is cleared here set it again and earn another pass. If
            // nothing was pending, the claim is released.
            if (Interlocked.Exchange(ref pending, 0) == 0)
            {
                Interlocked.Exchange(ref collecting, 0);
                return;
            }
            idle.Reset();
            ThreadPool.QueueUserWorkItem(_ => CollectOnce());
        }

        private void CollectOnce()
        {
            try
            {
                if (cancellation.IsCancellationRequested) { return; }
                CollectorResult<IList<SessionState>> sessionResult = sessions.List();
                if (cancellation.IsCancellationRequested) { return; }
                CollectorResult<IList<OpenFileState>> fileResult = files.List();
                if (cancellation.IsCancellationRequested) { return; }
                CollectorResult<IList<SessionState>> securityResult = security.ListSessions();
                if (cancellation.IsCancellationRequested) { return; }
                CollectorResult<IList<SharePerformanceSample>> performanceResult = performance.List();
                // Security data is preferred when its collector succeeds, with signing and
                // encryption filled in from the open files. Otherwise the plain session list is
                // used.
                CollectorResult<IList<SessionState>> combinedSessions = securityResult.Status == CollectorStatus.Success
                    ? CollectorResult<IList<SessionState>>.Success(EnrichSecurity(securityResult.Value, fileResult))
                    : sessionResult;
                RuntimeSnapshot previousSnapshot;
                lock (snapshotLock) { previousSnapshot = previous; }
                RuntimeSnapshot snapshot = new SnapshotBuilder().Build(
                    clock.UtcNow, previousSnapshot, combinedSessions, fileResult, performanceResult);
                // The security failure message is added here because the builder only sees the
                // session result it was given, which in that case is the plain list.
                if (securityResult.Status != CollectorStatus.Success
                    && !string.IsNullOrWhiteSpace(securityResult.Message))
                {
                    snapshot.AccessIssues.Add(securityResult.Message);
                }
                // previous is updated even when publishing is skipped after cancellation.
                lock (snapshotLock) { previous = snapshot; }
                if (!cancellation.IsCancellationRequested) { Publish(snapshot); }
            }
            catch (Exception error)
            {
                // Any exception from a gateway or the builder ends the pass with a warning and no
                // snapshot, leaving previous unchanged.
                auditWarning("监控采集异常：" + error.Message);
            }
            finally
            {
                // The flag is released before pending is read, so a request racing with this block
                // either starts its own pass or is picked up here.
                Interlocked.Exchange(ref collecting, 0);
                idle.Set();
                if (!cancellation.IsCancellationRequested && Volatile.Read(ref pending) != 0)
                {
                    TryStartCollection();
                }
            }
        }

        /// <summary>
        /// Returns a new list holding the given session objects, with Signed and Encrypted set on
        /// each one from the files it owns. Without usable file data, sessions keep their current
        /// values.
        /// </summary>
        private static IList<SessionState> EnrichSecurity(
            IList<SessionState> sessions, CollectorResult<IList<OpenFileState>> openFiles)
        {
            List<SessionState> result = new List<SessionState>(sessions ?? new SessionState[0]);
            if (openFiles.Status != CollectorStatus.Success || openFiles.Value == null) { return result; }
            foreach (SessionState session in result)
            {
                IEnumerable<OpenFileState> matches;
                ulong sessionId;
                // A numeric SessionId is matched against the file's numeric session id. Otherwise
                // files are matched by exact, case-sensitive client and user names.
                if (ulong.TryParse(session.SessionId, out sessionId))
                {
                    matches = openFiles.Value.Where(file => file.SessionId == sessionId);
                }
                else
                {
                    matches = openFiles.Value.Where(file =>
                        file.ClientName == session.ClientName && file.UserName == session.UserName);
                }
                List<OpenFileState> matchedFiles = matches.ToList();
                session.Signed = ConsistentValue(matchedFiles, true);
                session.Encrypted = ConsistentValue(matchedFiles, false);
            }
            return result;
        }

        /// <summary>
        /// Returns the common Signed flag (when signed is true) or Encrypted flag across all files.
        /// It returns null when there are no files, any flag is unknown, or the flags disagree.
        /// Example: true,true gives true; true,false or true,null gives null.
        /// </summary>
        private static bool? ConsistentValue(IList<OpenFileState> files, bool signed)
        {
            if (files.Count == 0) { return null; }
            bool? first = signed ? files[0].Signed : files[0].Encrypted;
            if (!first.HasValue) { return null; }
            for (int index = 1; index < files.Count; index++)
            {
                bool? value = signed ? files[index].Signed : files[index].Encrypted;
                if (!value.HasValue || value.Value != first.Value) { return null; }
            }
            return first;
        }

        private void Publish(RuntimeSnapshot snapshot)
        {
            // Without a context the callback runs on the collecting thread. With one, it is posted
            // and runs later on that context.
            if (context == null) { publish(snapshot); return; }
            context.Post(_ => publish(snapshot), null);
        }

        public void Dispose()
        {
            // Only the first call proceeds, and setting disposed makes later RequestRefresh calls
            // return at once.
            if (Interlocked.Exchange(ref disposed, 1) != 0) { return; }
            cancellation.Cancel();
            if (timer != null) { timer.Dispose(); }
            // Waits up to 5 seconds for the current pass. On timeout, Dispose still returns and
            // only writes a warning.
            bool completed = idle.WaitOne(TimeSpan.FromSeconds(5));
            if (!completed)
            {
                auditWarning("监控任务在 5 秒内未停止，应用将继续退出。");
            }
            // Claiming collecting keeps a racing caller from queuing new work after the handles
            // are disposed. When the wait timed out or the flag cannot be claimed, the token
            // source and event are left undisposed.
            if (completed && Interlocked.CompareExchange(ref collecting, 1, 0) == 0) { cancellation.Dispose(); idle.Dispose(); }
        }
    }
}
