/*
 * Builds WMI scopes and searchers that share one five-second timeout. The performance and session
 * gateways use it, and so does the session gateway's ForceClose call.
 */
using System;
using System.Management;

namespace LanShareAssistant.Infrastructure.Monitoring
{
    internal static class ManagementQueryFactory
    {
        internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        public static ManagementScope CreateScope(string path)
        {
            ConnectionOptions options = new ConnectionOptions();
            options.Timeout = Timeout;
            return new ManagementScope(path, options);
        }

        public static ManagementObjectSearcher CreateSearcher(ManagementScope scope, string query)
        {
            EnumerationOptions options = new EnumerationOptions();
            options.Timeout = Timeout;
            // With ReturnImmediately off, Get runs synchronously instead of returning before the
            // results arrive.
            options.ReturnImmediately = false;
            return new ManagementObjectSearcher(scope, new ObjectQuery(query), options);
        }
    }
}
