/*
 * Plain data holders for a message with a method name, a string-to-string parameter map, a step
 * number and error fields.
 */
using System.Collections.Generic;

namespace POSServer.POSTerminals
{
    class Params
    {
        public Dictionary<string, string> answer { get; set; }
    }

    class RootObject
    {
        public string method { get; set; }
        public Dictionary<string, string> @params;
        public int step { get; set; }
        public bool error { get; set; }
        public string errorDescription { get; set; }
    }
}
