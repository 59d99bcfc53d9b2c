/*
 * Registers the terminal's protocol driver with regsvr32 when no terminal object exists yet, then
 * builds the object and returns the driver information. Registration is attempted only on win_x86.
 * Any exception becomes a failed Result that carries an ErrorResponse.
 */
using CommonClasses;
using CommonClasses.Devices.POSTerminal;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.SystemOperations.Process;
using Newtonsoft.Json;
using RestSharp;
using Serilog;
using System;
using POSServer.POSTerminals;

namespace POSServer.POSTerminals
{
    partial class IngenicoBPOS : POSInterfaceBase
    { 
		#region Driver
		#region Install

		/// <summary>
		/// Install the protocol driver
		/// </summary>
		public override Result DriverProtocolInstall()
        {
            Log.Information("Start run command \"DriverProtocolInstall\"");
            try
            {
                // When POSTerminal already exists, registration is skipped and only the
                // information is returned.
                if(POSTerminal == null) 
                {
                    if (OS == OSFamily.win_x86)
                    {
                        ProcessRunner processRunner = new ProcessRunner();
                        // Waiting on .Result means CreateObject runs only after the StartProcess
                        // task finishes.
                        var task = processRunner.StartProcess("regsvr32", InstallDriverPath, true).Result;
                        CreateObject();
                    }
                    else
                    {
                        // The catch below turns this into a failed Result that names the OS
                        // family.
                        throw TerminalStatuses.DriverNotRegistered.GetServiceCommandException(OS.ToString());
                    }
                }                
                return DriverProtocolInformation();
            }
            catch (Exception ex)
            {
                Log.Fatal("Exception > " + ex.Message);
                // The error code, message and description come from the exception's additional
                // data.
                var exAdData = ex.AdditionalData();
                return Result.Fail<ErrorResponse>(
                    new ErrorResponse
                    {
                        success = false,
                        code = exAdData.ErrorCode,
                        description = exAdData.ErrorMessage,
                        error = exAdData.ErrorDescription
                    });
            }
        }


        #endregion
        #endregion
    }
}
