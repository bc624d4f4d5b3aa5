/*
 * Writes a zip diagnostic bundle of the application's managed state, scrubbing text before it goes
 * into the archive. Export creates the file and adds, in order, a manifest, the capability list, a
 * reduced view of accounts and shares, the transactions file and any audit log files. Every entry
 * goes through AddText, so Sanitize covers both the serialized JSON and the copied files. The
 * internal data-contract classes only shape what is serialized: accounts keep just the last eight
 * SID characters, and share targets pass through JsonAuditLog.MaskPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Application.Diagnostics
{
    [DataContract]
    internal sealed class DiagnosticManifest
    {
        [DataMember(Order = 1)] public string Product { get; set; }
        [DataMember(Order = 2)] public string Version { get; set; }
        [DataMember(Order = 3)] public DateTime ExportedAtUtc { get; set; }
    }

    [DataContract]
    internal sealed class DiagnosticCapability
    {
        [DataMember(Order = 1)] public string Name { get; set; }
        [DataMember(Order = 2)] public bool Available { get; set; }
        [DataMember(Order = 3)] public string Message { get; set; }
    }

    [DataContract]
    internal sealed class DiagnosticAccount
    {
        [DataMember(Order = 1)] public System.Guid AccountId { get; set; }
        [DataMember(Order = 2)] public string SidSuffix { get; set; }
        [DataMember(Order = 3)] public bool Enabled { get; set; }
    }

    [DataContract]
    internal sealed class DiagnosticShare
    {
        [DataMember(Order = 1)] public System.Guid ShareId { get; set; }
        [DataMember(Order = 2)] public string ShareName { get; set; }
        [DataMember(Order = 3)] public string MaskedTarget { get; set; }
    }

    /// <summary>
    /// Only counts of pending restores are exported, not their identifiers. The constructor creates
    /// both lists so BuildState can add to them directly.
    /// </summary>
    [DataContract]
    internal sealed class DiagnosticManagedState
    {
        [DataMember(Order = 1)] public IList<DiagnosticAccount> Accounts { get; set; }
        [DataMember(Order = 2)] public IList<DiagnosticShare> Shares { get; set; }
        [DataMember(Order = 3)] public int PendingShareRestores { get; set; }
        [DataMember(Order = 4)] public int PendingAccountRestores { get; set; }

        public DiagnosticManagedState()
        {
            Accounts = new List<DiagnosticAccount>();
            Shares = new List<DiagnosticShare>();
        }
    }

    public sealed class DiagnosticExporter
    {
        private readonly AppState state;
        private readonly CapabilityReport capabilities;
        private readonly string transactionPath;
        private readonly string auditDirectory;
        private readonly IList<string> forbiddenTokens;

        /// <summary>
        /// Null state, capabilities or token list become empty defaults, so Export still produces a
        /// bundle. The tokens are copied into a private list.
        /// </summary>
        public DiagnosticExporter(AppState state, CapabilityReport capabilities, string transactionPath, string auditDirectory, IEnumerable<string> forbiddenTokens)
        {
            this.state = state ?? new AppState();
            this.capabilities = capabilities ?? new CapabilityReport();
            this.transactionPath = transactionPath;
            this.auditDirectory = auditDirectory;
            this.forbiddenTokens = new List<string>(forbiddenTokens ?? new string[0]);
        }

        public void Export(string destination)
        {
            if (string.IsNullOrWhiteSpace(destination)) throw new ArgumentException("诊断包目标不能为空。", "destination");
            // GetDirectoryName is empty for a bare file name; the file then goes in the current
            // directory and no folder is created.
            string directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // FileMode.Create overwrites an existing bundle. The nested using blocks dispose the
            // archive before the stream, so the zip is finished before the file closes.
            using (var stream = new FileStream(destination, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, false, Encoding.UTF8))
            {
                AddJson(zip, "manifest.json", new DiagnosticManifest { Product = "局域网共享助手", Version = "0.5.0", ExportedAtUtc = DateTime.UtcNow });
                var diagnosticCapabilities = new List<DiagnosticCapability>();
                foreach (var capability in capabilities.Items)
                    diagnosticCapabilities.Add(new DiagnosticCapability { Name = capability.Name, Available = capability.Available, Message = capability.Message });
                AddJson(zip, "capabilities.json", diagnosticCapabilities);
                AddJson(zip, "managed-shares.json", BuildState());
                // A missing transactions file becomes an empty JSON object, so this entry is
                // always present.
                AddText(zip, "transactions.json", File.Exists(transactionPath) ? File.ReadAllText(transactionPath, Encoding.UTF8) : "{}");
                if (!string.IsNullOrEmpty(auditDirectory) && Directory.Exists(auditDirectory))
                {
                    // Picks up every file whose name begins with audit.jsonl, reading each one
                    // whole into memory.
                    foreach (string file in Directory.GetFiles(auditDirectory, "audit.jsonl*"))
                        AddText(zip, "logs/" + Path.GetFileName(file), File.ReadAllText(file, Encoding.UTF8));
                }
            }
        }

        private DiagnosticManagedState BuildState()
        {
            // With no ExitRecovery recorded, both pending counts are zero.
            DiagnosticManagedState result = new DiagnosticManagedState
            {
                PendingShareRestores = state.ExitRecovery == null ? 0 : state.ExitRecovery.ShareIds.Count,
                PendingAccountRestores = state.ExitRecovery == null ? 0 : state.ExitRecovery.AccountSids.Count
            };
            foreach (var account in state.Accounts)
                result.Accounts.Add(new DiagnosticAccount { AccountId = account.AccountId, SidSuffix = Suffix(account.Sid, 8), Enabled = account.Enabled });
            foreach (var share in state.Shares)
                result.Shares.Add(new DiagnosticShare { ShareId = share.ShareId, ShareName = share.ShareName, MaskedTarget = Infrastructure.Storage.JsonAuditLog.MaskPath(share.StableTargetPath) });
            return result;
        }

        private void AddJson(ZipArchive archive, string name, object value)
        {
            using (var stream = new MemoryStream())
            {
                // The serializer uses the runtime type, so each list or DTO is written with its
                // actual shape.
                var serializer = new DataContractJsonSerializer(value.GetType());
                serializer.WriteObject(stream, value);
                AddText(archive, name, Encoding.UTF8.GetString(stream.ToArray()));
            }
        }

        private void AddText(ZipArchive archive, string name, string text)
        {
            string sanitized = Sanitize(text ?? string.Empty);
            var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
            // Entries are written as UTF-8 without a byte-order mark.
            using (var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
                writer.Write(sanitized);
        }

        private string Sanitize(string value)
        {
            // Replaces each occurrence of these words, including inside longer words, with a
            // marker.
            string result = Regex.Replace(value, "password|credential|secret", "[redacted-key]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            result = Regex.Replace(result, @"\b((?:\d{1,3}\.){3})\d{1,3}\b", "$1x", RegexOptions.CultureInvariant);
            // Each token is escaped so it matches literally, ignoring case; empty tokens are
            // skipped.
            foreach (string token in forbiddenTokens)
            {
                if (!string.IsNullOrEmpty(token))
                    result = Regex.Replace(result, Regex.Escape(token), "[redacted]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            return result;
        }

        /// <summary>
        /// Returns null or short values unchanged. With length 8, a 40-character SID keeps its
        /// final 8 characters.
        /// </summary>
        private static string Suffix(string value, int length) { return string.IsNullOrEmpty(value) || value.Length <= length ? value : value.Substring(value.Length - length); }
    }
}
