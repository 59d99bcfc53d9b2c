namespace POSServer.ScalesServer.Schemas.Response
{
    /// <summary>
    /// One weighing: the weight in grams (negative below zero) and the price and amount in the scale's minimal units.
    /// </summary>
    public class WeightResponse
    {
        public int Weight { get; set; }
        public uint Price { get; set; }
        public uint Amount { get; set; }
    }

    /// <summary>
    /// The scale drivers' answer: Success and the WeightResponse in Result.
    /// </summary>
    public class BaseResponseDTO
    {
        public bool Success { get; set; }
        public object Result { get; set; }
    }
}
