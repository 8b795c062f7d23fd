namespace Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer
{
    /// <summary>
    /// Holds one catalog component checked against one device's installed inventory. The string
    /// fields start empty instead of null, so unmatched entries can still be compared or shown.
    /// IsUpdate, IsComponentIdMatch and IsPciInfoMatch default to false until set.
    /// </summary>
    class ComponentDeviceUpdateResult
    {
        /// <summary>
        /// 目录DeviceId号
        /// </summary>
        public string CatalogComponentDeviceId = string.Empty;

        /// <summary>
        /// ICS匹配上的设备名称
        /// </summary>
        public string ICDevName = string.Empty;

        /// <summary>
        /// ICS匹配上的版本
        /// </summary>
        public string ICVersion = string.Empty;

        /// <summary>
        ///  Catalog名称
        /// </summary>
        public string CatalogName = string.Empty;

        /// <summary>
        /// Catalog版本
        /// </summary>
        public string CatalogVersion = string.Empty;

        /// <summary>
        /// 保存对应包的ID
        /// </summary>
        public string ComponentID = string.Empty;
        /// <summary>
        /// 是否升级?
        /// </summary>
        public bool IsUpdate;
        /// <summary>
        /// 包是否匹配? ComponentId Match
        /// </summary>
        public bool IsComponentIdMatch;
        /// <summary>
        /// 设备是否匹配? PCI vendorid/subvendorId/ DeviceId/ SubDeviceId Match
        /// </summary>
        public bool IsPciInfoMatch;
    }
}
