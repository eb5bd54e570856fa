/*
 * Limits how often each caller name may pass within a sliding time window, keeping a queue of
 * accepted times for each name. now and window must use the same time unit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Minds
{
    /// <summary>A rolling count of who is allowed in, one name at a time.</summary>
    /// <example>
    /// <code language="csharp">
    /// <![CDATA[
    /// using MidgardPlus.Minds;
    /// RateGate gate = new RateGate();
    /// bool allowed = gate.Allow("Odd", Time.realtimeSinceStartup, 30, 60);
    /// ]]>
    /// </code>
    /// </example>
    public sealed class RateGate
    {
        /// <summary>
        /// Holds the times of accepted calls for each name, oldest first; denied calls are not
        /// recorded.
        /// </summary>
        private readonly Dictionary<string, Queue<double>> _seen = new Dictionary<string, Queue<double>>(StringComparer.Ordinal);

        public bool Allow(string who, double now, int perWindow, double window)
        {
            if (perWindow <= 0) return false;
            who = who ?? "";
            if (!_seen.TryGetValue(who, out Queue<double> times)) { times = new Queue<double>(); _seen[who] = times; }
            while (times.Count > 0 && now - times.Peek() >= window) times.Dequeue();
            if (times.Count >= perWindow) return false;
            times.Enqueue(now);
            // Past 2048 names, every other name's history is forgotten and only the current
            // caller's is kept.
            if (_seen.Count > 2048)
            {
                _seen.Clear();
                _seen[who] = times;
            }
            return true;
        }

        public int Used(string who, double now, double window)
        {
            return _seen.TryGetValue(who ?? "", out Queue<double> times)
                ? CountWithin(times, now, window) : 0;
        }

        private static int CountWithin(Queue<double> times, double now, double window)
        {
            int count = 0;
            // Counts without pruning, reading the queue as it stands.
            foreach (double at in times) if (now - at < window) count++;
            return count;
        }

        public void Clear() { _seen.Clear(); }
    }
}
