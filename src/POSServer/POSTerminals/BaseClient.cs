/*
 * Defines the byte-transport contract that ConnectManager drives; by default Read returns 0, Write
 * does nothing and ExecuteCommand returns an empty array.
 */
using System.IO;

namespace POSServer.POSTerminals
{
    abstract class BaseClient
    {
        public string Language { get; set; } = "ua";

        public BaseClient()
        { }

        public virtual int Read(byte[] buffer, int offset, int count)
        {
            return 0;
        }

        public virtual void Write(byte[] buffer, int offset, int count)
        { }

        public virtual byte[] ExecuteCommand(byte[] buffer, int offset, int count)
        {
            return (new MemoryStream()).ToArray();
        }
    }
}
