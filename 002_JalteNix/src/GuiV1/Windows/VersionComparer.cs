/*
 * Orders version strings by splitting each into alternating runs of digits and non-digits. Digit
 * runs compare numerically, other runs ordinally, and then the number of runs decides. Trailing
 * ".0" groups are stripped first, so "1.2.0" equals "1.2".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GuiV1.Windows
{
    public class VersionComparer : IComparer<string>
    {

        public int Compare(string x, string y)
        {
            return VersionComparer.CompareVersionsInt(x, y);
        }

        /// <summary>
        /// Collapses the raw difference to -1, 0 or 1 before casting to VersionComparerResult.
        /// </summary>
        public static VersionComparerResult CompareVersions(string version1, string version2)
        {
            var res = CompareVersionsInt(version1, version2);
            return (VersionComparerResult)Math.Sign(res);
        }

        public static int CompareVersionsInt(string version1, string version2)
        {
            Func<string, object[]> versionToArray =
                str =>
                {
                    // Stripping repeats, so "2.0.0" becomes "2".
                    while (str.EndsWith(".0"))
                        str = str.Substring(0, str.Length - 2);

                    var result = new List<object>();
                    var lastWasNumber = false;
                    var startIndex = 0;
                    var idx = 0;

                    Action finishPart =
                        () =>
                        {
                            var part = str.Substring(startIndex, idx - startIndex);
                            // For example, "1.10b" yields [1, ".", 10, "b"]; a digit run too large
                            // for int makes int.Parse throw.
                            result.Add(lastWasNumber ? (object)int.Parse(part) : part);
                            startIndex = idx;
                        };

                    for (; idx < str.Length; idx++)
                    {
                        var isNumber = '0' <= str[idx] && str[idx] <= '9';
                        if (idx != 0 && isNumber != lastWasNumber)
                            finishPart();
                        lastWasNumber = isNumber;
                    }
                    finishPart();

                    return result.ToArray();
                };

            var s1 = versionToArray(version1);
            var s2 = versionToArray(version2);
            // A version starting with a digit sorts above one starting with a non-digit; after
            // this check the two arrays alternate types in step.
            if (s1[0] is int && s2[0] is string)
                return 1;
            if (s1[0] is string && s2[0] is int)
                return -1;
            var minLength = Math.Min(s1.Length, s2.Length);
            for (int i = 0; i < minLength; i++)
            {
                var res = s1[i] is int ? ((int)s1[i] - (int)s2[i]) : string.CompareOrdinal((string)s1[i], (string)s2[i]);
                if (res != 0)
                    return res;
            }
            // When all shared runs match, the longer version is greater: "1.2.1" gives 5 runs
            // against 3 for "1.2", so the result is 2.
            return s1.Length - s2.Length;
        }

    }
}
