/*
 * Wraps UdpClient's BeginSend and EndSend pair in tasks that yield the number of bytes sent; the
 * token is checked only before the send starts.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Sockets
{
    /// <summary>SendAsync for .NET Framework 4.0, which only ships Begin/End — same reason as the
    /// receive side in <see cref="UdpAsyncExtensions"/>.</summary>
    public static class UdpSendExtensions
    {
        /// <summary>
        /// With an endpoint the datagram goes there; a null endpoint uses the overload without one,
        /// which relies on a prior Connect.
        /// </summary>
        public static Task<int> SendAsync(this UdpClient client, byte[] datagram, int bytes,
            IPEndPoint endPoint, CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            if (endPoint != null)
                return Task<int>.Factory.FromAsync((callback, state) =>
                    client.BeginSend(datagram, bytes, endPoint, callback, state), client.EndSend, null);
            return Task<int>.Factory.FromAsync(client.BeginSend, client.EndSend, datagram, bytes, null);
        }

        /// <summary>
        /// Sends the whole array.
        /// </summary>
        public static Task<int> SendAsync(this UdpClient client, byte[] datagram, IPEndPoint endPoint,
            CancellationToken token = default)
            => client.SendAsync(datagram, datagram.Length, endPoint, token);
    }
}
