/*
 * Blocks the calling thread while a WMI watcher listens for device-arrival events (EventType 2),
 * and collects COM-named devices that were not in a snapshot taken at the start. Tracking ends
 * when the timeout expires or a new device is found. In the first overload it also ends when the
 * external source is cancelled. Both overloads share DeviceInserted, which cancels through the
 * _cts field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonClasses.TerminalsData;
using System.Management;

namespace CommonClasses.Devices.Search
{
    internal class USBDeviceTracker
    {

        /// <summary>
        /// Holds the timeout source of the current tracking call. DeviceInserted cancels it to end
        /// the wait, so it is assigned before the watcher starts.
        /// </summary>
        private CancellationTokenSource? _cts;

        public List<DeviceDataUSB> StartTracking(int timeOut = 60, CancellationTokenSource? externalToken = null)
        {
            _cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeOut));
            // The linked source is cancelled by whichever comes first: the timeout, a new device
            // cancelling _cts, or the caller's source. With no external source only the first two
            // apply.
            var cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, externalToken?.Token ?? CancellationToken.None);
            var connectedDevices = new List<DeviceDataUSB>();
            var initialDevices = USBDevices.GetUSBDevices();

            try
            {
                var query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
                var watcher = new ManagementEventWatcher(query);

                watcher.EventArrived += (sender, e) =>
                {
                    DeviceInserted(watcher, connectedDevices, initialDevices);
                };

                watcher.Start();

                // Waiting on the token's wait handle keeps the task blocked until cancellation.
                // Wait() then makes StartTracking synchronous, and the finally block stops the
                // watcher on every exit.
                Task.Run(() =>
                {
                    try
                    {
                        cancellationToken.Token.WaitHandle.WaitOne();
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    finally
                    {
                        watcher.Stop();
                    }
                }).Wait();
            }
            catch (Exception ex)
            {
                // Errors from setting up or running the watcher are only written to the console.
                // Whatever devices were collected so far are still returned.
                Console.WriteLine($"Error: {ex.Message}");
            }

            return connectedDevices;
        }

        public List<DeviceDataUSB> StartTracking(int timeOut = 60)
        {
            var connectedDevices = new List<DeviceDataUSB>();
            var initialDevices = USBDevices.GetUSBDevices();

            // The using statement disposes the timeout source when the method returns, while _cts
            // keeps pointing at it.
            using var tokenSource = _cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeOut));

            try
            {
                var query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
                var watcher = new ManagementEventWatcher(query);

                watcher.EventArrived += (sender, e) =>
                {
                    DeviceInserted(watcher, connectedDevices, initialDevices);
                };

                watcher.Start();

                Task.Run(() =>
                {
                    try
                    {
                        _cts.Token.WaitHandle.WaitOne();
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    finally
                    {
                        watcher.Stop();
                    }
                }).Wait();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error: {ex.Message}");
            }

            return connectedDevices;
        }

        private void DeviceInserted(ManagementEventWatcher watcher, List<DeviceDataUSB> connectedDevices, List<DeviceDataUSB> initialDevices)
        {
            try
            {
                var currentDevices = USBDevices.GetUSBDevices();
                foreach (var newDevice in currentDevices)
                {
                    // A device counts as new when its DeviceID is absent from the snapshot, and
                    // adding it to the snapshot stops a later event from reporting it twice. Every
                    // new device in the same pass is still collected, because cancelling does not
                    // leave the loop.
                    if (!initialDevices.Any(d => d.DeviceId == newDevice.DeviceId))
                    {
                        connectedDevices.Add(newDevice);
                        initialDevices.Add(newDevice);

                        // Stop tracking after finding a new device
                        _cts.Cancel();
                        watcher.Stop();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving USB device info: {ex.Message}");
            }
        }
    }
}
