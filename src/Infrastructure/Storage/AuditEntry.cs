/*
 * Holds one audit record for data-contract serialization: a UTC time, an event name, a result code
 * and free-form string fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LanShareAssistant.Infrastructure.Storage
{
    [DataContract]
    internal sealed class AuditEntry {
        [DataMember(Order=1)] public DateTime UtcTime { get; set; }
        [DataMember(Order=2)] public string EventName { get; set; }
        [DataMember(Order=3)] public string ResultCode { get; set; }
        [DataMember(Order=4)] public Dictionary<string, string> Fields { get; set; }
    }
}
