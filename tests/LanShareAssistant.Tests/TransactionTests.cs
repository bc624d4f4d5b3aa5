/*
 * Drives TransactionExecutor with steps whose apply and undo actions either record calls or throw,
 * then reads RecoveryJournal state. The journal reports a transaction as incomplete while it is
 * open. It closes after a clean compensation but stays open when a failure is marked unsure or an
 * undo throws. Each journal path sits in a new folder, so runs never see each other's
 * transactions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LanShareAssistant.Application.Transactions;
using LanShareAssistant.Domain;
using Xunit;

namespace LanShareAssistant.Tests
{
    public sealed class TransactionTests
    {
        private static string JournalPath()
        {
            // Only the path is built here. The folder does not exist yet, so RecoveryJournal's own
            // writes have to create it.
            return Path.Combine(Path.GetTempPath(), "lsa-journal-" + Guid.NewGuid(), "recovery.json");
        }

        [Fact]
        public void FailedStepCompensatesAppliedStepsInReverseAndClosesTheJournal()
        {
            RecoveryJournal journal = new RecoveryJournal(JournalPath());
            List<string> calls = new List<string>();
            // The firewall step throws while applying, so its own undo never runs. Only the two
            // applied steps are undone, in reverse order.
            TransactionOutcome outcome = new TransactionExecutor().Execute(Guid.NewGuid(), new[]
            {
                new TransactionStep("acl", () => calls.Add("acl"), () => calls.Add("undo-acl")),
                new TransactionStep("share", () => calls.Add("share"), () => calls.Add("undo-share")),
                new TransactionStep("firewall", () => { throw new OperationFailedException("FIREWALL", "refused"); }, () => calls.Add("undo-firewall")),
            }, journal);
            Assert.False(outcome.Succeeded);
            Assert.Equal(new[] { "acl", "share", "undo-share", "undo-acl" }, calls);
            Assert.False(journal.HasIncompleteTransactions());
        }

        [Fact]
        public void UnsureOrFailedRollbackLeavesTheTransactionOpenAndLocksChanges()
        {
            RecoveryJournal journal = new RecoveryJournal(JournalPath());
            new TransactionExecutor().Execute(Guid.NewGuid(), new[]
            {
                new TransactionStep("share", () => { throw new OperationFailedException("SMB", "partial", true); }, () => { }),
            }, journal);
            Assert.True(journal.HasIncompleteTransactions());

            RecoveryJournal second = new RecoveryJournal(JournalPath());
            new TransactionExecutor().Execute(Guid.NewGuid(), new[]
            {
                new TransactionStep("acl", () => { }, () => { throw new IOException("locked"); }),
                new TransactionStep("share", () => { throw new OperationFailedException("SMB", "refused"); }, () => { }),
            }, second);
            Assert.True(second.HasIncompleteTransactions());
        }

        [Fact]
        public void JournalOpenAfterBeginIsSeenByANewReaderUntilComplete()
        {
            string path = JournalPath();
            RecoveryJournal journal = new RecoveryJournal(path);
            Guid id = Guid.NewGuid();
            journal.Begin(id, new[] { "acl" });
            journal.MarkApplied(id, "acl");
            // A fresh RecoveryJournal on the same path must see the open transaction, so Begin and
            // MarkApplied persist to the file rather than only to memory. Complete then closes it
            // for any later reader.
            Assert.True(new RecoveryJournal(path).HasIncompleteTransactions());
            journal.Complete(id);
            Assert.False(new RecoveryJournal(path).HasIncompleteTransactions());
        }
    }
}
