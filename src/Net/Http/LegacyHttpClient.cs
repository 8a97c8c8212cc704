/*
 * Implements a small subset of the System.Net.Http client API on top of HttpWire.Exchange.
 * HttpClient.SendAsync runs each request on a worker task under one linked cancellation source
 * that also enforces Timeout. It calls Exchange once per redirect hop and changes the caller's
 * HttpRequestMessage in place as redirects are followed. Each content type produces its body
 * through Bytes, which request sending, the default OpenRead and the ReadAs methods all build on.
 * The content types differ only in how they produce those bytes and which Content-Type they set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Http
{
    /// <summary>
    /// Carries the response status when raised by EnsureSuccessStatusCode; StatusCode stays null
    /// when the exception is built without it.
    /// </summary>
    public class HttpRequestException : Exception
    {
        public HttpRequestException() { }
        public HttpRequestException(string message) : base(message) { }
        public HttpRequestException(string message, Exception inner) : base(message, inner) { }
        public HttpStatusCode? StatusCode { get; init; }
    }

    public sealed class HttpMethod
    {
        /// <summary>
        /// Method names are upper-cased with the invariant culture, so new HttpMethod("get") equals
        /// HttpMethod.Get and hashes the same.
        /// </summary>
        public HttpMethod(string method) => Method = method.ToUpperInvariant();
        public string Method { get; }
        public static HttpMethod Get { get; } = new HttpMethod("GET");
        public static HttpMethod Post { get; } = new HttpMethod("POST");
        public static HttpMethod Put { get; } = new HttpMethod("PUT");
        public static HttpMethod Delete { get; } = new HttpMethod("DELETE");
        public static HttpMethod Head { get; } = new HttpMethod("HEAD");
        public override string ToString() => Method;
        public override bool Equals(object obj) => obj is HttpMethod m && m.Method == Method;
        public override int GetHashCode() => Method.GetHashCode();
    }

    /// <summary>Send-side message, HttpClientHandler-style.</summary>
    public class HttpRequestMessage : IDisposable
    {
        public HttpRequestMessage(HttpMethod method, Uri requestUri)
        {
            Method = method;
            RequestUri = requestUri;
            Headers = new HttpRequestHeaders();
        }
        /// <summary>
        /// The string is parsed as relative or absolute; a relative one is resolved against
        /// HttpClient.BaseAddress in Exchange.
        /// </summary>
        public HttpRequestMessage(HttpMethod method, string requestUri)
            : this(method, new Uri(requestUri, UriKind.RelativeOrAbsolute)) { }
        /// <summary>
        /// Leaves RequestUri null, so it has to be set before the message is sent.
        /// </summary>
        public HttpRequestMessage() : this(HttpMethod.Get, (Uri)null) { }

        public HttpMethod Method { get; set; }
        public Uri RequestUri { get; set; }
        public HttpRequestHeaders Headers { get; }
        public HttpContent Content { get; set; }
        /// <summary>
        /// Disposing the request disposes its body content, if there is one.
        /// </summary>
        public void Dispose() => Content?.Dispose();
    }

    /// <summary>Answer to an HTTP request.</summary>
    public class HttpResponseMessage : IDisposable
    {
        public HttpStatusCode StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public HttpRequestMessage RequestMessage { get; set; }
        public HttpResponseHeaders Headers { get; } = new HttpResponseHeaders();
        /// <summary>
        /// Starts as an empty body so reading or disposing a response that never received one still
        /// works.
        /// </summary>
        public HttpContent Content { get; set; } = new ByteArrayContent(new byte[0]);
        /// <summary>
        /// Any 2xx code counts, e.g. 204 is success while 301 and 404 are not.
        /// </summary>
        public bool IsSuccessStatusCode => (int)StatusCode >= 200 && (int)StatusCode <= 299;

        public HttpResponseMessage EnsureSuccessStatusCode()
        {
            // The thrown exception carries the status code so callers can branch on it without
            // parsing the message.
            if (!IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"Response status code does not indicate success: {(int)StatusCode} ({ReasonPhrase}).")
                    { StatusCode = StatusCode };
            return this;
        }

        public void Dispose() => Content.Dispose();
    }

    public abstract class HttpContent : IDisposable
    {
        public HttpContentHeaders Headers { get; } = new HttpContentHeaders();

        internal abstract byte[] Bytes();
        /// <summary>
        /// The default stream is a read-only view over the whole body; WireContent overrides this
        /// to hand out the live stream.
        /// </summary>
        internal virtual Stream OpenRead() => new MemoryStream(Bytes(), writable: false);

        /// <summary>
        /// Each reader runs Bytes on a worker task; the overloads taking a token forward to the
        /// tokenless ones.
        /// </summary>
        public Task<byte[]> ReadAsByteArrayAsync() => TaskEx.Run(() => Bytes());
        public Task<byte[]> ReadAsByteArrayAsync(CancellationToken cancellationToken) => ReadAsByteArrayAsync();
        public Task<Stream> ReadAsStreamAsync() => TaskEx.Run(() => OpenRead());
        public Task<Stream> ReadAsStreamAsync(CancellationToken cancellationToken) => ReadAsStreamAsync();
        public Task<string> ReadAsStringAsync() => TaskEx.Run(() => Decode(Bytes()));
        public Task<string> ReadAsStringAsync(CancellationToken cancellationToken) => ReadAsStringAsync();

        /// <summary>
        /// Chooses the decoder from the Content-Type charset, with quotes trimmed so
        /// charset="utf-8" works; a missing, empty or unknown charset falls back to UTF-8.
        /// </summary>
        internal string Decode(byte[] bytes)
        {
            Encoding encoding;
            try
            {
                string charset = Headers.ContentType?.CharSet;
                encoding = charset != null && charset.Length > 0
                    ? Encoding.GetEncoding(charset.Trim('"')) : new UTF8Encoding(false);
            }
            catch (ArgumentException)
            {
                encoding = new UTF8Encoding(false);
            }
            var text = encoding.GetString(bytes);
            // A leading byte-order mark survives decoding as U+FEFF and is dropped here so callers
            // get the text alone.
            return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
        }

        public virtual void Dispose() { }
    }

    public class ByteArrayContent : HttpContent
    {
        readonly byte[] bytes;
        public ByteArrayContent(byte[] content)
        {
            // Keeps the caller's array itself, so later changes to that array show in the body.
            bytes = content ?? throw new ArgumentNullException(nameof(content));
        }
        public ByteArrayContent(byte[] content, int offset, int count)
        {
            // This overload copies count bytes starting at offset into an array of its own.
            bytes = new byte[count];
            Buffer.BlockCopy(content, offset, bytes, 0, count);
        }
        internal override byte[] Bytes() => bytes;
    }

    public class StringContent : ByteArrayContent
    {
        public StringContent(string content) : this(content, Encoding.UTF8, "text/plain") { }
        public StringContent(string content, Encoding encoding) : this(content, encoding, "text/plain") { }
        /// <summary>
        /// A null encoding means UTF-8 both for the bytes and for the charset parameter, whose
        /// value is the encoding's WebName, e.g. utf-8.
        /// </summary>
        public StringContent(string content, Encoding encoding, string mediaType)
            : base((encoding ?? Encoding.UTF8).GetBytes(content))
        {
            Headers.ContentType = new MediaTypeHeaderValue(mediaType ?? "text/plain")
            {
                CharSet = (encoding ?? Encoding.UTF8).WebName,
            };
        }
    }

    /// <summary>Body already in flight on the wire; read once as a stream, once as buffered bytes.</summary>
    internal sealed class WireContent : HttpContent
    {
        readonly Stream body;
        /// <summary>
        /// read caches the buffered body; streamed records that the live stream was handed out,
        /// after which buffering is refused.
        /// </summary>
        byte[] read;
        bool streamed;
        public WireContent(Stream body) => this.body = body;

        /// <summary>
        /// The first call copies the rest of the wire stream into memory, closes it and caches the
        /// bytes; later calls return that cache.
        /// </summary>
        internal override byte[] Bytes()
        {
            if (read != null)
                return read;
            // Once OpenRead has given the body stream away, part of it may already be consumed, so
            // a buffered copy can't be complete.
            if (streamed)
                throw new InvalidOperationException("The response body was already read as a stream.");
            using (var memory = new MemoryStream())
            {
                body.CopyTo(memory);
                body.Dispose();
                return read = memory.ToArray();
            }
        }

        /// <summary>
        /// After buffering, each caller gets a fresh read-only stream over the cache; before that,
        /// the one live body stream is returned, the same object on every call.
        /// </summary>
        internal override Stream OpenRead()
        {
            if (read != null)
                return new MemoryStream(read, writable: false);
            streamed = true;
            return body;
        }

        public override void Dispose() => body.Dispose();
    }

    public class StreamContent : HttpContent
    {
        Stream content;
        byte[] read;
        public StreamContent(Stream content) => this.content = content;

        /// <summary>
        /// Copies from the stream's current position once and caches the result; the inherited
        /// OpenRead builds on this, so the source is read only once.
        /// </summary>
        internal override byte[] Bytes()
        {
            if (read != null) return read;
            using (var ms = new MemoryStream())
            {
                content.CopyTo(ms);
                return read = ms.ToArray();
            }
        }

        public override void Dispose() => content.Dispose();
    }

    public class MultipartFormDataContent : HttpContent
    {
        /// <summary>
        /// The boundary is a fixed prefix plus the 32 hex digits of a new GUID, so each instance
        /// has its own.
        /// </summary>
        readonly string boundary = "WelmeVo" + Guid.NewGuid().ToString("N");
        readonly List<(HttpContent Content, string Name, string FileName)> parts
            = new List<(HttpContent, string, string)>();

        public MultipartFormDataContent()
        {
            Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data")
            {
                Parameters = { new NameValueHeaderValue("boundary", boundary) },
            };
        }

        public void Add(HttpContent content, string name) => parts.Add((content, name, null));
        public void Add(HttpContent content, string name, string fileName) => parts.Add((content, name, fileName));

        /// <summary>
        /// The body is rebuilt on each call: for each part a boundary line, a Content-Disposition
        /// line with the name and optional filename inserted as given, the part's Content-Type if
        /// set, a blank line, the part bytes and CRLF; a closing --boundary-- line ends it, and
        /// with no parts only that line is produced.
        /// </summary>
        internal override byte[] Bytes()
        {
            using (var stream = new MemoryStream())
            {
                void Write(string text) { byte[] b = Encoding.UTF8.GetBytes(text); stream.Write(b, 0, b.Length); }
                foreach (var part in parts)
                {
                    Write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + part.Name + "\""
                          + (part.FileName != null ? "; filename=\"" + part.FileName + "\"" : "") + "\r\n");
                    if (part.Content.Headers.ContentType != null)
                        Write($"Content-Type: {part.Content.Headers.ContentType}\r\n");
                    Write("\r\n");
                    byte[] body = part.Content.Bytes();
                    stream.Write(body, 0, body.Length);
                    Write("\r\n");
                }
                Write("--" + boundary + "--\r\n");
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Disposes every added part along with the form.
        /// </summary>
        public override void Dispose()
        {
            foreach (var part in parts)
                part.Content.Dispose();
        }
    }

    public class FormUrlEncodedContent : ByteArrayContent
    {
        /// <summary>
        /// Keys and values are percent-escaped with EscapeDataString and a null value becomes
        /// empty, e.g. ("a b","1") and ("c",null) give a%20b=1&amp;c=, which is pure ASCII.
        /// </summary>
        public FormUrlEncodedContent(IEnumerable<KeyValuePair<string, string>> pairs)
            : base(Encoding.ASCII.GetBytes(string.Join("&",
                pairs.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")).ToArray())))
        {
            Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        }
    }

    /// <summary>
    /// Holds nothing to release; HttpClient only reads AllowAutoRedirect from the HttpClientHandler
    /// subtype.
    /// </summary>
    public class HttpMessageHandler : IDisposable
    {
        public void Dispose() { }
    }

    public class HttpClientHandler : HttpMessageHandler
    {
        /// <summary>
        /// Read on every hop in SendAsync; false makes the 3xx response itself the result.
        /// </summary>
        public bool AllowAutoRedirect { get; set; } = true;
    }

    /// <summary>
    /// Chooses whether Exchange returns after the whole answer or after its headers, which is also
    /// the point from which cancelling stops reaching the socket.
    /// </summary>
    public enum HttpCompletionOption
    {
        ResponseContentRead,
        ResponseHeadersRead,
    }

    /// <summary>
    /// Sends each request over a connection of its own through HttpWire.Exchange, on a worker
    /// task. Cancelling the token, or running past Timeout, closes that connection.
    /// </summary>
    public class HttpClient : IDisposable
    {
        /// <summary>
        /// Used only for its AllowAutoRedirect setting and for Dispose.
        /// </summary>
        readonly HttpMessageHandler handler;

        public HttpClient() : this(new HttpClientHandler()) { }
        public HttpClient(HttpMessageHandler handler) => this.handler = handler;

        /// <summary>
        /// One budget for the whole SendAsync call, redirects included, since the linked source is
        /// armed once before the first hop.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);
        /// <summary>
        /// Passed to HttpWire.Exchange on every request together with the request's own headers.
        /// </summary>
        public HttpRequestHeaders DefaultRequestHeaders { get; } = new HttpRequestHeaders();
        /// <summary>
        /// Needed only when a request URI is relative; Exchange throws without it.
        /// </summary>
        public Uri BaseAddress { get; set; }

        public Task<HttpResponseMessage> GetAsync(string requestUri, CancellationToken token = default) =>
            GetAsync(requestUri, HttpCompletionOption.ResponseContentRead, token);
        public Task<HttpResponseMessage> GetAsync(Uri requestUri, CancellationToken token = default) =>
            SendAsync(new HttpRequestMessage(HttpMethod.Get, requestUri), HttpCompletionOption.ResponseContentRead, token);
        public Task<HttpResponseMessage> GetAsync(string requestUri, HttpCompletionOption option, CancellationToken token = default) =>
            SendAsync(new HttpRequestMessage(HttpMethod.Get, requestUri), option, token);
        public Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, CancellationToken token = default) =>
            SendAsync(new HttpRequestMessage(HttpMethod.Post, requestUri) { Content = content }, HttpCompletionOption.ResponseContentRead, token);
        public Task<HttpResponseMessage> PostAsync(Uri requestUri, HttpContent content, CancellationToken token = default) =>
            SendAsync(new HttpRequestMessage(HttpMethod.Post, requestUri) { Content = content }, HttpCompletionOption.ResponseContentRead, token);

        /// <summary>
        /// If token is already cancelled the worker task never starts; otherwise the caller's
        /// request ends up holding the last URI and method used.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            HttpCompletionOption option = HttpCompletionOption.ResponseContentRead, CancellationToken token = default) =>
            TaskEx.Run(() =>
            {
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    linked.CancelAfter(Timeout);
                    // A 301/302/303/307/308 with a Location is followed (up to 50 times) unless the
                    // handler turns that off. A 303 goes on with a GET without a body (a HEAD stays
                    // a HEAD), a 301/302 does so only for a POST; the others repeat the request as
                    // it was.
                    for (int hops = 0; ; hops++)
                    {
                        var response = Exchange(request, option, linked);
                        int code = (int)response.StatusCode;
                        var location = response.Headers.Location;
                        // Example: once hops reaches 50, the 51st answer is returned even if it is
                        // another redirect.
                        if (hops == 50 || location == null || (handler as HttpClientHandler)?.AllowAutoRedirect == false
                            || !(code == 301 || code == 302 || code == 303 || code == 307 || code == 308))
                            return response;
                        // The redirect's body is dropped unread, and disposing releases its
                        // content before the next hop.
                        response.Dispose();
                        // Location may be relative and is resolved against the URI just requested;
                        // the right side is evaluated before RequestUri is overwritten, and
                        // RequestMessage is this same request.
                        request.RequestUri = new Uri(response.RequestMessage.RequestUri, location);
                        if (code == 303 ? request.Method.Method != "HEAD" : (code == 301 || code == 302) && request.Method.Method == "POST")
                        {
                            request.Method = HttpMethod.Get;
                            request.Content = null;
                        }
                    }
                }
            }, token);

        HttpResponseMessage Exchange(HttpRequestMessage request, HttpCompletionOption option, CancellationTokenSource linked)
        {
            // A relative URI is resolved against BaseAddress and stored back, so later hops
            // already see an absolute one.
            if (!request.RequestUri.IsAbsoluteUri)
                request.RequestUri = new Uri(BaseAddress ?? throw new InvalidOperationException("A relative address needs a BaseAddress."), request.RequestUri);
            // A default registration disposes as a no-op, which covers the case where the socket
            // callback never ran.
            var closing = default(CancellationTokenRegistration);
            try
            {
                // The socket is closed when the token fires, so a blocked connect or read ends.
                // Once the answer is back (its headers only, for ResponseHeadersRead), cancelling
                // no longer touches it.
                var response = HttpWire.Exchange(request.RequestUri, request.Method, request.Content?.Bytes(), request.Content?.Headers,
                    DefaultRequestHeaders, request.Headers, option, socket => closing = linked.Token.Register(socket.Close), linked.Token);
                // Links the response to its request so SendAsync can resolve a Location against
                // the URI that produced it.
                response.RequestMessage = request;
                return response;
            }
            catch (Exception e) when (linked.IsCancellationRequested && !(e is OperationCanceledException))
            {
                throw new OperationCanceledException("The request was canceled or ran past its Timeout.", e, linked.Token);
            }
            finally
            {
                // Removes the close-on-cancel hook so a later timeout or cancellation can't close
                // a socket whose answer is already back.
                closing.Dispose();
            }
        }

        /// <summary>
        /// Only the handler is disposed; the client holds no connections between requests.
        /// </summary>
        public void Dispose() => handler.Dispose();
    }
}
