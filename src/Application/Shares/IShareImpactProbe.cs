/*
 * Declares two share contracts that take a share name and a target path: one verifies the share,
 * the other assesses the impact of removing it.
 */
using LanShareAssistant.Domain;

namespace LanShareAssistant.Application.Shares
{
    public interface IShareVerifier
    {
        OperationResult Verify(string shareName, string targetPath);
    }

    public interface IShareImpactProbe
    {
        OperationResult<ShareRemovalImpact> Assess(
            string shareName,
            string targetPath);
    }
}
