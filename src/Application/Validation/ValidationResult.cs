/*
 * Result of a validator: pass or fail, whether the user must confirm a risk, and the messages;
 * callers set validity and the error list independently.
 */
using System.Collections.Generic;

namespace LanShareAssistant.Application.Validation
{
    public sealed class ValidationResult
    {
        public ValidationResult(bool valid, bool risk, IList<string> errors) { IsValid = valid; RequiresRiskConfirmation = risk; Errors = errors; }
        public bool IsValid { get; private set; }
        public bool RequiresRiskConfirmation { get; private set; }
        public IList<string> Errors { get; private set; }
    }
}
