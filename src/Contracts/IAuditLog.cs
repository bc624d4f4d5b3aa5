/*
 * Declares an audit log that writes named events with fields, optionally with a result code, and
 * reads back recent records up to a maximum count.
 */
using System.Collections.Generic;

namespace LanShareAssistant.Contracts
{
    public interface IAuditLog
    {
        void Write(string eventName, params AuditField[] fields);
        void WriteResult(string eventName, string resultCode, params AuditField[] fields);
        IList<AuditRecord> ReadRecent(int maximumEntries);
    }
}
