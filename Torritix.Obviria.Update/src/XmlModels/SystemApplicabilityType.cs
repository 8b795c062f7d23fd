namespace Torritix.Obviria.Update.XmlModels
{
    /// <summary>
    /// Why an update applies: Inventory when it updates a device found on the computer, Catalog
    /// when the catalog offers it for the model without a device match.
    /// </summary>
    public enum SystemApplicabilityType
    {
        Catalog,
        Inventory
    }
}
