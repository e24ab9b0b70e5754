/*
 * Names the mod's tick listeners: W wraps a listener under a name and keeps, per name, how many
 * times it ran and how long that took in all, so a slow listener can be told apart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace LHCore
{
    public static class LHTicks
    {
        /// <summary>Calls and total milliseconds per listener name.</summary>
        public static readonly Dictionary<string, (long Calls, double Ms)> Spent = new();

        public static Action<float> W(string name, Action<float> tick)
        {
            return dt =>
            {
                long t0 = Stopwatch.GetTimestamp();
                try { tick(dt); }
                finally
                {
                    double ms = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
                    lock (Spent) { Spent.TryGetValue(name, out var s); Spent[name] = (s.Calls + 1, s.Ms + ms); }
                }
            };
        }
    }
}
