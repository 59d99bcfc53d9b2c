namespace POSServer.POSTerminals.CYSANO.SmartOne.Enums
{
    internal static class PaymentActions
    {
        /// <summary>
        /// Маршрут HTTP API термінала без початкового "/": "terminals" для GetTerminalInfo, для
        /// решти - назва дії малими літерами ("purchase", "xreport").
        /// </summary>
        public static string GetRouteAPI(PaymentAction action)
        {
            return action == PaymentAction.GetTerminalInfo ? "terminals" : action.ToString().ToLowerInvariant();
        }
    }
}
