/*
 * Declares a journal keyed by transaction id, with calls to begin with a list of step names, mark
 * a step applied or compensated, and complete.
 */
using System;
using System.Collections.Generic;

namespace LanShareAssistant.Application.Transactions
{
    public interface IRecoveryJournal
    {
        void Begin(Guid transactionId, IEnumerable<string> steps);
        void MarkApplied(Guid transactionId, string step);
        void MarkCompensated(Guid transactionId, string step);
        void Complete(Guid transactionId);
    }
}
