// Stand-in for Windows: the SMB server's open files (MSFT_SmbOpenFile, ForceClose), answering as
// WindowsSmbOpenFileGateway does, against the host state in host.json.
using System.Collections.Generic;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.StandIn
{
    public sealed class StandInOpenFileGateway : IOpenFileGateway
    {
        private readonly StandInHost host;

        public StandInOpenFileGateway(StandInHost host) { this.host = host; }

        public CollectorResult<IList<OpenFileState>> List()
        {
            return host.Collect<IList<OpenFileState>>(state => state.OpenFiles, "SMB_OPEN_FILE_INVALID", "SMB 打开文件数据无效：");
        }

        public OperationResult Close(ulong fileId)
        {
            return host.Change(state => state.OpenFiles.RemoveAll(file => file.FileId == fileId) == 0
                ? OperationResult.Failure("FILE_SNAPSHOT_MISMATCH", "打开文件状态已变化，请刷新后重新确认。")
                : OperationResult.Success());
        }
    }
}
