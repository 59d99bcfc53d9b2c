/*
 * Wraps Ping.SendPingAsync so the caller's token can end the wait and so no exception escapes.
 */
using CommonClasses.Devices.Utils.Network.Models;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace CommonClasses.Devices.Utils.Network
{
    public static class PingUtils
    {
        public static async Task<PingResult> PingAsync(
        IPAddress ip,
        int timeout = 250,
        CancellationToken token = default)
        {
            using var ping = new Ping();
            try
            {
                var pingTask = ping.SendPingAsync(ip, timeout);
                // With no cancellation this delay never finishes, so WhenAny effectively waits for
                // the ping itself, which is bounded by timeout.
                var delayTask = Task.Delay(Timeout.Infinite, token);
                // If the token fires first, ThrowIfCancellationRequested throws, and the catch
                // below turns that into TimedOut with -1.
                if (await Task.WhenAny(pingTask, delayTask) != pingTask)
                    token.ThrowIfCancellationRequested();

                var reply = await pingTask;
                return new PingResult(ip, reply.Status, reply.Status == IPStatus.Success ? reply.RoundtripTime : -1);
            }
            catch (OperationCanceledException)
            {
                return new PingResult(ip, IPStatus.TimedOut, -1);
            }
            catch
            {
                // Any other failure, such as a ping error, is reported as Unknown with -1 instead
                // of throwing.
                return new PingResult(ip, IPStatus.Unknown, -1);
            }
        }
    }
}
