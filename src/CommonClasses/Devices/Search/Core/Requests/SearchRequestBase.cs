namespace CommonClasses.Devices.Search.Core.Requests
{
    /// <summary>
    /// A search request for one connection type.
    /// </summary>
    public abstract class SearchRequestBase
    {
        public ConnectType ConnectType { get; set; }
    }
}
