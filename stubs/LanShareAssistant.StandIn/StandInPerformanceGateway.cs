// Stand-in for Windows: the SMB server's per-share performance counters (SMBServerShares),
// answering as WindowsPerformanceGateway does, against the host state in host.json.
using System;
using System.Collections.Generic;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.StandIn
{
    public sealed class StandInPerformanceGateway : IPerformanceGateway
    {
        private readonly StandInHost host;

        public StandInPerformanceGateway(StandInHost host) { this.host = host; }

        public CollectorResult<IList<SharePerformanceSample>> List()
        {
            CollectorResult<IList<SharePerformanceSample>> samples = host.Collect<IList<SharePerformanceSample>>(state => state.Throughput, "SMB_COUNTER_INVALID", "SMB 性能计数器数据无效：");
            if (samples.Status != CollectorStatus.Success) return samples;
            foreach (SharePerformanceSample sample in samples.Value)
            {
                if (sample.ReadBytesPerSecond < 0 || sample.WriteBytesPerSecond < 0)
                {
                    return CollectorResult<IList<SharePerformanceSample>>.Failure("SMB_COUNTER_INVALID", "SMB 性能计数器返回负数。");
                }
                sample.CollectedAt = DateTime.UtcNow;
            }
            return samples;
        }
    }
}
