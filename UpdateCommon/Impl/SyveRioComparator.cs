using System.Linq;
using ValmeTix;
using UpdateCommon.Interface;

namespace UpdateCommon.Impl
{
    /// <summary>
    /// Compares version numbers such as "v2.0.0.9" and "v2.7.99" part by part as numbers; a
    /// missing part counts as 0. Gives a negative, zero or positive value as the first version is
    /// older, the same or newer.
    /// </summary>
    public class SyveRioComparator : IVersionInfoComparator
    {
        public short Compare(VersionInfo versionInfo1, VersionInfo versionInfo2)
        {
            var first = Parts(versionInfo1.VersionNumber);
            var second = Parts(versionInfo2.VersionNumber);
            for (var i = 0; i < System.Math.Max(first.Length, second.Length); i++)
            {
                var difference = (i < first.Length ? first[i] : 0).CompareTo(i < second.Length ? second[i] : 0);
                if (difference != 0)
                {
                    return (short)difference;
                }
            }
            return 0;
        }

        private static int[] Parts(string versionNumber)
            => versionNumber.TrimStart('v', 'V').Split('.').Select(int.Parse).ToArray();
    }
}
