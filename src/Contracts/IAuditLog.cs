using System.Collections.Generic;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Contracts
{
    public interface IAuditLog
    {
        void Write(string eventName, params AuditField[] fields);
        void WriteResult(string eventName, string resultCode, params AuditField[] fields);
        IList<AuditRecord> ReadRecent(int maximumEntries);
    }
}
