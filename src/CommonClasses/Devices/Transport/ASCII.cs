namespace CommonClasses.Devices.Transport
{
    /// <summary>
    /// ASCII control characters that frame serial exchanges.
    /// </summary>
    public enum ASCII : byte
    {
        EOT = 0x04,
        ENQ = 0x05,
        ACK = 0x06,
        DC2 = 0x12
    }
}
