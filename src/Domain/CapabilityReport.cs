/*
 * Collects named capability checks and derives two answers from them, recomputed on each read.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanShareAssistant.Domain
{
    public sealed class CapabilityItem
    {
        public CapabilityItem(string name, bool available, bool required, string message)
        { Name = name; Available = available; RequiredForCreate = required; Message = message; }
        public string Name { get; private set; }
        public bool Available { get; private set; }
        public bool RequiredForCreate { get; private set; }
        public string Message { get; private set; }
    }

    public sealed class CapabilityReport
    {
        private readonly List<CapabilityItem> items = new List<CapabilityItem>();
        public IList<CapabilityItem> Items { get { return items.AsReadOnly(); } }
        /// <summary>
        /// An empty report allows creation, since All over no items is true; only required items
        /// that are unavailable block it.
        /// </summary>
        public bool CanCreateShare { get { return items.All(item => !item.RequiredForCreate || item.Available); } }
        /// <summary>
        /// Looks up the item by its exact name string; if no such item was added, monitoring counts
        /// as possible.
        /// </summary>
        public bool CanMonitorCore { get { return items.All(item => item.Name != "SMB 会话" || item.Available); } }
        public void Add(string name, bool available, bool required, string message)
        { items.Add(new CapabilityItem(name, available, required, message)); }
    }
}
