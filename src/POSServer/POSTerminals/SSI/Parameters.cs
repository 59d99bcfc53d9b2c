/*
 * Holds named values of any type in a string-keyed dictionary that starts empty.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

#nullable enable

namespace POSServer.POSTerminals.SSI
{
    class Parameters : Dictionary<string, object>
    {
        public Parameters() : base() { }
    }
}
