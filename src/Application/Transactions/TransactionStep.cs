/*
 * Pairs a named action with the action that undoes it; the constructor rejects a blank name or a
 * null delegate, and all three values are fixed once built because the setters are private.
 */
using System;

namespace LanShareAssistant.Application.Transactions
{
    public sealed class TransactionStep
    {
        public TransactionStep(string name, Action apply, Action compensate)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Step name is required.", "name");
            if (apply == null) throw new ArgumentNullException("apply");
            if (compensate == null) throw new ArgumentNullException("compensate");
            Name = name;
            Apply = apply;
            Compensate = compensate;
        }
        public string Name { get; private set; }
        public Action Apply { get; private set; }
        public Action Compensate { get; private set; }
    }
}
