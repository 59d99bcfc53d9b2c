namespace CommonClasses.Drivers
{
    /// <summary>
    /// Order matters if values are stored or compared as integers; add new statuses at the end.
    /// </summary>
    public enum Statuses
	{
        Unknown,
        Checking, // перевірка, чи встановлений драйвер
		Installed,
		NotInstalled,
		WrongDriver, // встановлений драйвер не той версії

		Downloading, // скачується
		Installing, // установка
		InstallSuccess,
		InstallFailed,
        Disabled,
		Canceled, // скасований
		DllImportMode // встановлений драйвер DLL
	}

	/// <summary>
	/// Lower-case names are kept as written, since they may be matched as text elsewhere.
	/// </summary>
	public enum banks
    {
        none,
        privat_bank,
        oschad_bank,
    }
}
