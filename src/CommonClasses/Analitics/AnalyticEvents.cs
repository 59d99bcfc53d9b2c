namespace CommonClasses.Analitics
{
    /// <summary>
    /// Public event list; members take implicit values, so their order fixes each numeric value.
    /// </summary>
    public enum AnalyticEvents
    {
        None = 0,

		/// <summary>
		/// client_info
		/// </summary>
		Client_info,

		/// <summary>
		/// app_start
		/// </summary>
		App_start,

		/// <summary>
		/// app_stop
		/// </summary>
		App_stop,

		/// <summary>
		/// app_restart
		/// </summary>
		App_restart,

		/// <summary>
		/// purchase
		/// </summary>
		Purchase,

		/// <summary>
		/// refund
		/// </summary>
		Refund,

		/// <summary>
		/// Devices
		/// </summary>
		Devices,

		/// <summary>
		/// add_device
		/// </summary>
		Add_devices,

		/// <summary>
		/// del_device
		/// </summary>
		Del_devices,
	}

	/// <summary>
	/// Same names as AnalyticEvents but in a different order, so the numeric values differ; convert
	/// by name, never by casting.
	/// </summary>
	enum EventTypes
	{
        None = 0,

		/// <summary>
		/// client_info
		/// </summary>
		Client_info,

		/// <summary>
		/// app_start
		/// </summary>
		App_start,

		/// <summary>
		/// app_stop
		/// </summary>
		App_stop,

		/// <summary>
		/// app_restart
		/// </summary>
		App_restart,

		/// <summary>
		/// Devices
		/// </summary>
		Devices,

		/// <summary>
		/// add_device
		/// </summary>
		Add_devices,

		/// <summary>
		/// del_device
		/// </summary>
		Del_devices,

		/// <summary>
		/// purchase
		/// </summary>
		Purchase,

		/// <summary>
		/// refund
		/// </summary>
		Refund,
    }
}
