namespace POSServer.POSTerminals.KKM
{
    /// <summary>
    /// Separator between the code and the value of a field: "05=10000".
    /// </summary>
    enum Symbol : byte
    {
        TAG = 0x3D // '='
    }
}
