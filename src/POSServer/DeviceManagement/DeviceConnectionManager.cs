/*
 * Tracks one device's WebSocket connections in a concurrent dictionary under generated Guid ids,
 * alongside the device's configuration and a settable interface object. Adding a socket returns
 * its id, which callers then use to swap in a new socket, check membership or remove it. Removal
 * closes the socket gracefully when possible and aborts it otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using CommonClasses;

namespace POSServer.DeviceManagement
{
    internal class DeviceConnectionManager<TInterface> where TInterface : class
    {
        private readonly ConcurrentDictionary<Guid, WebSocket> _connections = new ConcurrentDictionary<Guid, WebSocket>();
        public TInterface DeviceInterface { get; set; }
        public DeviceDTO DeviceConfig { get; }

        public DeviceConnectionManager(DeviceDTO deviceConfig)
        {
            DeviceConfig = deviceConfig ?? throw new ArgumentNullException(nameof(deviceConfig));
        }

        public Guid AddConnection(WebSocket socket)
        {
            if (socket == null)
                throw new ArgumentNullException(nameof(socket));

            var connectionId = Guid.NewGuid();
            _connections.TryAdd(connectionId, socket);
            return connectionId;
        }

        public async Task<bool> RemoveConnectionAsync(Guid connectionId)
        {
            // Only the caller whose TryRemove succeeds goes on to close the socket, so concurrent
            // removals of one id close it once.
            if (!_connections.TryRemove(connectionId, out var socket)) return false;
            try
            {
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Connection closed", CancellationToken.None);
                else
                    socket.Abort();
            }
            catch
            {
                // Any failure while closing falls back to Abort, and errors from Abort are
                // swallowed; the result is still true because the entry is already gone.
                try { socket.Abort(); } catch { }
            }

            return true;
        }

        public bool TryReplaceConnection(Guid connectionId, WebSocket newSocket)
        {
            if (newSocket == null) throw new ArgumentNullException(nameof(newSocket));

            if (!_connections.TryGetValue(connectionId, out var old)) return false;

            // TryUpdate compares against the socket just read, so a concurrent replace or remove
            // between the two calls makes this return false instead of overwriting.
            return _connections.TryUpdate(connectionId, newSocket, old);
        }

        public bool Contains(Guid connectionId) => _connections.ContainsKey(connectionId);

        public IReadOnlyDictionary<Guid, WebSocket> GetConnections()
        {
            // Returns a copy, so later adds or removals do not appear in it.
            return new Dictionary<Guid, WebSocket>(_connections);
        }

        public async Task CloseAllAsync()
        {
            // Works on a snapshot, so connections added during the loop stay open.
            var items = _connections.ToArray();
            foreach (var kvp in items)
            {
                await RemoveConnectionAsync(kvp.Key);
            }
        }

        public int ConnectionCount => _connections.Count;
    }
}
