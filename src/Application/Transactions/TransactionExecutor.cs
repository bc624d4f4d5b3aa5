/*
 * Runs named steps in order as a compensating transaction and records progress in a recovery
 * journal. All step names are journaled by Begin before any step runs, and each step is marked
 * applied after its Apply succeeds. On the first exception, applied steps are compensated newest
 * first; each compensation failure is collected rather than stopping the rest. The journal entry
 * is completed only when rollback was clean and the error does not flag possible leftover changes.
 */
using System;
using System.Collections.Generic;

namespace LanShareAssistant.Application.Transactions
{
    /// <summary>
    /// On success RollbackErrors is an empty list; the executor never passes null here.
    /// </summary>
    public sealed class TransactionOutcome
    {
        public bool Succeeded { get; private set; }
        public Exception Error { get; private set; }
        public IList<Exception> RollbackErrors { get; private set; }

        public TransactionOutcome(bool ok, Exception error, IList<Exception> rollbackErrors)
        {
            Succeeded = ok;
            Error = error;
            RollbackErrors = rollbackErrors;
        }
    }

    public sealed class TransactionExecutor
    {
        /// <summary>
        /// Null steps or journal throw before anything is journaled. An exception from Begin
        /// propagates to the caller instead of producing an outcome.
        /// </summary>
        public TransactionOutcome Execute(Guid id, IEnumerable<TransactionStep> steps, IRecoveryJournal journal)
        {
            if (steps == null)
                throw new ArgumentNullException("steps");
            if (journal == null)
                throw new ArgumentNullException("journal");
            List<TransactionStep> planned = new List<TransactionStep>(steps);
            List<TransactionStep> applied = new List<TransactionStep>();
            List<Exception> rollbackErrors = new List<Exception>();
            journal.Begin(id, planned.ConvertAll(step => step.Name));
            try
            {
                foreach (TransactionStep step in planned)
                {
                    step.Apply();
                    // The step joins applied before MarkApplied, so if journaling throws, the step
                    // is still compensated.
                    applied.Add(step);
                    journal.MarkApplied(id, step.Name);
                }
                journal.Complete(id);
                return new TransactionOutcome(true, null, rollbackErrors);
            }
            catch (Exception exception)
            {
                applied.Reverse();
                foreach (TransactionStep step in applied)
                {
                    try
                    {
                        step.Compensate();
                        journal.MarkCompensated(id, step.Name);
                    }
                    catch (Exception rollbackException)
                    {
                        rollbackErrors.Add(rollbackException);
                    }
                }
                LanShareAssistant.Domain.OperationFailedException operationFailure =
                    exception as LanShareAssistant.Domain.OperationFailedException;
                // Example: an ACL step whose apply and restore both failed throws with
                // StateMayHaveChanged true, so Complete is skipped and HasIncompleteTransactions
                // keeps reporting the entry. A failing Complete is recorded as a rollback error.
                if (rollbackErrors.Count == 0 && (operationFailure == null || !operationFailure.StateMayHaveChanged))
                {
                    try { journal.Complete(id); }
                    catch (Exception completionException) { rollbackErrors.Add(completionException); }
                }
                return new TransactionOutcome(false, exception, rollbackErrors);
            }
        }
    }
}
