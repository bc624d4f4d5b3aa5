/*
 * Exercises storage and diagnostics against real files: JsonStateStore recovery from a backup,
 * JsonAuditLog masking and refusal of field names, and DiagnosticExporter scrubbing of the zip it
 * writes. Each test gets its own folder from TempFolder, so tests share no files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using LanShareAssistant.Application.Diagnostics;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Storage;
using Xunit;

namespace LanShareAssistant.Tests
{
    public sealed class StorageTests
    {
        /// <summary>
        /// Returns a new folder under the temp path that already exists. The GUID suffix keeps runs
        /// and tests apart, and the folders are never deleted afterwards.
        /// </summary>
        private static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lsa-storage-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void StateStoreFallsBackToItsBackupWhenTheMainFileIsDamaged()
        {
            string path = Path.Combine(TempFolder(), "state.json");
            JsonStateStore store = new JsonStateStore(path);
            AppState first = new AppState();
            first.Settings.DashboardMode = "Cards";
            // After two saves, the later Load shows the Cards settings kept beside the path in
            // state.json.bak, while the main file holds the second, default state.
            store.Save(first);
            store.Save(new AppState());
            // Corrupting the main file forces Load onto the backup, which still holds the first
            // save.
            File.WriteAllText(path, "{ broken");
            Assert.Equal("Cards", store.Load().Settings.DashboardMode);
            // With the backup corrupted too, Load has no valid copy and throws
            // InvalidDataException instead of returning a default state.
            File.WriteAllText(path + ".bak", "{ broken");
            Assert.Throws<InvalidDataException>(() => store.Load());
        }

        [Fact]
        public void AuditLogMasksPathsAndRefusesSensitiveFieldNames()
        {
            JsonAuditLog log = new JsonAuditLog(Path.Combine(TempFolder(), "Logs", "audit.jsonl"));
            string target = Path.Combine(Path.GetTempPath(), "客户", "合同.docx");
            // The stored targetPath must lose the recognisable file name and end in an ellipsis,
            // while shareName is kept exactly as written.
            log.WriteResult("共享创建", "OK", new AuditField("shareName", "资料"), new AuditField("targetPath", target));
            // A field named newPassword makes WriteResult throw. ReadRecent then finds a single
            // record, so the refused write left nothing in the log.
            Assert.Throws<ArgumentException>(() => log.WriteResult("账号创建", "OK", new AuditField("newPassword", "x")));
            AuditRecord record = log.ReadRecent(10).Single();
            Assert.Equal("资料", record.Fields["shareName"]);
            Assert.DoesNotContain("合同", record.Fields["targetPath"]);
            Assert.EndsWith("…", record.Fields["targetPath"]);
        }

        [Fact]
        public void DiagnosticExportScrubsSecretsAddressesAndNames()
        {
            string folder = TempFolder();
            // The journal file seeds a host name, a private address and a password key. The
            // exporter gets the host name in lower case, so the check against the upper-case form
            // shows that name matching ignores case.
            File.WriteAllText(Path.Combine(folder, "recovery.json"), "{\"host\":\"OFFICE-PC\",\"ip\":\"192.168.1.23\",\"password\":\"p\"}");
            new JsonAuditLog(Path.Combine(folder, "Logs", "audit.jsonl")).WriteResult("诊断包导出", "OK", new AuditField("clientName", "OFFICE-PC"));
            AppState state = new AppState();
            string zipPath = Path.Combine(folder, "out", "diag.zip");
            new DiagnosticExporter(state, new CapabilityReport(), Path.Combine(folder, "recovery.json"), Path.Combine(folder, "Logs"), new[] { "office-pc" }).Export(zipPath);
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                string transactions = new StreamReader(zip.GetEntry("transactions.json").Open()).ReadToEnd();
                Assert.DoesNotContain("OFFICE-PC", transactions);
                Assert.DoesNotContain("192.168.1.23", transactions);
                // The address must stay in the export with only its last part replaced by x,
                // rather than being dropped.
                Assert.Contains("192.168.1.x", transactions);
                Assert.DoesNotContain("password", transactions);
                // The audit log is copied into the zip under logs/, keeping the action text but
                // scrubbing the client name.
                string log = new StreamReader(zip.GetEntry("logs/audit.jsonl").Open()).ReadToEnd();
                Assert.Contains("诊断包导出", log);
                Assert.DoesNotContain("OFFICE-PC", log);
            }
        }
    }
}
