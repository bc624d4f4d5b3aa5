/*
 * Declares listing volumes, and ensuring or removing a stable mount path for a volume identity;
 * ensuring returns that path.
 */
using System.Collections.Generic;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Contracts
{
    public interface IVolumeGateway
    {
        IList<VolumeState> List();
        OperationResult<string> EnsureStableMount(VolumeIdentity identity);
        OperationResult RemoveStableMount(VolumeIdentity identity, string stableMountPath);
    }
}
