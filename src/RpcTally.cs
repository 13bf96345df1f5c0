/*
 * Keeps session counters: each Count call adds one to the running total and to its name's tally,
 * Hold adds to a separate count, and Split renders the tallies as comma-joined name=count pairs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MidgardPlus.Lodge
{
    // What crossed the wire this session, counted in all and by message name.

    internal static class RpcTally
    {
        private static readonly Dictionary<string, long> ByName = new Dictionary<string, long>(StringComparer.Ordinal);
        private static long _sent;
        private static long _held;

        internal static long Sent { get { return _sent; } }
        internal static long Held { get { return _held; } }

        internal static string Split
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, long> pair in ByName)
                {
                    if (sb.Length > 0) sb.Append(',');
                    // Invariant culture keeps digits locale-independent, so two "hello" counts and
                    // one "sync" read hello=2,sync=1.
                    sb.Append(pair.Key).Append('=').Append(pair.Value.ToString(CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        internal static void Count(string name)
        {
            _sent++;
            // A null name is tallied under the empty key.
            string key = name ?? "";
            long at;
            // A missing key leaves at as 0, so a first call stores 1.
            ByName.TryGetValue(key, out at);
            ByName[key] = at + 1;
        }

        internal static void Hold() { _held++; }
    }
}
