/*
 * Keeps a TCP link to one address and port in the background. Link starts a single run loop on the
 * thread pool: it connects with a per-try timeout, publishes the client, calls onConnected, and
 * reads until the peer closes or the link fails. With autoReconnect it then waits reconnectDelay
 * seconds and tries again until UnLink cancels. While connected, an optional heartbeat task calls
 * onHeartbeat each interval and drops the link if nothing arrives within heartbeatTimeout. client
 * is the shared state: it is non-null only while connected, and drop clears it, so onDisconnected
 * fires once per connection.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    /// <summary>
    ///  TCP client that connects in the background, reconnects and checks the link with a heartbeat
    /// </summary>
    public class SOLNOTECTcp : IDisposable
    {
        #region == Fields ==

        public Action                       onConnected;
        public Action                       onDisconnected;
        public Action                       onHeartbeat;
        public Action<byte[]>               onRx;
        public Action<string>               onConsole;
        public Action<string, Exception>    onException;
        /// <summary>
        /// When false, the loop ends after one connection or failed try; cts stays set, so Link
        /// refuses to start again until UnLink.
        /// </summary>
        public bool                         autoReconnect;
        public bool                         traceRx;
        public int                          reconnectDelay = 5;         // s between tries
        public int                          connectTimeout = 5;         // s per try
        public int                          heartbeatInterval;          // s, 0 = none
        public int                          heartbeatTimeout = 5;       // s to wait for data after a heartbeat

        private readonly object             locker = new object();
        private readonly object             sendLocker = new object();
        private CancellationTokenSource     cts;
        /// <summary>
        /// Read without the lock by isConnected and TxSend, hence volatile.
        /// </summary>
        private volatile TcpClient          client;                     // Set while connected
        /// <summary>
        /// Remembered so connections made later also get the option.
        /// </summary>
        private bool                        keepAlive;
        /// <summary>
        /// Milliseconds from Environment.TickCount64, always read and written through Interlocked
        /// because receive and heartbeat run on different threads.
        /// </summary>
        private long                        lastRx;                     // Tick of the last receive
        private string                      address;
        private int                         port;

        #endregion

        #region == Public ==

        public bool isConnected { get { return client != null; } }

        /// <summary>
        ///  Start connecting in the background; reserved is accepted and has no effect
        /// </summary>
        public bool Link(string address, int port, bool reserved)
        {
            onConsole?.Invoke($"SOLNOTECTcp.Link {address}:{port}");
            lock (locker)
            {
                // A non-null cts means a loop is already running or was never unlinked, so the
                // call returns false and changes nothing.
                if (cts != null)
                    return false;
                this.address = address;
                this.port = port;
                cts = new CancellationTokenSource();
                var token = cts.Token;
                // The loop is not awaited; it ends only through the token or, without
                // autoReconnect, after one try.
                Task.Run(() => run(token));
            }
            return true;
        }

        public void enableKeepAlive()
        {
            onConsole?.Invoke($"SOLNOTECTcp.enableKeepAlive {address}:{port}");
            try
            {
                lock (locker)
                {
                    keepAlive = true;
                    // Applies to the current connection now; run applies it to later ones.
                    client?.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECTcp.enableKeepAlive", ex);
            }
        }

        public bool TxSend(byte[] data)
        {
            onConsole?.Invoke($"SOLNOTECTcp.TxSend {address}:{port} {data?.Length ?? 0} bytes");
            // A snapshot, so a concurrent drop cannot turn the checked client null before the
            // write.
            var c = client;
            if (c == null || data == null)
                return false;
            try
            {
                // sendLocker serialises writes so bytes of two sends never interleave. A failed
                // write returns false but leaves the link to the receive loop to drop.
                lock (sendLocker)
                    c.GetStream().Write(data, 0, data.Length);
                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECTcp.TxSend", ex);
                return false;
            }
        }

        /// <summary>
        ///  Stop for good: no reconnect, close the link
        /// </summary>
        public void UnLink()
        {
            onConsole?.Invoke($"SOLNOTECTcp.UnLink {address}:{port}");
            CancellationTokenSource s;
            lock (locker)
            {
                // The source is swapped out under the same lock run checks, so a second UnLink has
                // nothing to cancel, and Link may start afresh afterwards.
                s = cts;
                cts = null;
            }
            // Cancelling the token ends the run loop, the pending connect or read, and the
            // heartbeat through their linked tokens.
            s?.Cancel();
            drop(client);
        }

        public void Dispose()
        {
            onConsole?.Invoke($"SOLNOTECTcp.Dispose {address}:{port}");
            UnLink();
        }

        #endregion

        #region == Background ==

        // Connect, receive until the link is lost, then try again when asked to
        private async Task run(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // A fresh client on each try, since one that failed or was dropped has been
                // disposed.
                var c = new TcpClient();
                try
                {
                    onConsole?.Invoke($"SOLNOTECTcp.run connecting {address}:{port}");
                    // The linked source lets either UnLink or the timeout cancel the connect;
                    // connectTimeout 5 cancels it after 5000 ms, and 0 waits without a limit.
                    using (var limit = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        if (connectTimeout > 0)
                            limit.CancelAfter(connectTimeout * 1000);
                        await c.ConnectAsync(address, port, limit.Token);
                    }
                    lock (locker)
                    {
                        // Checked under the lock UnLink takes, so a connect that finishes after
                        // UnLink is never published; the return still runs finally, which disposes
                        // c without firing onDisconnected.
                        if (token.IsCancellationRequested)
                            return;
                        if (keepAlive)
                            c.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                        Interlocked.Exchange(ref lastRx, Environment.TickCount64);
                        client = c;
                    }
                    onConsole?.Invoke($"SOLNOTECTcp.run connected {address}:{port}");
                    fire(onConnected, "onConnected");
                    // Returns when the peer closes; a failed read, including one caused by drop
                    // disposing c, lands in the catch.
                    await receive(c, token);
                }
                catch (Exception ex)
                {
                    // A cancelled connect or read stays quiet; other failures are only logged.
                    if (!token.IsCancellationRequested)
                        onConsole?.Invoke($"SOLNOTECTcp.run {address}:{port} {ex.GetType().Name}: {ex.Message}");
                }
                finally
                {
                    // Every try ends by closing its client; onDisconnected fires only if this
                    // client had been published.
                    drop(c);
                }
                if (!autoReconnect)
                    break;
                try
                {
                    // The wait also follows a clean close by the peer. A cancel ends it early, and
                    // the loop condition then exits.
                    await Task.Delay(reconnectDelay * 1000, token);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        // Read until the peer closes or the link is dropped
        private async Task receive(TcpClient c, CancellationToken token)
        {
            // Linked to the link's token and cancelled in finally, so the heartbeat stops however
            // receive ends.
            var beat = CancellationTokenSource.CreateLinkedTokenSource(token);
            try
            {
                if (heartbeatInterval > 0)
                    _ = heartbeat(c, beat.Token);
                var stream = c.GetStream();
                var buffer = new byte[4096];
                int n;
                while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                {
                    Interlocked.Exchange(ref lastRx, Environment.TickCount64);
                    // The buffer is reused by the next read, so each onRx gets its own array of
                    // exactly n bytes; a 10-byte read gives a 10-byte array.
                    var data = new byte[n];
                    Array.Copy(buffer, data, n);
                    if (traceRx)
                        onConsole?.Invoke(SOLNOTECDump.Hex($"SOLNOTECTcp.rx {address}:{port} ", SOLNOTECCopy.BytesToString(data)));
                    fire(() => onRx?.Invoke(data), "onRx");
                }
                onConsole?.Invoke($"SOLNOTECTcp.receive {address}:{port} closed by peer");
            }
            finally
            {
                beat.Cancel();
                beat.Dispose();
            }
        }

        // Call onHeartbeat every interval; drop the link when nothing arrives within the timeout after it
        private async Task heartbeat(TcpClient c, CancellationToken token)
        {
            try
            {
                while (true)
                {
                    // With interval 10 and timeout 5: at 10 s onHeartbeat fires and sent is taken;
                    // at 15 s, if nothing was received since 10 s, the link drops; otherwise the
                    // next beat comes at 25 s.
                    await Task.Delay(heartbeatInterval * 1000, token);
                    var sent = Environment.TickCount64;
                    onConsole?.Invoke($"SOLNOTECTcp.heartbeat {address}:{port}");
                    fire(onHeartbeat, "onHeartbeat");
                    await Task.Delay(heartbeatTimeout * 1000, token);
                    // Data received before sent does not count as a reply.
                    if (Interlocked.Read(ref lastRx) < sent)
                    {
                        onConsole?.Invoke($"SOLNOTECTcp.heartbeat {address}:{port} no reply");
                        // Disposing c makes the pending read in receive fail, which ends this
                        // connection in run.
                        drop(c);
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Close the client; onDisconnected only when it was the connected one
        private void drop(TcpClient c)
        {
            bool was;
            lock (locker)
            {
                // Only the caller that still finds c published clears it, so onDisconnected fires
                // once even when heartbeat, UnLink and run's finally all drop the same client.
                was = c != null && client == c;
                if (was)
                    client = null;
            }
            // Dispose runs outside the lock, and a later drop of the same client only disposes it
            // again.
            c?.Dispose();
            if (!was)
                return;
            onConsole?.Invoke($"SOLNOTECTcp.drop {address}:{port}");
            fire(onDisconnected, "onDisconnected");
        }

        private void fire(Action action, string name)
        {
            try
            {
                // A null action is skipped; an exception goes to onException named SOLNOTECTcp
                // plus name, so a failing handler cannot end the background loop.
                action?.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECTcp." + name, ex);
            }
        }

        #endregion
    }
}
