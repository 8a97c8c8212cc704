/*
 * Sends one HTTP/1.1 request over a new TCP connection and parses the status line and headers,
 * optionally through TLS checked against root certificates loaded from an embedded resource.
 * Exchange writes the request head and body, then reads everything through a single
 * BufferedReader, so bytes that arrive along with the headers stay available for the body. The
 * body is framed by a chunked, length-limited or read-to-close stream and wrapped in OwningStream,
 * which closes the socket when disposed. The JSON helpers serialize values into UTF-8 request
 * content and read successful responses back as typed values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509CertificateParser = Org.BouncyCastle.X509.X509CertificateParser;

namespace System.Net.Http
{
    // Sends a single HTTP/1.1 request over its own socket and reads the answer
    internal static class HttpWire
    {
        /// <summary>
        /// Returns a response whose content is either the live connection or a fully buffered copy,
        /// depending on option. Headers in own belong to this request and take precedence over
        /// defaults. On any failure before returning, the connection is closed and the exception is
        /// rethrown.
        /// </summary>
        public static HttpResponseMessage Exchange(Uri uri, HttpMethod method, byte[] body, HttpContentHeaders contentHeaders,
            HttpRequestHeaders defaults, HttpRequestHeaders own, HttpCompletionOption option, Action<Socket> started, CancellationToken token)
        {
            if (uri.Scheme != "http" && uri.Scheme != "https")
                throw new HttpRequestException("Only http and https addresses are supported.");

            // NoDelay turns off Nagle's algorithm, so the separate head and body writes are sent
            // at once instead of being held back to be merged.
            TcpClient client = new TcpClient { NoDelay = true };
            Stream connection = null;
            try
            {
                // The callback receives the socket before Connect, so the caller holds it even
                // while Connect blocks. The token is checked only once, right after the connection
                // is made.
                started(client.Client);
                client.Connect(uri.DnsSafeHost, uri.Port);
                token.ThrowIfCancellationRequested();
                connection = client.GetStream();
                // From here on, connection is the decrypted TLS stream, and the certificate check
                // runs during the handshake inside LegacyTls.Connect.
                if (uri.Scheme == "https")
                    connection = LegacyTls.Connect(connection, uri.DnsSafeHost);

                StringBuilder request = new StringBuilder();
                request.Append(method.Method).Append(' ').Append(uri.PathAndQuery).Append(" HTTP/1.1\r\n");
                request.Append("Host: ").Append(uri.IsDefaultPort ? uri.Host : uri.Authority).Append("\r\n");
                // Asking the server to close after the response is what allows a body with neither
                // a length nor chunking to be read until the end of the stream.
                request.Append("Connection: close\r\n");

                HashSet<string> sent = new HashSet<string>(own.All().Select(h => h.Name), StringComparer.OrdinalIgnoreCase);
                // Request-specific headers come before the defaults, and every value of them is
                // sent. A default is left out when the request has its own of that name; the set
                // ignores case, so "accept" replaces a default "Accept".
                foreach (var (name, value) in own.All().Concat(defaults.All().Where(h => !sent.Contains(h.Name)).ToList()))
                {
                    // The set grows with every name written, so the User-Agent check below sees
                    // both own and default headers. Because the defaults were filtered into a list
                    // before the loop began, adding a default's name here does not drop that
                    // default's later values.
                    sent.Add(name);
                    request.Append(name).Append(": ").Append(value).Append("\r\n");
                }
                if (!sent.Contains("User-Agent"))
                    request.Append("User-Agent: WelmeVo\r\n");

                // A POST or PUT without a body still gets a body section, ending in
                // Content-Length: 0.
                if (body != null || method.Method == "POST" || method.Method == "PUT")
                {
                    if (contentHeaders?.ContentType != null)
                        request.Append("Content-Type: ").Append(contentHeaders.ContentType).Append("\r\n");
                    // The content's other headers (Content-Language, Content-Disposition...) go with it.
                    foreach (var (name, value) in contentHeaders?.All() ?? Enumerable.Empty<(string, string)>())
                        request.Append(name).Append(": ").Append(value).Append("\r\n");
                    // The length is taken from the byte array, not from contentHeaders, so it
                    // always matches what is written.
                    request.Append("Content-Length: ").Append(body != null ? body.Length : 0).Append("\r\n");
                }
                request.Append("\r\n");

                // Encoding.ASCII replaces any non-ASCII character in a header value with '?'.
                byte[] head = Encoding.ASCII.GetBytes(request.ToString());
                connection.Write(head, 0, head.Length);
                if (body != null && body.Length > 0)
                    connection.Write(body, 0, body.Length);
                connection.Flush();

                BufferedReader reader = new BufferedReader(connection);
                // Splitting into at most three parts keeps the spaces in the reason phrase. For
                // example, "HTTP/1.1 404 Not Found" gives "HTTP/1.1", "404" and "Not Found". If
                // the stream ends before any byte arrives, ReadLine returns null.
                string[] status = (reader.ReadLine() ?? throw new HttpRequestException("The server closed the connection without answering.")).Split(new[] { ' ' }, 3);
                int code;
                // "HTTP/1.1 200" passes this check and gets an empty reason phrase. A line without
                // a numeric second token fails.
                if (status.Length < 2 || !status[0].StartsWith("HTTP/") || !int.TryParse(status[1], out code))
                    throw new HttpRequestException("The server sent a broken answer.");

                HttpResponseMessage response = new HttpResponseMessage
                {
                    StatusCode = (HttpStatusCode)code,
                    ReasonPhrase = status.Length > 2 ? status[2] : ""
                };
                // Content headers are collected apart from the others because they belong on the
                // HttpContent, which is created only after the body framing is chosen.
                HttpContentHeaders received = new HttpContentHeaders();
                long? contentLength = null;
                bool chunked = false;

                string line;
                // The header block ends at a blank line or at the end of the stream. A line with
                // no colon, or one that starts with a colon, is skipped.
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        string name = line.Substring(0, colon).Trim();
                        string value = line.Substring(colon + 1).Trim();
                        long length;
                        // A later Content-Length that parses overrides an earlier one. One that
                        // fails to parse leaves the framing unchanged.
                        if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && long.TryParse(value, out length))
                            contentLength = length;
                        else if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                            chunked = true;

                        // MediaTypeHeaderValue.Parse throws on a malformed value, and the catch
                        // then closes the connection.
                        if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                            received.ContentType = MediaTypeHeaderValue.Parse(value);
                        else if (name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                            received.Add(name, value);
                        else
                            response.Headers.Add(name, value);
                    }
                }
                received.ContentLength = contentLength;

                Stream content;
                // HEAD, 204 and 304 responses get an empty body whatever their headers say.
                // Chunked encoding wins over Content-Length, and with neither present the body
                // runs until the server closes.
                if (method.Method == "HEAD" || code == 204 || code == 304)
                    content = new MemoryStream(new byte[0], false);
                else if (chunked)
                    content = new ChunkedStream(reader);
                else if (contentLength.HasValue)
                    content = new LimitedStream(reader, contentLength.Value);
                else
                    content = reader;

                // From here, OwningStream holds the socket and stream, and disposing it closes
                // both.
                OwningStream owned = new OwningStream(content, client, connection);
                HttpContent responseContent;
                if (option == HttpCompletionOption.ResponseHeadersRead)
                {
                    // The socket stays open until the caller disposes this content's stream.
                    responseContent = new WireContent(owned);
                }
                else
                {
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        // The whole body is read first, then the connection is closed before the
                        // response is returned.
                        owned.CopyTo(buffer);
                        owned.Dispose();
                        responseContent = new ByteArrayContent(buffer.ToArray());
                    }
                }

                foreach (var (name, value) in received.All())
                    responseContent.Headers.Add(name, value);
                responseContent.Headers.ContentType = received.ContentType;
                responseContent.Headers.ContentLength = received.ContentLength;
                response.Content = responseContent;
                return response;
            }
            catch
            {
                // After a successful return, closing the connection is OwningStream's job. Here
                // every failure, including a cancellation or a bad header, closes it at once.
                connection?.Dispose();
                client.Close();
                throw;
            }
        }
    }

    // Reads lines and raw bytes from a stream through one buffer
    internal sealed class BufferedReader : Stream
    {
        /// <summary>
        /// This is the stream that gets buffered: the network or TLS stream, which is read in
        /// blocks of up to 16 KiB.
        /// </summary>
        private Stream inner;
        private readonly byte[] buffer;
        /// <summary>
        /// Unread bytes are those at index start up to, but not including, end. When start reaches
        /// end, the buffer is empty.
        /// </summary>
        private int start;
        private int end;

        public BufferedReader(Stream inner)
        {
            this.inner = inner;
            buffer = new byte[16384];
        }

        /// <summary>
        /// Reads from inner only when the buffer is empty, so bytes left over after a header line
        /// are never lost. Returns false once inner reports the end of the stream.
        /// </summary>
        private bool Fill()
        {
            if (start < end)
                return true;
            start = 0;
            end = inner.Read(buffer, 0, buffer.Length);
            return end > 0;
        }

        /// <summary>
        /// Each byte becomes one char, and the bytes are not decoded as UTF-8. A trailing '\r' is
        /// removed. At the end of the stream, a partial last line is returned, or null if nothing
        /// was collected.
        /// </summary>
        public string ReadLine()
        {
            StringBuilder line = new StringBuilder();
            while (true)
            {
                if (!Fill())
                    return line.Length > 0 ? line.ToString() : null;

                byte next = buffer[start++];
                if (next == '\n')
                    return line.ToString().TrimEnd('\r');
                // The check runs before each byte is appended, so a line may reach 65,537
                // characters before the next byte throws.
                if (line.Length > 65536)
                    throw new HttpRequestException("The server sent a header line that is too long.");
                line.Append((char)next);
            }
        }

        /// <summary>
        /// Buffered bytes are served first, and inner is read only when the buffer is empty. So one
        /// call can return fewer bytes than requested, and a count of 0 returns 0 without reading.
        /// </summary>
        public override int Read(byte[] destination, int offset, int count)
        {
            if (count == 0 || !Fill())
                return 0;
            int copied = Math.Min(count, end - start);
            Buffer.BlockCopy(buffer, start, destination, offset, copied);
            start += copied;
            return copied;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] source, int offset, int count) => throw new NotSupportedException();
    }

    // A body with a known Content-Length
    internal sealed class LimitedStream : ReadOnlyWire
    {
        private Stream inner;
        private readonly long length;
        /// <summary>
        /// The remaining byte count caps each read, so bytes that follow the body are never
        /// consumed.
        /// </summary>
        private long left;

        public LimitedStream(Stream inner, long size)
        {
            this.inner = inner;
            length = size;
            left = size;
        }

        public override long Length => length;

        public override int Read(byte[] destination, int offset, int count)
        {
            if (left <= 0L)
                return 0;
            int read = inner.Read(destination, offset, (int)Math.Min(count, left));
            if (read == 0)
                throw new IOException(string.Format("The download stopped early ({0} of {1} bytes).", length - left, length));
            left -= read;
            return read;
        }
    }

    // A body sent with chunked transfer encoding
    internal sealed class ChunkedStream : ReadOnlyWire
    {
        /// <summary>
        /// This shares the response's reader, so chunk data already in its buffer is read from
        /// there.
        /// </summary>
        private BufferedReader reader;
        /// <summary>
        /// The number of bytes still unread in the current chunk. At 0, the next Read starts by
        /// parsing a size line.
        /// </summary>
        private long left;
        private bool done;

        public ChunkedStream(BufferedReader inner)
        {
            reader = inner;
        }

        public override int Read(byte[] destination, int offset, int count)
        {
            if (done)
                return 0;

            if (left == 0L)
            {
                // A size line such as "1a;name=x" loses its extension and parses as hex 0x1a,
                // which is 26. A size that isn't hex makes long.Parse throw a FormatException.
                string size = reader.ReadLine() ?? throw new IOException("The download stopped early.");
                int extension = size.IndexOf(';');
                if (extension >= 0)
                    size = size.Substring(0, extension);
                left = long.Parse(size.Trim(), NumberStyles.HexNumber);
                if (left == 0L)
                {
                    // After the zero-size chunk, trailer lines are read and discarded up to the
                    // blank line. Once done is set, every later Read returns 0.
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    done = true;
                    return 0;
                }
            }

            // A single Read never crosses a chunk boundary, so it returns at most the rest of the
            // current chunk.
            int read = reader.Read(destination, offset, (int)Math.Min(count, left));
            if (read == 0)
                throw new IOException("The download stopped early.");
            left -= read;
            if (left == 0L)
                reader.ReadLine();
            return read;
        }
    }

    /// <summary>
    /// Base for the forward-only body streams. Seeking, position, length and writing all throw, and
    /// Flush does nothing.
    /// </summary>
    internal abstract class ReadOnlyWire : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] source, int offset, int count) => throw new NotSupportedException();
    }

    // A response body that closes the connection when it is disposed
    internal sealed class OwningStream : ReadOnlyWire
    {
        private Stream body;
        private TcpClient client;
        private Stream connection;

        public OwningStream(Stream body, TcpClient client, Stream connection)
        {
            this.body = body;
            this.client = client;
            this.connection = connection;
        }

        public override long Length
        {
            get
            {
                // Length is reported only for a seekable body or one with a known Content-Length.
                // A chunked or read-to-close body throws.
                if (!body.CanSeek && !(body is LimitedStream))
                    throw new NotSupportedException();
                return body.Length;
            }
        }

        public override int Read(byte[] destination, int offset, int count) => body.Read(destination, offset, count);

        /// <summary>
        /// An IOException while closing the TLS or network stream is ignored, so the socket is
        /// still closed afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    connection.Dispose();
                }
                catch (IOException)
                {
                }
                client.Close();
            }
            base.Dispose(disposing);
        }
    }

    // TLS 1.2/1.3 for older Windows versions, checked against the bundled root certificates
    public static class LegacyTls
    {
        /// <summary>
        /// Reads every PEM certificate from the "roots.pem" resource. It throws if the resource is
        /// absent or holds no certificates.
        /// </summary>
        private static List<X509Certificate> LoadRoots()
        {
            using (Stream pem = typeof(LegacyTls).Assembly.GetManifestResourceStream("roots.pem") ?? throw new InvalidOperationException("The HTTPS root certificates are missing."))
            {
                X509CertificateParser parser = new X509CertificateParser();
                List<X509Certificate> roots = new List<X509Certificate>();
                foreach (X509Certificate certificate in parser.ReadCertificates(pem))
                    roots.Add(certificate);
                if (roots.Count == 0)
                    throw new InvalidOperationException("The HTTPS root certificates are missing.");
                return roots;
            }
        }

        /// <summary>
        /// Runs the handshake on the network stream in blocking mode and returns the stream that
        /// encrypts writes and decrypts reads.
        /// </summary>
        public static Stream Connect(Stream network, string host)
        {
            TlsClientProtocol protocol = new TlsClientProtocol(network);
            protocol.Connect(new Client(host));
            return protocol.Stream;
        }

        /// <summary>
        /// Returns null when the chain is accepted, or otherwise a message describing the first
        /// problem found. The caller passes the current UTC time.
        /// </summary>
        public static string Check(IList<X509Certificate> chain, string host, DateTime now)
        {
            if (chain.Count == 0)
                return "The website sent no certificate.";

            X509Certificate leaf = chain[0];
            if (!Valid(leaf, now))
                return "The website's certificate has expired or isn't valid yet.";
            if (!NameMatches(leaf, host))
                return "The website's certificate is for another site, not " + host + ".";

            X509Certificate current = leaf;
            // At each level, the bundled roots are tried first, then the sent intermediates. For
            // example, with a chain of [leaf, intermediate], level 0 finds no root that signed the
            // leaf and moves to the intermediate, and at level 1 a root signed it, so null is
            // returned.
            for (int depth = 0; depth < 8; depth++)
            {
                foreach (X509Certificate root in Roots.Value)
                {
                    // A root counts only if its subject matches the issuer name, it is within its
                    // validity dates, and its key verifies current's signature.
                    if (root.SubjectDN.Equivalent(current.IssuerDN) && Valid(root, now) && SignedBy(current, root))
                        return null;
                }

                // Intermediates are searched only among the certificates after the leaf. Each one
                // must match the issuer name and verify the signature; a self-signed one that isn't
                // bundled is no issuer of its own.
                X509Certificate issuer = chain.Skip(1).FirstOrDefault(c => !c.Equals(current) && c.SubjectDN.Equivalent(current.IssuerDN) && SignedBy(current, c));
                if (issuer == null)
                    return "The website's certificate isn't from a trusted authority.";
                // GetBasicConstraints returns a negative value for a certificate that isn't a CA,
                // and such a certificate may not sign others.
                if (!Valid(issuer, now) || issuer.GetBasicConstraints() < 0)
                    return "The website's certificate chain is broken.";
                current = issuer;
            }
            // This is reached after eight levels, which allows at most eight intermediates above
            // the leaf.
            return "The website's certificate chain is too long.";
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        private static bool Valid(X509Certificate certificate, DateTime now) =>
            certificate.NotBefore <= now && now <= certificate.NotAfter;

        /// <summary>
        /// A signature or key error of the listed kinds means "not signed by this issuer". Any
        /// other exception propagates.
        /// </summary>
        private static bool SignedBy(X509Certificate certificate, X509Certificate issuer)
        {
            try
            {
                certificate.Verify(issuer.GetPublicKey());
                return true;
            }
            catch (Exception e) when (e is Org.BouncyCastle.Security.InvalidKeyException
                || e is Org.BouncyCastle.Security.SignatureException
                || e is Org.BouncyCastle.Security.Certificates.CertificateException
                || e is ArgumentException
                || e is InvalidOperationException)
            {
                return false;
            }
        }

        private static bool NameMatches(X509Certificate leaf, string host)
        {
            var names = leaf.GetSubjectAlternativeNames();
            if (names == null)
                return false;

            foreach (IList entry in names)
            {
                if (entry.Count >= 2 && entry[0] is int kind)
                {
                    string name = entry[1]?.ToString() ?? "";
                    // In subjectAltName, kind 2 is a DNS name and kind 7 an IP address, which
                    // BouncyCastle gives as "#" and the address bytes in hex. The subject common
                    // name is never consulted, so a certificate without SANs fails.
                    if (kind == 2 && DnsMatches(name, host))
                        return true;
                    // The host is compared as an address only when it parses as an IP literal, and
                    // then case is ignored in the hex digits.
                    if (kind == 7 && IsIpAddress(host) && name.Equals("#" + Hex.Of(IPAddress.Parse(host).GetAddressBytes()), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        private static bool DnsMatches(string pattern, string host)
        {
            pattern = pattern.TrimEnd('.').ToLowerInvariant();
            host = host.TrimEnd('.').ToLowerInvariant();
            if (!pattern.StartsWith("*."))
                return pattern == host;
            int dot = host.IndexOf('.');
            return dot > 0 && host.Substring(dot) == pattern.Substring(1);
        }

        private static bool IsIpAddress(string host)
        {
            IPAddress address;
            return IPAddress.TryParse(host, out address);
        }

        /// <summary>
        /// The roots are loaded once, on the first certificate check, and shared by all connections
        /// afterwards.
        /// </summary>
        private static readonly Lazy<List<X509Certificate>> Roots = new Lazy<List<X509Certificate>>(LoadRoots);

        /// <summary>
        /// Supplies the handshake settings for one connection and checks the server's certificates
        /// against the host it was created for.
        /// </summary>
        private sealed class Client : DefaultTlsClient
        {
            private string host;

            /// <summary>
            /// BouncyCastle's own crypto does the TLS work, with fresh randomness for each
            /// connection.
            /// </summary>
            public Client(string host)
                : base(new Org.BouncyCastle.Tls.Crypto.Impl.BC.BcTlsCrypto(new Org.BouncyCastle.Security.SecureRandom()))
            {
                this.host = host;
            }

            /// <summary>
            /// Offers TLS 1.3 and TLS 1.2 only.
            /// </summary>
            protected override ProtocolVersion[] GetSupportedVersions() =>
                ProtocolVersion.TLSv13.DownTo(ProtocolVersion.TLSv12);

            /// <summary>
            /// BouncyCastle's default suites are TLS 1.2 ones only; a server that picks TLS 1.3
            /// needs one of its own suites offered as well.
            /// </summary>
            protected override int[] GetSupportedCipherSuites() =>
                new[] { CipherSuite.TLS_AES_128_GCM_SHA256, CipherSuite.TLS_AES_256_GCM_SHA384, CipherSuite.TLS_CHACHA20_POLY1305_SHA256 }
                    .Concat(base.GetSupportedCipherSuites()).ToArray();

            /// <summary>
            /// The server name is sent only for a host name. For an IP literal, null means no
            /// server name extension is sent.
            /// </summary>
            protected override IList GetSniServerNames()
            {
                if (!IsIpAddress(host))
                    return new ArrayList { new ServerName(NameType.host_name, Encoding.ASCII.GetBytes(host)) };
                return null;
            }

            /// <summary>
            /// Each handshake gets a checker that is bound to the host being connected to.
            /// </summary>
            public override TlsAuthentication GetAuthentication() => new Authentication(host);
        }

        private sealed class Authentication : TlsAuthentication
        {
            private string host;

            public Authentication(string host)
            {
                this.host = host;
            }

            /// <summary>
            /// Each TLS certificate's encoded form is parsed back into an X509Certificate, keeping
            /// the server's order, with the leaf first.
            /// </summary>
            public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
            {
                X509CertificateParser parser = new X509CertificateParser();
                List<X509Certificate> chain = serverCertificate.Certificate.GetCertificateList()
                    .Select((TlsCertificate c) => parser.ReadCertificate(c.GetEncoded()))
                    .ToList();
                string problem = Check(chain, host, DateTime.UtcNow);
                if (problem != null)
                    throw new TlsFatalAlert(AlertDescription.bad_certificate, new IOException(problem));
            }

            /// <summary>
            /// Returning null means no client certificate is sent when the server asks for one.
            /// </summary>
            public TlsCredentials GetClientCredentials(CertificateRequest certificateRequest) => null;
        }
    }
}

namespace System.Net.Http.Json
{
    public static class JsonContent
    {
        /// <summary>
        /// The value is serialized to bytes up front, so the content's length is known before
        /// sending. Without a media type, the content is labelled application/json with the utf-8
        /// charset.
        /// </summary>
        public static ByteArrayContent Create<T>(T value, MediaTypeHeaderValue mediaType = null, JsonSerializerOptions options = null)
        {
            ByteArrayContent content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(value, options ?? JsonSerializerOptions.WebDefaults));
            content.Headers.ContentType = mediaType ?? new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            return content;
        }
    }

    public static class HttpClientJsonExtensions
    {
        /// <summary>
        /// The token covers only the GET. The body is read with no cancellation.
        /// EnsureSuccessStatusCode throws for a status outside 2xx, and the using block disposes
        /// the response after the body is read.
        /// </summary>
        public static async Task<T> GetFromJsonAsync<T>(this HttpClient client, string uri, CancellationToken token = default(CancellationToken))
        {
            using (HttpResponseMessage response = (await client.GetAsync(uri, token)).EnsureSuccessStatusCode())
                return await response.Content.ReadFromJsonAsync<T>(default(CancellationToken));
        }

        public static async Task<T> GetFromJsonAsync<T>(this HttpClient client, string uri, JsonSerializerOptions options, CancellationToken token = default(CancellationToken))
        {
            using (HttpResponseMessage response = (await client.GetAsync(uri, token)).EnsureSuccessStatusCode())
                return await response.Content.ReadFromJsonAsync<T>(options, default(CancellationToken));
        }

        public static async Task<T> GetFromJsonAsync<T>(this HttpClient client, Uri uri, CancellationToken token = default(CancellationToken))
        {
            using (HttpResponseMessage response = (await client.GetAsync(uri, token)).EnsureSuccessStatusCode())
                return await response.Content.ReadFromJsonAsync<T>(default(CancellationToken));
        }

        /// <summary>
        /// The JSON is serialized with default options and posted. The returned task is the
        /// PostAsync task itself, not awaited here.
        /// </summary>
        public static Task<HttpResponseMessage> PostAsJsonAsync<T>(this HttpClient client, string uri, T value, CancellationToken token = default(CancellationToken))
        {
            return client.PostAsync(uri, JsonContent.Create(value, null, null), token);
        }

        public static Task<HttpResponseMessage> PostAsJsonAsync<T>(this HttpClient client, Uri uri, T value, CancellationToken token = default(CancellationToken))
        {
            return client.PostAsync(uri, JsonContent.Create(value, null, null), token);
        }

        public static Task<HttpResponseMessage> PostAsJsonAsync<T>(this HttpClient client, string uri, T value, JsonSerializerOptions options, CancellationToken token = default(CancellationToken))
        {
            // The same as the other overloads, but the given serializer options shape the JSON
            // body.
            return client.PostAsync(uri, JsonContent.Create(value, null, options), token);
        }
    }
}
