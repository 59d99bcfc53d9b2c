namespace POSServer.POSTerminals.AsaPECr
{
    /// <summary>
    /// Operation file passed to TRPOSX_Proc. It is read back before each operation, so values
    /// such as ECRReceiptNumber carry over from the last run.
    /// </summary>
    internal class TransactionConfig
    {
        public string MessageID { get; set; }
        public int ECRReceiptNumber { get; set; }
        public uint TransactionAmount { get; set; }
        public string MerchantNo { get; set; }
        public string ECR_MID { get; set; }
        public string TRN { get; set; }
        public string TrxID { get; set; }
        public string SRVsubfunction { get; set; }

        public static TransactionConfig LoadFromFile(string path)
        {
            return SettingsFile.Load<TransactionConfig>(path);
        }

        /// <summary>
        /// Returns the path, which is then passed to TRPOSX_Proc.
        /// </summary>
        public string SaveToFile(string path)
        {
            return SettingsFile.Save(this, path);
        }
    }

    /// <summary>
    /// Journal request (JRN) for the operation with the given TRN.
    /// </summary>
    internal class LogRequest
    {
        public string MessageID { get; set; }
        public string TRN { get; set; }

        public string SaveToFile(string path)
        {
            return SettingsFile.Save(this, path);
        }
    }
}
