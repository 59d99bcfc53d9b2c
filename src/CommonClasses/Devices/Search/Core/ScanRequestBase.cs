namespace CommonClasses.Devices.Search.Core
{
    /// <summary>
    /// A search request; ScanId names the running search, so that it can be stopped.
    /// </summary>
    public abstract class ScanRequestBase
    {
        public string ScanId { get; set; }
    }
}
