using System;
using System.Globalization;
using System.IO;

namespace POSServer.POSTerminals.KKM
{
    /// <summary>
    /// Parameters of one command, already in wire form: every parameter is written as
    /// "code=value" followed by FS, in cp1251 and in the order they are set. For example AMOUNT
    /// 10000 and Merch_Id "1" give "05=10000" FS "51=1" FS.
    /// </summary>
    internal class Parameters : IDisposable
    {
        private readonly MemoryStream stream = new MemoryStream();

        /// <summary>
        /// The encoded fields, appended as they are after the header fields of the command frame.
        /// </summary>
        public byte[] Params => stream.ToArray();

        /// <summary>
        /// Numbers are written with the invariant culture; null is written as an empty value.
        /// </summary>
        public void SetParameter(TAG tag, object value)
        {
            stream.AddTagToBuffer(tag, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
            stream.AddTypeDataToBuffer(TypeData.FS);
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
