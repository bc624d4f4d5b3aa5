/*
 * Simple audit data holders: a name and value pair, and a timestamped event record whose extra
 * data lives in a string dictionary.
 */
using System;
using System.Collections.Generic;

namespace LanShareAssistant.Contracts
{
    public sealed class AuditField
    {
        public AuditField(string name, string value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public sealed class AuditRecord
    {
        /// <summary>
        /// A null event name, result code or field map becomes an empty value, so readers need no
        /// null checks on them.
        /// </summary>
        public AuditRecord(DateTime utcTime, string eventName, string resultCode, IDictionary<string, string> fields)
        {
            UtcTime = utcTime;
            EventName = eventName ?? string.Empty;
            ResultCode = resultCode ?? string.Empty;
            Fields = fields ?? new Dictionary<string, string>();
        }
        public DateTime UtcTime { get; private set; }
        public string EventName { get; private set; }
        public string ResultCode { get; private set; }
        public IDictionary<string, string> Fields { get; private set; }
    }
}
