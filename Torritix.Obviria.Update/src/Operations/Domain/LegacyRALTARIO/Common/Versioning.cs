using System;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common
{
    /// <summary>
    /// Compares package versions.
    /// </summary>
    public static class Versioning
    {
        /// <summary>
        /// Compares dotted versions part by part: numbers as numbers, other parts (such as "A05")
        /// as text ignoring case; a missing part counts as 0. A blank version is lower than any
        /// other. Example: "1.10" is greater than "1.9", and "2.0" equals "2".
        /// </summary>
        public static VersionCompareResult VersionCompare(string first, string second)
        {
            bool firstBlank = string.IsNullOrWhiteSpace(first);
            bool secondBlank = string.IsNullOrWhiteSpace(second);
            if (firstBlank || secondBlank)
            {
                return ToResult((secondBlank ? 0 : -1) + (firstBlank ? 0 : 1));
            }

            string[] firstParts = first.Trim().Split('.');
            string[] secondParts = second.Trim().Split('.');
            for (int i = 0; i < Math.Max(firstParts.Length, secondParts.Length); i++)
            {
                string a = i < firstParts.Length ? firstParts[i] : "0";
                string b = i < secondParts.Length ? secondParts[i] : "0";
                long numberA, numberB;
                int result = long.TryParse(a, out numberA) && long.TryParse(b, out numberB)
                    ? numberA.CompareTo(numberB)
                    : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
                if (result != 0)
                {
                    return ToResult(result);
                }
            }
            return VersionCompareResult.VersionEqual;
        }

        private static VersionCompareResult ToResult(int comparison)
        {
            return comparison < 0 ? VersionCompareResult.VersionLesser
                : comparison > 0 ? VersionCompareResult.VersionGreater
                : VersionCompareResult.VersionEqual;
        }
    }
}
