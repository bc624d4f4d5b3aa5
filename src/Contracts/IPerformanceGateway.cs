/*
 * Declares one call that lists share performance samples wrapped in a collector result.
 */
using System.Collections.Generic;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Contracts
{
    public interface IPerformanceGateway
    {
        CollectorResult<IList<SharePerformanceSample>> List();
    }
}
