namespace Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common
{
    /// <summary>
    /// How the first version compares with the second.
    /// </summary>
    public enum VersionCompareResult
    {
        VersionLesser,
        VersionEqual,
        VersionGreater
    }
}
