/*
 * Implements a WebSocket client over a TcpClient, with a TLS wrapper for wss. ConnectAsync must
 * run first: it opens the socket, sends the HTTP upgrade request, checks the server's accept hash
 * and starts the keep-alive timer. After that SendBinaryAsync and the timer both write through
 * SendFrame, serialized by the writing lock, while ReceiveBinaryAsync reads frames, reassembles
 * one message at a time and answers pings on the reading thread. The closed flag and the shared
 * stream tie them together: a close frame or Abort sets closed, after which sends throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net
{
    /// <summary>
    /// A minimal WebSocket client: binary frames in both directions (opcode 0x2), masked client
    /// frames, and a keep-alive ping every 20 seconds by default.
    /// </summary>
    /// <remarks>
    /// .NET Framework 4.0 doesn't ship <c>System.Net.WebSockets</c>, so this implements just the
    /// subset of RFC 6455 that is needed. wss:// sockets go through <see cref="Http.LegacyTls"/>.
    /// </remarks>
    public sealed class LegacyWebSocket : IDisposable
    {
        /// <summary>
        /// Extra handshake headers written after the standard ones; they take effect only if set
        /// before ConnectAsync.
        /// </summary>
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Read once when the handshake succeeds; zero or negative turns pinging off, and later
        /// changes don't touch a running timer.
        /// </summary>
        public TimeSpan KeepAlive { get; set; } = TimeSpan.FromSeconds(20);

        readonly TcpClient client = new TcpClient { NoDelay = true };
        /// <summary>
        /// Starts as Stream.Null so Abort can dispose it before any connection exists; for wss it
        /// becomes the TLS stream rather than the raw socket stream.
        /// </summary>
        Stream stream = Stream.Null;
        /// <summary>
        /// Guards only the socket write, so a ping from the timer, a pong from the reader and a
        /// data frame never interleave on the wire.
        /// </summary>
        readonly object writing = new object();
        readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        Threading.Timer keepAlive;
        /// <summary>
        /// Set by Abort or by a received close frame; volatile because the timer, the reader and
        /// senders run on different threads.
        /// </summary>
        volatile bool closed;

        public Task ConnectAsync(Uri uri, CancellationToken token)
        {
            return TaskEx.Run(() =>
            {
                // Cancelling during connect or handshake aborts the socket, which ends a blocked
                // Connect or ReadLine; the registration ends with the handshake, so cancelling
                // this token later has no effect.
                using (token.Register(() => Abort()))
                {
                    if (uri.Scheme != "ws" && uri.Scheme != "wss")
                        throw new LegacyWebSocketException("Not a WebSocket address.");
                    client.Connect(uri.DnsSafeHost, uri.Port);
                    stream = client.GetStream();
                    if (uri.Scheme == "wss")
                        stream = Http.LegacyTls.Connect(stream, uri.DnsSafeHost);

                    // A fresh random 16-byte key, base64-encoded, which the server must answer
                    // with a hash of it.
                    byte[] key = new byte[16];
                    random.GetBytes(key);
                    string secret = Convert.ToBase64String(key);

                    var request = new StringBuilder()
                        .Append("GET ").Append(uri.PathAndQuery).Append(" HTTP/1.1\r\n")
                        .Append("Host: ").Append(uri.IsDefaultPort ? uri.Host : uri.Authority).Append("\r\n")
                        .Append("Upgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Version: 13\r\n")
                        .Append("Sec-WebSocket-Key: ").Append(secret).Append("\r\nUser-Agent: WelmeVo\r\n");
                    foreach (KeyValuePair<string, string> header in Headers)
                        request.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
                    request.Append("\r\n");
                    byte[] bytes = Encoding.ASCII.GetBytes(request.ToString());
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();

                    string status = ReadLine() ?? throw new LegacyWebSocketException("The website closed the connection.");
                    // Only an exact HTTP/1.1 101 status line is accepted; any other code or
                    // protocol version is refused.
                    if (!status.StartsWith("HTTP/1.1 101"))
                        throw new LegacyWebSocketException("The website refused the connection: " + status);
                    // The server must echo the key plus the fixed WebSocket GUID, hashed with
                    // SHA-1 and base64-encoded.
                    string expected = Convert.ToBase64String(
                        SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(secret + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    bool accepted = false;
                    string line;
                    // Header lines are read up to the blank line that ends them, or end of stream;
                    // 21 is the length of "Sec-WebSocket-Accept:", so what follows is the value.
                    while (!string.IsNullOrEmpty(line = ReadLine()))
                        if (line.StartsWith("Sec-WebSocket-Accept:", StringComparison.OrdinalIgnoreCase)
                            && line.Substring(21).Trim() == expected)
                            accepted = true;
                    if (!accepted)
                        throw new LegacyWebSocketException("The website's WebSocket answer didn't match.");

                    if (KeepAlive > TimeSpan.Zero)
                        keepAlive = new Threading.Timer(_ =>
                        {
                            // Ping failures, e.g. after the connection closed, are swallowed so
                            // the timer callback never throws.
                            try { SendFrame(9, new byte[0], 0); } catch (Exception) { }
                        }, null, KeepAlive, KeepAlive);
                }
            }, token);
        }

        /// <summary>
        /// Reads one byte at a time so nothing past the handshake's blank line is consumed and
        /// frame bytes stay for ReceiveBinaryAsync. Returns the partial line at end of stream, or
        /// null if nothing was read, and throws once more than 8192 characters gather without a
        /// newline.
        /// </summary>
        string ReadLine()
        {
            var line = new StringBuilder();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return line.Length == 0 ? null : line.ToString();
                if (b == '\n')
                    return line.ToString().TrimEnd('\r');
                if (line.Length > 8192)
                    throw new LegacyWebSocketException("The website's answer is too long.");
                line.Append((char)b);
            }
        }

        /// <summary>Send one complete masked binary message.</summary>
        public Task SendBinaryAsync(byte[] data, int count, CancellationToken token)
        {
            // The token only keeps the task from starting; a send already running finishes.
            return TaskEx.Run(() => SendFrame(2, data, count), token);
        }

        /// <summary>
        /// Every frame has FIN set and is masked with a fresh random 4-byte key.
        /// </summary>
        void SendFrame(int opcode, byte[] data, int count)
        {
            if (closed)
                throw new LegacyWebSocketException("The website connection is closed.");
            byte[] mask = new byte[4];
            random.GetBytes(mask);
            // 14 bytes covers the largest header: 2 base bytes, 8 length bytes and 4 mask bytes.
            var frame = new MemoryStream(count + 14);
            frame.WriteByte((byte)(0x80 | opcode));
            // Lengths carry the mask bit: under 126 fits in the second byte; up to 65535 uses
            // marker 126 (0xFE) and two big-endian bytes, e.g. 300 gives FE 01 2C; anything larger
            // uses 127 (0xFF) and eight bytes.
            if (count < 126)
            {
                frame.WriteByte((byte)(0x80 | count));
            }
            else if (count <= 0xFFFF)
            {
                frame.WriteByte(0xFE);
                frame.WriteByte((byte)(count >> 8));
                frame.WriteByte((byte)count);
            }
            else
            {
                frame.WriteByte(0xFF);
                for (int shift = 56; shift >= 0; shift -= 8)
                    frame.WriteByte((byte)((long)count >> shift));
            }
            frame.Write(mask, 0, 4);
            // Each payload byte is XORed with the mask byte at its position modulo 4.
            for (int i = 0; i < count; i++)
                frame.WriteByte((byte)(data[i] ^ mask[i & 3]));
            lock (writing)
            {
                // GetBuffer can be longer than the data, so only Length bytes are written, in one
                // call under the lock.
                stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
                stream.Flush();
            }
        }

        /// <summary>Read one message, reassembling fragments; returns −1 when the website closes.</summary>
        public Task<int> ReceiveBinaryAsync(byte[] buffer, CancellationToken token)
        {
            // The token is checked only before each frame header; a read already blocked waits
            // until data arrives or Abort closes the stream.
            return TaskEx.Run(() =>
            {
                int written = 0;
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    byte[] header = ReadExactly(2);
                    // A clean end of stream between frames reports -1, the same as a close frame.
                    if (header == null)
                        return -1;
                    bool fin = (header[0] & 0x80) != 0;
                    int opcode = header[0] & 0x0F;
                    bool masked = (header[1] & 0x80) != 0;
                    long length = header[1] & 0x7F;
                    if (length == 126)
                    {
                        byte[] wide = ReadExactly(2) ?? throw Closed();
                        length = (wide[0] << 8) | wide[1];
                    }
                    else if (length == 127)
                    {
                        // A 64-bit length with its top bit set comes out negative and is rejected
                        // by the size check below.
                        byte[] wide = ReadExactly(8);
                        if (wide == null) throw Closed();
                        length = 0;
                        foreach (byte b in wide)
                            length = (length << 8) | b;
                    }
                    // A mask, if the server sent one, is applied after the payload is copied into
                    // place.
                    byte[] mask = masked ? ReadExactly(4) ?? throw Closed() : null;

                    if (opcode >= 8)
                    {
                        // Control frame: close ends the conversation, ping is answered inline.
                        if (length > 125)
                            throw new LegacyWebSocketException("The website sent an invalid control frame.");
                        byte[] payload = ReadExactly((int)length) ?? throw Closed();
                        if (opcode == 8)
                        {
                            // Marking closed makes later sends, the keep-alive ping included,
                            // throw.
                            closed = true;
                            return -1;
                        }
                        if (opcode == 9)
                            SendFrame(10, payload, payload.Length);
                        // Pongs and other control opcodes are skipped; control frames between
                        // fragments leave written untouched.
                        continue;
                    }
                    if (opcode == 1)
                        throw new LegacyWebSocketException("Expected a game packet.");
                    // The limit counts earlier fragments, so a message of 100- and 50-byte
                    // fragments needs a 150-byte buffer and returns 150.
                    if (length < 0 || written + length > buffer.Length)
                        throw new LegacyWebSocketException("Game packet is too large.");
                    // The payload goes straight into the caller's buffer after the bytes of
                    // earlier fragments.
                    ReadInto(buffer, written, (int)length);
                    if (mask != null)
                        for (int i = 0; i < length; i++)
                            buffer[written + i] ^= mask[i & 3];
                    written += (int)length;
                    if (fin)
                        return written;
                }
            }, token);
        }

        /// <summary>
        /// Returned rather than thrown so callers can use it in throw expressions.
        /// </summary>
        static LegacyWebSocketException Closed()
        {
            return new LegacyWebSocketException("The website connection was interrupted.");
        }

        /// <summary>
        /// Returns null only when the stream ends before the first byte; an end partway through
        /// throws.
        /// </summary>
        byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int got = stream.Read(buffer, read, count - read);
                if (got <= 0)
                {
                    if (read != 0 || count <= 0)
                        throw Closed();
                    return null;
                }
                read += got;
            }
            return buffer;
        }

        /// <summary>
        /// Like ReadExactly but fills the caller's buffer in place and treats any early end as an
        /// interruption.
        /// </summary>
        void ReadInto(byte[] buffer, int offset, int count)
        {
            int read = 0;
            while (read < count)
            {
                int got = stream.Read(buffer, offset + read, count - read);
                if (got <= 0)
                    throw Closed();
                read += got;
            }
        }

        /// <summary>
        /// Works before ConnectAsync too, since stream starts as Stream.Null; errors while
        /// disposing the stream are ignored so the TcpClient still gets closed.
        /// </summary>
        public void Abort()
        {
            closed = true;
            keepAlive?.Dispose();
            try { stream.Dispose(); } catch (Exception) { }
            client.Close();
        }

        public void Dispose() => Abort();
    }
}
