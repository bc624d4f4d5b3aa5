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
}
