using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Sockets
{
    /// <summary>Datagram handed back by <see cref="UdpAsyncExtensions.ReceiveAsync"/>.</summary>
    public readonly struct UdpReceiveResult
    {
        public UdpReceiveResult(byte[] buffer, IPEndPoint remoteEndPoint)
        {
            Buffer = buffer;
            RemoteEndPoint = remoteEndPoint;
        }

        public byte[] Buffer { get; }
        public IPEndPoint RemoteEndPoint { get; }
    }

    /// <summary>
    /// Cancellable async socket I/O for .NET Framework 4.0, which only ships Begin/End pairs.
    /// </summary>
    public static class UdpAsyncExtensions
    {
        // Reads must never overlap on one socket. A receive that loses its race with cancellation is
        // still pending in the client; the next ReceiveAsync reclaims that operation instead of
        // starting a second one.
        static readonly ConditionalWeakTable<UdpClient, Task<UdpReceiveResult>> Pending
            = new ConditionalWeakTable<UdpClient, Task<UdpReceiveResult>>();

        /// <summary>Wait for the next datagram; throws OperationCanceledException if <paramref name="token"/> fires first.</summary>
        public static async Task<UdpReceiveResult> ReceiveAsync(this UdpClient client, CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            Task<UdpReceiveResult> receive;
            // The lock ensures two callers cannot both start a BeginReceive on the same client.
            lock (Pending)
            {
                if (!Pending.TryGetValue(client, out receive))
                {
                    receive = Task<UdpReceiveResult>.Factory.FromAsync(client.BeginReceive, result =>
                    {
                        IPEndPoint endpoint = null;
                        // EndReceive fills endpoint through the ref parameter with the sender's
                        // address.
                        return new UdpReceiveResult(client.EndReceive(result, ref endpoint), endpoint);
                    }, null);
                    Pending.Add(client, receive);
                }
            }
            try
            {
                // A token that can never fire skips the extra delay task and just awaits the
                // receive.
                if (token.CanBeCanceled)
                {
                    // An infinite delay never completes on its own, only when the token is
                    // cancelled, or when the receive has won and stop ends it.
                    using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
                    Task cancelled = TaskEx.Delay(Timeout.Infinite, stop.Token);
                    var done = await TaskEx.WhenAny(receive, cancelled);
                    stop.Cancel();
                    // On cancellation the receive stays in Pending. The next ReceiveAsync awaits
                    // it and gets that datagram.
                    if (done != receive)
                    {
                        // Observe a later fault of the abandoned receive so it doesn't go unobserved.
                        receive.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                        throw new OperationCanceledException(token);
                    }
                }
                try
                {
                    return await receive;
                }
                finally
                {
                    lock (Pending)
                    {
                        // The entry is removed only if it is still this task, so a later receive
                        // started by another caller is kept.
                        if (Pending.TryGetValue(client, out Task<UdpReceiveResult> current) && current == receive)
                            Pending.Remove(client);
                    }
                }
            }
            catch (ObjectDisposedException) when (token.IsCancellationRequested)
            {
                throw new OperationCanceledException(token);
            }
            catch (SocketException) when (token.IsCancellationRequested)
            {
                throw new OperationCanceledException(token);
            }
        }

        /// <summary>TcpListener.AcceptTcpClientAsync built on the Begin/End pair. The pair can't be
        /// cancelled, so <paramref name="token"/> stops the listener; Start it again to go on.</summary>
        public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken token = default)
        {
            using (token.Register(listener.Stop))
                try { return await Task<TcpClient>.Factory.FromAsync(listener.BeginAcceptTcpClient, listener.EndAcceptTcpClient, null); }
                // A stopped listener refuses with InvalidOperationException (ObjectDisposedException is one).
                catch (Exception e) when (e is InvalidOperationException or SocketException && token.IsCancellationRequested) { throw new OperationCanceledException(token); }
        }

        /// <summary>TcpClient.ConnectAsync built on the Begin/End pair; <paramref name="token"/> closes its socket.</summary>
        public static async Task ConnectAsync(this TcpClient client, string host, int port, CancellationToken token = default)
        {
            using (token.Register(client.Client.Close))
                try { await Task.Factory.FromAsync(client.BeginConnect, client.EndConnect, host, port, null); }
                catch (Exception e) when (e is ObjectDisposedException or SocketException && token.IsCancellationRequested) { throw new OperationCanceledException(token); }
        }
    }
}
