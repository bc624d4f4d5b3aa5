/*
 * Keeps a rolling window of the most recent performance samples, at most capacity of them,
 * dropping the oldest first. Example: with capacity 3, adding a fourth sample removes the first.
 */
using System;
using System.Collections.Generic;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Application.Monitoring
{
    public sealed class TrendBuffer
    {
        private readonly int capacity;
        private readonly List<SharePerformanceSample> samples = new List<SharePerformanceSample>();

        public TrendBuffer(int capacity)
        {
            if (capacity < 1) { throw new ArgumentOutOfRangeException("capacity"); }
            this.capacity = capacity;
        }

        /// <summary>
        /// This is a read-only view over the live list, so it reflects later Add calls.
        /// </summary>
        public IList<SharePerformanceSample> Samples { get { return samples.AsReadOnly(); } }

        public void Add(SharePerformanceSample sample)
        {
            if (sample == null) { throw new ArgumentNullException("sample"); }
            samples.Add(sample);
            while (samples.Count > capacity) { samples.RemoveAt(0); }
        }
    }
}
