using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using LanShareAssistant.Application.Diagnostics;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Native;

namespace LanShareAssistant.Infrastructure.Sharing
{
    public static class ShareAccessMasks
    {
        public const int Read = 1179817;
        public const int Change = 1245631;
        public const int FullControl = 2032127;
    }
}
