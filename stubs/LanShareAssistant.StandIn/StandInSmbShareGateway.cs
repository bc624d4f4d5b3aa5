// Stand-in for Windows: SMB shares (netapi32 NetShare*), answering as WindowsSmbShareGateway does,
// against the host state in host.json. A share's Access list stands in for its security descriptor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Sharing;

namespace LanShareAssistant.StandIn
{
    public sealed class StandInSmbShareGateway : ISmbShareGateway
    {
        private readonly StandInHost host;

        public StandInSmbShareGateway(StandInHost host) { this.host = host; }

        public SmbShareState Find(string shareName)
        {
            HostShare share = FindShare(host.Read(), shareName);
            return share == null ? null : ToState(share);
        }

        public IList<SmbShareState> List()
        {
            return host.Read().Shares.Select(ToState).ToList();
        }

        public OperationResult Create(ShareCreateRequest request)
        {
            if (request == null) return OperationResult.Failure("REQUEST_REQUIRED", "共享请求不能为空。");
            if (!WindowsSmbShareGateway.HasValidMarker(request.Description))
                return OperationResult.Failure("SHARE_MARKER_REQUIRED", "共享说明缺少有效的工具标记。");
            if (string.IsNullOrWhiteSpace(request.ShareName) || string.IsNullOrWhiteSpace(request.TargetPath))
                return OperationResult.Failure("SHARE_FIELDS_REQUIRED", "共享名和目标路径不能为空。");
            try { CheckSids(request.Assignments); }
            catch (Exception ex) { return OperationResult.Failure("SHARE_ACL_INVALID", ex.Message); }

            return host.Change(state =>
            {
                if (!Directory.Exists(request.TargetPath))
                    return OperationResult.Failure("WIN32_3", "创建 SMB 共享失败。系统找不到指定的路径。");
                if (FindShare(state, request.ShareName) != null)
                    return OperationResult.Failure("WIN32_2118", "创建 SMB 共享失败。共享名已存在。");
                state.Shares.Add(new HostShare
                {
                    Name = request.ShareName,
                    Path = request.TargetPath,
                    Remark = request.Description,
                    Access = Granted(request.Assignments)
                });
                return OperationResult.Success();
            });
        }

        public OperationResult UpdatePath(string shareName, string stableTargetPath)
        {
            return host.Change(state =>
            {
                HostShare share = FindShare(state, shareName);
                if (share == null) return OperationResult.Failure("WIN32_2310", "读取 SMB 共享失败。此共享名不存在。");
                if (!WindowsSmbShareGateway.HasValidMarker(share.Remark)) return OperationResult.Failure("NOT_TOOL_SHARE", "只能修改本工具创建的共享。");
                if (!Directory.Exists(stableTargetPath))
                    return OperationResult.Failure("WIN32_3", "更新 SMB 共享路径失败。系统找不到指定的路径。");
                share.Path = stableTargetPath;
                return OperationResult.Success();
            });
        }

        public OperationResult ChangePermissions(string shareName,
            IList<ShareAssignment> expectedAssignments, IList<ShareAssignment> nextAssignments)
        {
            try
            {
                CheckSids(expectedAssignments);
                CheckSids(nextAssignments);
            }
            catch (Exception ex) { return OperationResult.Failure("SHARE_ACL_INVALID", ex.Message); }

            return host.Change(state =>
            {
                HostShare share = FindShare(state, shareName);
                if (share == null) return OperationResult.Failure("WIN32_2310", "读取 SMB 共享失败。此共享名不存在。");
                if (!WindowsSmbShareGateway.HasValidMarker(share.Remark))
                    return OperationResult.Failure("NOT_TOOL_SHARE", "只能修改本工具创建的共享。");
                List<ShareAssignment> expected = Granted(expectedAssignments);
                if (share.Access == null || share.Access.Count != expected.Count ||
                    !expected.All(item => share.Access.Any(actual => SameGrant(item, actual))))
                    return OperationResult.Failure("SHARE_ACL_DRIFT",
                        "SMB 共享权限已被其他工具修改。为避免覆盖未知权限，本次操作已停止。");
                share.Access = Granted(nextAssignments);
                return OperationResult.Success();
            });
        }

        public OperationResult Delete(string shareName)
        {
            return host.Change(state =>
            {
                HostShare share = FindShare(state, shareName);
                if (share == null) return OperationResult.Failure("SHARE_NOT_FOUND", "找不到 SMB 共享。");
                if (!WindowsSmbShareGateway.HasValidMarker(share.Remark))
                    return OperationResult.Failure("NOT_TOOL_SHARE", "只能删除本工具创建的共享。");
                state.Shares.Remove(share);
                return OperationResult.Success();
            });
        }

        private static HostShare FindShare(HostState state, string shareName)
        {
            return state.Shares.FirstOrDefault(share => string.Equals(share.Name, shareName, StringComparison.OrdinalIgnoreCase));
        }

        private static SmbShareState ToState(HostShare share)
        {
            return new SmbShareState { ShareName = share.Name, TargetPath = share.Path, Description = share.Remark };
        }

        private static void CheckSids(IList<ShareAssignment> assignments)
        {
            if (assignments != null)
                foreach (ShareAssignment assignment in assignments) new SecurityIdentifier(assignment.AccountSid);
        }

        private static List<ShareAssignment> Granted(IList<ShareAssignment> assignments)
        {
            return (assignments ?? new List<ShareAssignment>()).Where(item => item.Access != AccessLevel.None)
                .Select(item => new ShareAssignment { AccountSid = item.AccountSid, Access = item.Access }).ToList();
        }

        private static bool SameGrant(ShareAssignment left, ShareAssignment right)
        {
            return string.Equals(left.AccountSid, right.AccountSid, StringComparison.OrdinalIgnoreCase) && left.Access == right.Access;
        }
    }
}
