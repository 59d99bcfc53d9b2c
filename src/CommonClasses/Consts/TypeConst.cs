/*
 * Named constants numbered from zero in declaration order, so installPOSTerminalDriver is 16.
 */
namespace CommonClasses.Consts
{
	public enum TypeConst
	{
		typeOS = 0,
		appName,
		appVersion,
		appBuild,
		pathApp,
		pathConfig,
		pathLogs,
		pathLangs,
		pathBackup,
		pathUpdate,
		pathDB,
		pathReports,
		architecture,
		appLang,
		levelStartUp,
		installProtocolDriver,
		installPOSTerminalDriver,
    }
}
