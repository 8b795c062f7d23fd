namespace Torritix.Obviria.Update.XmlModels
{
    /// <summary>
    /// The kinds of catalog a client scans: the platform catalog (Pdk), a custom platform catalog
    /// (CustomPdk) and a catalog of ISV-certified packages (Isv).
    /// </summary>
    public enum ClientCatalogType
    {
        Pdk,
        CustomPdk,
        Isv
    }
}
