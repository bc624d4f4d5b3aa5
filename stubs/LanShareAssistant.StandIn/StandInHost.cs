// Stand-in for Windows itself: the host state that the stand-in gateways share. It is kept in
// host.json in the state folder, read on every call and written after every change, so it outlives
// a restart as Windows does and a run can act as the outside world by editing the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Xml;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Runtime;

namespace LanShareAssistant.StandIn
{
    [DataContract]
    public sealed class HostState
    {
        [DataMember(Order = 1)] public List<HostAccount> Accounts { get; set; }
        [DataMember(Order = 2)] public int NextRid { get; set; }
        [DataMember(Order = 3)] public List<string> LogonDenials { get; set; }
        [DataMember(Order = 4)] public List<HostShare> Shares { get; set; }
        [DataMember(Order = 5)] public List<HostAcl> Acls { get; set; }
        [DataMember(Order = 6)] public List<FirewallRuleSpec> FirewallRules { get; set; }
        [DataMember(Order = 7)] public List<StartupTaskSpec> Tasks { get; set; }
        [DataMember(Order = 8)] public List<HostVolume> Volumes { get; set; }
        [DataMember(Order = 9)] public List<SessionState> Sessions { get; set; }
        [DataMember(Order = 10)] public List<OpenFileState> OpenFiles { get; set; }
        [DataMember(Order = 11)] public List<SharePerformanceSample> Throughput { get; set; }
        [DataMember(Order = 12)] public CapabilityProbeInputs Capabilities { get; set; }

        internal void Normalize()
        {
            if (Accounts == null) Accounts = new List<HostAccount>();
            if (NextRid < 1001) NextRid = 1001;
            if (LogonDenials == null) LogonDenials = new List<string>();
            if (Shares == null) Shares = new List<HostShare>();
            if (Acls == null) Acls = new List<HostAcl>();
            if (FirewallRules == null) FirewallRules = new List<FirewallRuleSpec>();
            if (Tasks == null) Tasks = new List<StartupTaskSpec>();
            if (Volumes == null) Volumes = new List<HostVolume>();
            if (Sessions == null) Sessions = new List<SessionState>();
            if (OpenFiles == null) OpenFiles = new List<OpenFileState>();
            if (Throughput == null) Throughput = new List<SharePerformanceSample>();
            if (Capabilities == null) Capabilities = CapabilityProbeInputs.AllAvailable();
        }
    }

    [DataContract]
    public sealed class HostAccount
    {
        [DataMember(Order = 1)] public string Sid { get; set; }
        [DataMember(Order = 2)] public string UserName { get; set; }
        [DataMember(Order = 3)] public string Comment { get; set; }
        [DataMember(Order = 4)] public bool Enabled { get; set; }
        [DataMember(Order = 5)] public string PasswordHash { get; set; }
    }

    [DataContract]
    public sealed class HostShare
    {
        [DataMember(Order = 1)] public string Name { get; set; }
        [DataMember(Order = 2)] public string Path { get; set; }
        [DataMember(Order = 3)] public string Remark { get; set; }
        [DataMember(Order = 4)] public List<ShareAssignment> Access { get; set; }
    }

    [DataContract]
    public sealed class HostAcl
    {
        [DataMember(Order = 1)] public string Path { get; set; }
        [DataMember(Order = 2)] public List<ShareAssignment> Grants { get; set; }
    }

    [DataContract]
    public sealed class HostVolume
    {
        [DataMember(Order = 1)] public VolumeIdentity Identity { get; set; }
        [DataMember(Order = 2)] public string MountPath { get; set; }
        [DataMember(Order = 3)] public bool Removable { get; set; }
        [DataMember(Order = 4)] public bool Present { get; set; }
    }

    public sealed class StandInHost
    {
        /// <summary>The made-up machine domain of every account SID.</summary>
        public const string MachineDomain = "S-1-5-21-3623811015-3361044348-30300820";
        private static readonly object Sync = new object();

        public StandInHost(string stateFolder)
        {
            StateFolder = Path.GetFullPath(stateFolder);
            Directory.CreateDirectory(StateFolder);
        }

        public string StateFolder { get; private set; }
        public string FilePath { get { return Path.Combine(StateFolder, "host.json"); } }

        public HostState Read()
        {
            lock (Sync)
            {
                HostState state = null;
                // The lock orders only callers in this process. A read that fails, for example
                // while another process is writing host.json, is retried up to six times 100 ms
                // apart, and if the sixth try fails its exception reaches the caller.
                for (int attempt = 0; state == null && File.Exists(FilePath); attempt++)
                {
                    try
                    {
                        using (FileStream stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            state = (HostState)Serializer().ReadObject(stream);
                    }
                    catch (Exception) when (attempt < 5) { Thread.Sleep(100); }
                }
                state = state ?? new HostState();
                state.Normalize();
                return state;
            }
        }

        /// <summary>A collector's read: a host state that cannot be read is the collector's failure, as its twin reports one.</summary>
        public CollectorResult<T> Collect<T>(Func<HostState, T> read, string code, string reason)
        {
            try { return CollectorResult<T>.Success(read(Read())); }
            catch (Exception exception) { return CollectorResult<T>.Failure(code, reason + exception.Message); }
        }

        public T Change<T>(Func<HostState, T> change)
        {
            lock (Sync)
            {
                HostState state = Read();
                T result = change(state);
                string temporary = FilePath + ".tmp";
                using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write))
                using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(stream, System.Text.Encoding.UTF8, true, true))
                    Serializer().WriteObject(writer, state);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(temporary, FilePath);
                return result;
            }
        }

        private static DataContractJsonSerializer Serializer()
        {
            return new DataContractJsonSerializer(typeof(HostState));
        }
    }
}
