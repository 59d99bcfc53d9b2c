using System;

namespace CommonClasses
{
    /// <summary>
    /// Payment modes a bank or terminal model supports.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class PaymentModeAttribute : Attribute
    {
        public PaymentMode[] PaymentModes { get; }

        public PaymentModeAttribute(params PaymentMode[] paymentModes)
        {
            PaymentModes = paymentModes;
        }
    }
}
