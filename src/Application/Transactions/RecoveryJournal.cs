/*
 * Persists per-transaction progress to a JSON file so that an interrupted transaction can be
 * detected later. Each public call takes a lock, loads the whole document, changes one record and
 * writes everything back. The write goes to a temporary file that File.Replace swaps in, keeping
 * the previous file as ".bak", and Load falls back to that backup when the main file cannot be
 * read. Begin must come first for an id, because Update throws when no record exists. Records are
 * removed only when Begin reuses an id, and HasIncompleteTransactions reports any record not
 * marked Completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace LanShareAssistant.Application.Transactions
{
    /// <summary>
    /// Root object for DataContractJsonSerializer. That serializer does not run constructors when
    /// reading, which is why Read replaces a null Transactions list.
    /// </summary>
    [DataContract]
    internal sealed class RecoveryJournalDocument
    {
        public RecoveryJournalDocument()
        {
            Transactions = new List<RecoveryTransaction>();
        }

        [DataMember(Order = 1)]
        public List<RecoveryTransaction> Transactions { get; set; }
    }

    /// <summary>
    /// One transaction's planned step names, the names applied and compensated so far, and whether
    /// it finished.
    /// </summary>
    [DataContract]
    internal sealed class RecoveryTransaction
    {
        public RecoveryTransaction()
        {
            Steps = new List<string>();
            AppliedSteps = new List<string>();
            CompensatedSteps = new List<string>();
        }

        [DataMember(Order = 1)]
        public Guid TransactionId { get; set; }

        [DataMember(Order = 2)]
        public List<string> Steps { get; set; }

        [DataMember(Order = 3)]
        public List<string> AppliedSteps { get; set; }

        [DataMember(Order = 4)]
        public List<string> CompensatedSteps { get; set; }

        /// <summary>
        /// Set only by Complete. A transaction whose rollback failed or may have left changes keeps
        /// false.
        /// </summary>
        [DataMember(Order = 5)]
        public bool Completed { get; set; }
    }

    public sealed class RecoveryJournal : IRecoveryJournal
    {
        private readonly string path;
        /// <summary>
        /// Guards this instance's load-modify-save sequences so they do not interleave.
        /// </summary>
        private readonly object sync = new object();

        public RecoveryJournal(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Path is required.", "path");
            this.path = path;
        }

        /// <summary>
        /// Any record with the same id is replaced, so reusing an id starts again with empty
        /// applied and compensated lists.
        /// </summary>
        public void Begin(Guid transactionId, IEnumerable<string> steps)
        {
            lock (sync)
            {
                RecoveryJournalDocument document = Load();
                document.Transactions.RemoveAll(item => item.TransactionId == transactionId);
                document.Transactions.Add(new RecoveryTransaction { TransactionId = transactionId, Steps = new List<string>(steps) });
                Save(document);
            }
        }

        public void MarkApplied(Guid transactionId, string step)
        {
            Update(transactionId, item =>
                {
                    // Recording a name that is already listed has no effect, so repeated marks and
                    // duplicate step names are stored once.
                    if (!item.AppliedSteps.Contains(step))
                        item.AppliedSteps.Add(step);
                });
        }

        public void MarkCompensated(Guid transactionId, string step)
        {
            Update(transactionId, item =>
                {
                    if (!item.CompensatedSteps.Contains(step))
                        item.CompensatedSteps.Add(step);
                });
        }

        public void Complete(Guid transactionId)
        {
            Update(transactionId, item => item.Completed = true);
        }

        public bool HasIncompleteTransactions()
        {
            lock (sync)
            {
                return Load().Transactions.Any(item => !item.Completed);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when no record exists for the id. Otherwise the whole
        /// document is saved after the single change.
        /// </summary>
        private void Update(Guid transactionId, Action<RecoveryTransaction> update)
        {
            lock (sync)
            {
                RecoveryJournalDocument document = Load();
                RecoveryTransaction transaction = document.Transactions.FirstOrDefault(item => item.TransactionId == transactionId);
                if (transaction == null)
                    throw new InvalidOperationException("找不到事务恢复记录。");
                update(transaction);
                Save(document);
            }
        }

        /// <summary>
        /// A missing file reads as an empty journal. If the main file fails and no backup exists,
        /// the original exception is rethrown; if the backup also fails, both errors are wrapped in
        /// an InvalidDataException.
        /// </summary>
        private RecoveryJournalDocument Load()
        {
            if (!File.Exists(path))
                return new RecoveryJournalDocument();
            try
            {
                return Read(path);
            }
            catch (Exception primaryException)
            {
                string backup = path + ".bak";
                if (!File.Exists(backup))
                    throw;
                try
                {
                    return Read(backup);
                }
                catch (Exception backupException)
                {
                    throw new InvalidDataException("主恢复日志和备份恢复日志均无法读取。",
                        new AggregateException(primaryException, backupException));
                }
            }
        }

        /// <summary>
        /// A JSON null document is rejected, and a null Transactions list is replaced with an empty
        /// one.
        /// </summary>
        private static RecoveryJournalDocument Read(string source)
        {
            using (FileStream input = File.OpenRead(source))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(RecoveryJournalDocument));
                RecoveryJournalDocument document = (RecoveryJournalDocument)serializer.ReadObject(input);
                if (document == null)
                    throw new InvalidDataException("恢复日志内容为空。");
                if (document.Transactions == null)
                    document.Transactions = new List<RecoveryTransaction>();
                return document;
            }
        }

        /// <summary>
        /// Creates the directory if needed and writes to path + ".tmp" with no sharing. Flush(true)
        /// pushes the data to disk before the swap, so the swap never installs a partially written
        /// file.
        /// </summary>
        private void Save(RecoveryJournalDocument document)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            string temporary = path + ".tmp";
            using (FileStream output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(RecoveryJournalDocument));
                serializer.WriteObject(output, document);
                output.Flush(true);
            }
            Replace(temporary, path);
        }

        /// <summary>
        /// File.Replace installs the new file and keeps the old one as ".bak"; the final true
        /// ignores metadata merge errors. The first save has nothing to back up, so it uses a plain
        /// move.
        /// </summary>
        private static void Replace(string temporary, string destination)
        {
            if (File.Exists(destination))
                File.Replace(temporary, destination, destination + ".bak", true);
            else
                File.Move(temporary, destination);
        }
    }
}
