/*
 * Contract for one scale, identified by Id, that tracks its connection state and returns weight as
 * a Result.
 */
using POSServer.ScalesServer.Schemas.Request;
using CommonClasses;
using CommonClasses.ScalesServer.Devices;

namespace POSServer.ScalesServer.Interfaces
{
    internal interface IScaleInterface
    {
        /// <summary>
        /// Id of scale device
        /// </summary>
        string Id { get; set; }
        bool Connected { get; set; }
        ScaleDeviceDTO ScaleDevice { get; }
        /// <summary>
        /// The request is optional and defaults to null.
        /// </summary>
        Result GetWeight(WeightRequest request = null);
    }
}
