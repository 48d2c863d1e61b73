/*
 * Listens for UDP datagrams on a port on all IPv4 addresses, optionally joining a multicast group,
 * and passes each datagram to onDataString as text with one char per byte. Start binds a socket
 * under a lock and launches a background receive loop on it. Stop swaps the socket out under the
 * same lock and disposes it, which ends that loop. The lock guards the udp field shared by Start,
 * Stop, IsRunning and the loop; the loop clears it only if it still holds its own socket, so a
 * socket from a later Start survives.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    /// <summary>
    ///  UDP listener on a port, joined to a multicast group
    /// </summary>
    public class SOLNOTECUdp : IDisposable
    {
        #region == Fields ==

        /// <summary>
        /// Runs on the receive task; an exception it throws is passed to onException and the loop
        /// goes on.
        /// </summary>
        public Action<IPEndPoint, string>   onDataString;
        public Action<string>               onConsole;
        public Action<string, Exception>    onException;
        public bool                         traceRx;

        private readonly string             group;
        private readonly int                port;
        private readonly bool               joinGroup;                  // Join the multicast group
        private readonly bool               broadcast;                  // Allow broadcast datagrams (SO_BROADCAST)
        private readonly bool               reuseAddress;               // Share the port with other sockets
        private readonly bool               multicastLoopback;          // Loop multicast sent from this host back to it
        private readonly object             locker = new object();
        private UdpClient                   udp;

        #endregion

        public SOLNOTECUdp(string group, int port, bool joinGroup, bool broadcast, bool reuseAddress, bool multicastLoopback)
        {
            this.group = group;
            this.port = port;
            this.joinGroup = joinGroup;
            this.broadcast = broadcast;
            this.reuseAddress = reuseAddress;
            this.multicastLoopback = multicastLoopback;
        }

        #region == Public ==

        public bool IsRunning { get { lock (locker) return udp != null; } }

        public void Start()
        {
            onConsole?.Invoke($"SOLNOTECUdp.Start {group}:{port}");
            lock (locker)
            {
                // Start on a running listener does nothing, so repeated calls never bind a second
                // socket.
                if (udp != null)
                    return;
                var u = new UdpClient(AddressFamily.InterNetwork);
                try
                {
                    // Socket options have to be set before Bind to take effect on the bound
                    // socket.
                    if (reuseAddress)
                        u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    u.EnableBroadcast = broadcast;
                    u.MulticastLoopback = multicastLoopback;
                    u.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                }
                catch (Exception ex)
                {
                    u.Dispose();
                    onException?.Invoke($"SOLNOTECUdp.Start {port}", ex);
                    return;
                }
                // A failed join is only reported; the socket still takes unicast and broadcast
                // datagrams on the port.
                if (joinGroup)
                {
                    try
                    {
                        u.JoinMulticastGroup(IPAddress.Parse(group));
                    }
                    catch (Exception ex)
                    {
                        onException?.Invoke($"SOLNOTECUdp.Start join {group} (listening on port {port} goes on)", ex);
                    }
                }
                // udp is set only after a successful bind, so IsRunning stays false when binding
                // fails.
                udp = u;
                // The loop gets its own socket u rather than reading udp, so later it can tell
                // whether it was replaced.
                Task.Run(() => receive(u));
            }
        }

        public void Stop()
        {
            onConsole?.Invoke($"SOLNOTECUdp.Stop {group}:{port}");
            UdpClient u;
            lock (locker)
            {
                // Swap under the lock, dispose outside it; disposing makes the pending
                // ReceiveAsync throw, and the loop then sees udp != u and exits without reporting.
                u = udp;
                udp = null;
            }
            u?.Dispose();
        }

        public void Dispose()
        {
            onConsole?.Invoke($"SOLNOTECUdp.Dispose {group}:{port}");
            Stop();
        }

        #endregion

        #region == Background ==

        // One onDataString per datagram until stopped
        private async Task receive(UdpClient u)
        {
            try
            {
                while (true)
                {
                    var r = await u.ReceiveAsync();
                    var text = SOLNOTECCopy.BytesToString(r.Buffer);
                    if (traceRx)
                        onConsole?.Invoke($"SOLNOTECUdp.rx {r.RemoteEndPoint} {text}");
                    try
                    {
                        onDataString?.Invoke(r.RemoteEndPoint, text);
                    }
                    catch (Exception ex)
                    {
                        onException?.Invoke("SOLNOTECUdp.onDataString", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                lock (locker)
                {
                    // After Stop or a newer Start the error comes from disposal and is not
                    // reported.
                    if (udp != u)
                        return;
                    // Otherwise the failure ended this listener: clearing the field makes
                    // IsRunning false and lets Start bind again.
                    udp = null;
                }
                u.Dispose();
                onException?.Invoke("SOLNOTECUdp.receive", ex);
            }
        }

        #endregion
    }
}
