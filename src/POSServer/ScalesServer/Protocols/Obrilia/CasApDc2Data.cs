namespace POSServer.ScalesServer.Protocols.Obrilia
{
    /// <summary>
    /// The fields of a CAS AP reply to DC2: the raw texts and the values parsed from them.
    /// </summary>
    internal class CasApDc2Data
    {
        public bool IsStable { get; set; }
        public char Sign { get; set; }
        public string WeightRaw { get; set; }
        public string Unit { get; set; }
        public string PriceRaw { get; set; }
        public int Weight { get; set; }
        public int Price { get; set; }
    }

    /// <summary>
    /// Mettler Toledo Tiger E commands.
    /// </summary>
    internal enum Command
    {
        Tara,
        SetPrice,
        GetWeight
    }
}
