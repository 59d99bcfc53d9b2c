namespace CommonClasses.Terminals
{
    /// <summary>
    /// A terminal model a bank offers, with its description for the user.
    /// </summary>
    public class Device
    {
        public DeviceModel Value { get; set; }

        public string Description { get; set; }
    }
}
