namespace POSServer.ScalesServer.Schemas.Request
{
    /// <summary>
    /// What a client sends with a weighing: the price per kilogram to set on the scale.
    /// </summary>
    public class WeightRequest
    {
        public uint Price { get; set; }
    }
}
