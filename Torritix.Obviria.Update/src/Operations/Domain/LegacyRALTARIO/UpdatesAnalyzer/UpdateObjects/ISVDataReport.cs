namespace Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects
{
    /// <summary>
    /// What an ISV package found installed on its device: component ID, version, display name and
    /// package version.
    /// </summary>
    public class ISVDataReport
    {
        public ISVDataReport(string componentId, string version, string display, string packageVersion)
        {
            ComponentID = componentId;
            Version = version;
            Display = display;
            PackageVersion = packageVersion;
        }

        public string ComponentID { get; private set; }

        public string Version { get; private set; }

        public string Display { get; private set; }

        public string PackageVersion { get; private set; }
    }
}
