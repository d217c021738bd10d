using System;

namespace Daldelia.MyUtility
{
    internal static class StringUtil
    {
        /// <summary>The number of single-character insertions, deletions and substitutions that turn a into b.</summary>
        internal static int ComputeLevenshteinDistance(string a, string b)
        {
            a = a ?? string.Empty;
            b = b ?? string.Empty;
            var previous = new int[b.Length + 1];
            var current = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++)
                previous[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }
                var swap = previous;
                previous = current;
                current = swap;
            }
            return previous[b.Length];
        }

        /// <summary>
        /// Stands for the reading of strings that the code keeps hidden; they are not decoded here (README), so the
        /// OpenSubtitles look-up that needs them cannot reach its server.
        /// </summary>
        internal static string FromBase64String(string hidden)
        {
            throw new NotSupportedException("Hidden strings are not decoded in this build.");
        }
    }
}
