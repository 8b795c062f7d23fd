namespace Torritix.Obviria.Update
{
    /// <summary>
    /// The stage an operation is in, as its progress reports it.
    /// </summary>
    public enum ProgressStage
    {
        None,
        LoadingCatalog,
        CollectingInventory,
        AnalyzingUpdates,
        Downloading,
        Installing
    }
}
