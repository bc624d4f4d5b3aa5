/*
 * Declares listing open files as a collector result, and closing one open file by its numeric id.
 */
using System.Collections.Generic;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Contracts
{
    public interface IOpenFileGateway
    {
        CollectorResult<IList<OpenFileState>> List();
        OperationResult Close(ulong fileId);
    }
}
