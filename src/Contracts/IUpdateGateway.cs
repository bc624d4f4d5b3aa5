/*
 * Declares fetching the latest release manifest and downloading a given release to a destination
 * path.
 */
using LanShareAssistant.Application.Updates;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Contracts
{
    public interface IUpdateGateway
    {
        OperationResult<ReleaseManifest> FetchLatest();
        OperationResult Download(ReleaseManifest release, string destinationPath);
    }
}
