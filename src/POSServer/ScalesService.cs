namespace POSServer.ScalesServer
{
    /// <summary>
    /// Scales service that the scales controller receives from the container.
    /// </summary>
    public class ScalesService
    {
    }
}
