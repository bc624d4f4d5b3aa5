/*
 * Plain description of a firewall rule, with protocol, profiles, direction and action held as
 * integers; the three static classes supply the only named values given for profiles, direction
 * and action.
 */
namespace LanShareAssistant.Domain
{
    public sealed class FirewallRuleSpec
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Grouping { get; set; }
        public int Protocol { get; set; }
        public string LocalPorts { get; set; }
        public string RemoteAddresses { get; set; }
        public int Profiles { get; set; }
        public int Direction { get; set; }
        public int Action { get; set; }
        public bool Enabled { get; set; }
    }

    public static class FirewallProfiles { public const int Private = 2; }
    public static class FirewallDirection { public const int Inbound = 1; }
    public static class FirewallAction { public const int Allow = 1; }
}
