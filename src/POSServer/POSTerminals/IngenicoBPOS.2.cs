/*
 * Polls the shared POSTerminal status fields until the Ingenico terminal reports a wanted state or
 * a time limit in seconds passes. HookLastStatMsgCode waits for one specific status message code.
 * WaitResponse waits for a transaction to finish while LastResult stays 2. Both read LastResult
 * before LastStatMsgCode on each pass and return false on timeout.
 */
using System;
using Serilog;
using Newtonsoft.Json;

namespace POSServer.POSTerminals
{
    partial class IngenicoBPOS : POSInterfaceBase
    {
        /// <summary>
        /// Returns true only if LastResult is 2 and LastStatMsgCode equals the wanted code on some
        /// pass before waitSec elapses. The check runs at least once, so waitSec 0 gives a single
        /// test. Passes repeat with no pause between them.
        /// </summary>
        public bool HookLastStatMsgCode(UInt32 LastStatMsgCode, UInt32 waitSec = 0)
        {
            bool notTimeout = true;
            bool result = false;
            DateTime t = DateTime.Now;
            while (notTimeout)
            {
                if (POSTerminal.LastResult == 2)
                {
                    if ( POSTerminal.LastStatMsgCode == LastStatMsgCode)
                    {
                        result = true;
                        notTimeout = false;
                    }
                }
                if (notTimeout)
                {
                    // The deadline is measured from method entry, not from the last change of
                    // status.
                    if ((DateTime.Now - t).TotalSeconds >= waitSec)
                    {
                        notTimeout = false;
                    }
                }
            }

            return result;
        }

        public bool WaitResponse(int waitSec = 0)
        {
            Log.Information(String.Format("WaitResponse({0})", waitSec));
            Log.Information(String.Format("LastResult={0}, LastStatMsgCode={1}, LastStatMsgDescription={2}", POSTerminal.LastResult, POSTerminal.LastStatMsgCode, POSTerminal.LastStatMsgDescription));
            bool notTimeout = true;
            bool result = false;
            int LastResult = 0;
            int LastStatMsgCode = 0;
            int prevLastStatMsgCode = 0;
            DateTime t = DateTime.Now;
            // If the code is already 11 on entry, a later 11 cannot signal completion. The wait
            // then ends only through another LastResult or the timeout.
            bool isCheckBalance = (POSTerminal.LastStatMsgCode == 11);

            while (notTimeout)
            {
                LastResult = POSTerminal.LastResult;
                // LastResult 2 counts as still in progress, so the loop polls every 500 ms.
                if (LastResult == 2)
                {
                    LastStatMsgCode = POSTerminal.LastStatMsgCode;
                    if (LastStatMsgCode != 0 && LastStatMsgCode != prevLastStatMsgCode)
                    {
                        prevLastStatMsgCode = LastStatMsgCode;
                    }
                    if (LastStatMsgCode == 11 && !isCheckBalance)
                    {
                        result = true;
                        notTimeout = false;
                        Log.Information(String.Format("result={0}, LastResult={1}, LastStatMsgCode={2}, LastStatMsgDescription={3}", result, LastResult, LastStatMsgCode,
                            POSTerminal.LastStatMsgDescription));
                    }
                    else
                        System.Threading.Thread.Sleep(500);
                }
                else
                {
                    // Any other LastResult ends the wait at once, and only 0 counts as success;
                    // for example, 1 returns false.
                    result = (LastResult == 0);
                    notTimeout = false;
                    Log.Information(String.Format("result={0}, LastResult={1}, LastStatMsgCode={2}, LastStatMsgDescription={3}", result, LastResult, LastStatMsgCode,
                           POSTerminal.LastStatMsgDescription));
                }

                if (notTimeout)
                {
                    // With waitSec 0 and LastResult 2, one check and one 500 ms sleep happen
                    // before the method returns false.
                    if ((DateTime.Now - t).TotalSeconds >= waitSec)
                    {
                        result = false;
                        notTimeout = false;
                        Log.Information(String.Format("result={0}, Timeout", result));
                    }
                }
            }
            Log.Information(String.Format("Wait response return {0}", result));
            return result;
        }
    }
}
