namespace Torritix.Obviria.Update
{
    /// <summary>
    /// What an operation was asked to do: the call that started it and the catalog it works on.
    /// </summary>
    public class OperationRequest
    {
        public OperationRequest(string invocationName, string catalogLocation)
        {
            InvocationName = invocationName;
            CatalogLocation = catalogLocation;
        }

        public string InvocationName { get; private set; }

        public string CatalogLocation { get; private set; }
    }
}
