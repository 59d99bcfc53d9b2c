/*
 * Raw byte channel to the EFT terminal: send, timed receive, close.
 */
using System.Threading.Tasks;

namespace POSServer.Poland.POS.EFTProtocol.Transport
{
    internal interface IEFTTransport
    {
        void Send(byte[] data);
        Task<byte[]> ReceiveAsync(int timeoutMs);
        void Close();
    }
}
