/*
 * Orders strings by first removing leading reply and forward markers, then splitting the rest into
 * runs of digits and non-digits and comparing them run by run. One shared instance is exposed
 * because the comparer keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MboxToPDF.Services
{
    /// <summary>
    /// Natural sort comparer: chunks the string into alpha and numeric tokens
    /// so "Email 2" sorts before "Email 10", and strips "RE:" / "Fwd:" prefixes
    /// before comparing.
    /// </summary>
    public sealed class NaturalSortComparer : IComparer<string>
    {
        public static readonly NaturalSortComparer Instance = new NaturalSortComparer();

        private static readonly Regex PrefixRx   = new Regex(@"^(re|fwd?|fw)\s*:\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex TokenRx    = new Regex(@"(\d+)|(\D+)",           RegexOptions.Compiled);

        public int Compare(string? x, string? y)
        {
            x = StripPrefixes(x ?? string.Empty);
            y = StripPrefixes(y ?? string.Empty);

            var xTokens = TokenRx.Matches(x);
            var yTokens = TokenRx.Matches(y);

            int len = Math.Min(xTokens.Count, yTokens.Count);
            for (int i = 0; i < len; i++)
            {
                string a = xTokens[i].Value;
                string b = yTokens[i].Value;

                int cmp;
                // A pair of runs compares numerically only when both parse as long. A digit run
                // too long for long, or a digit run set against text, falls back to an ordinal
                // case-insensitive comparison.
                if (long.TryParse(a, out long la) && long.TryParse(b, out long lb))
                    cmp = la.CompareTo(lb);
                else
                    cmp = string.Compare(a, b, StringComparison.OrdinalIgnoreCase);

                if (cmp != 0) return cmp;
            }

            // When all shared runs are equal, the string with fewer runs sorts first; for example,
            // "abc" comes before "abc1".
            return xTokens.Count.CompareTo(yTokens.Count);
        }

        private static string StripPrefixes(string s)
        {
            // Repeatedly strip RE:/Fwd: prefix pairs
            string prev;
            // The loop repeats until nothing changes, so stacked markers go one at a time: "Re:
            // Fwd: Hi" becomes "Fwd: Hi" and then "Hi".
            do
            {
                prev = s;
                s = PrefixRx.Replace(s, string.Empty).TrimStart();
            } while (s != prev);
            return s;
        }
    }
}
