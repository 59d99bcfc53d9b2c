using System.Collections.Generic;

namespace POSServer.POSTerminals.Verifone
{
    /// <summary>
    /// Параметри команди терміналу Verifone Printec, у порядку додавання.
    /// </summary>
    class Parameters
    {
        public List<Parameter> values { get; set; } = new List<Parameter>();
    }

    /// <summary>
    /// Один параметр команди: назва поля API (PosApi.POS_*) та його значення.
    /// </summary>
    class Parameter
    {
        public string action { get; set; }
        public string value { get; set; }
    }
}
