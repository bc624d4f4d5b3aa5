/*
 * Declares a single-property abstraction that returns the current time in UTC.
 */
using System;

namespace LanShareAssistant.Contracts
{
    public interface IClock
    {
        DateTime UtcNow { get; }
    }
}
