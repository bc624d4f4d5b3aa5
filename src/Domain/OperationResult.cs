/*
 * Success-or-failure return values with an error code and message, a typed variant that carries a
 * value, and an exception for turning a failure into control flow. RequireSuccess throws
 * OperationFailedException for a failed result, and RequireValue does the same before returning
 * the value, so callers can chain checks without testing Succeeded themselves.
 */
using System;
using System.Collections.Generic;

namespace LanShareAssistant.Domain
{
    public class OperationResult
    {
        /// <summary>
        /// A null code or message becomes an empty string; a success always has both empty.
        /// </summary>
        protected OperationResult(bool succeeded, string code, string message)
        {
            Succeeded = succeeded;
            ErrorCode = code ?? string.Empty;
            Message = message ?? string.Empty;
            Details = new List<string>();
        }
        public bool Succeeded { get; private set; }
        public string ErrorCode { get; private set; }
        public string Message { get; private set; }
        public IList<string> Details { get; private set; }
        public static OperationResult Success() { return new OperationResult(true, string.Empty, string.Empty); }
        public static OperationResult Failure(string code, string message) { return new OperationResult(false, code, message); }
    }

    public sealed class OperationResult<T> : OperationResult
    {
        private OperationResult(bool succeeded, string code, string message, T value) : base(succeeded, code, message) { Value = value; }
        public T Value { get; private set; }
        public static OperationResult<T> Success(T value) { return new OperationResult<T>(true, string.Empty, string.Empty, value); }
        /// <summary>
        /// Hides the base Failure so OperationResult&lt;T&gt;.Failure returns the typed result,
        /// with Value left at default(T).
        /// </summary>
        public static new OperationResult<T> Failure(string code, string message) { return new OperationResult<T>(false, code, message, default(T)); }
    }

    public sealed class OperationFailedException : Exception
    {
        /// <summary>
        /// Defaults to reporting that no state changed.
        /// </summary>
        public OperationFailedException(string errorCode, string message) : this(errorCode, message, false) { }
        public OperationFailedException(string errorCode, string message, bool stateMayHaveChanged) : base(message)
        {
            ErrorCode = errorCode;
            StateMayHaveChanged = stateMayHaveChanged;
        }
        public string ErrorCode { get; private set; }
        public bool StateMayHaveChanged { get; private set; }
    }

    public static class OperationResultExtensions
    {
        public static void RequireSuccess(this OperationResult result)
        {
            // A failure with any Details entries is reported as possibly having changed state; an
            // empty list gives false.
            if (!result.Succeeded) throw new OperationFailedException(result.ErrorCode, result.Message, result.Details.Count != 0);
        }
        public static T RequireValue<T>(this OperationResult<T> result)
        {
            result.RequireSuccess();
            return result.Value;
        }
    }
}
