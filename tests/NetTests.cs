/*
 * Runs the HTTP, JSON, TLS and WebSocket clients against small servers on the loopback interface.
 * Http and WebSocket are the server handlers: each is handed a connection's stream, reads the
 * request head and picks its answer by path. With a chain and key, the server side runs over TLS.
 * ReadFrame and WriteFrame hold the WebSocket framing used by the server handler. The HTTPS tests
 * issue leaf certificates from a test CA with one shared key. One test also starts the openssl
 * command-line server to check a TLS 1.3 handshake.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;
using static Tests.Run;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Tests;

public class NetTests
{
    /// <summary>
    /// Body of the last /echo request, served back by /last. It is static so that it outlives one
    /// connection and links a POST to a later GET.
    /// </summary>
    static string lastJson = "";

    /// <summary>The HTTP server of these tests: each path gives one kind of answer.</summary>
    static void Http(Stream stream)
    {
        var head = Loopback.ReadHead(stream);
        // The request line is "METHOD /path HTTP/1.1", so the second space-separated piece is the
        // path.
        var path = head.Split(' ')[1];
        // The body is read by Content-Length, taken as 0 when the header is absent.
        var body = Encoding.UTF8.GetString(Loopback.ReadExactly(stream, int.Parse(Loopback.Header(head, "Content-Length") ?? "0")));
        // /silent never answers. It drains the connection until the client closes, so only the
        // client's timeout or token can end the request.
        if (path == "/silent")
        {
            while (stream.ReadByte() >= 0) { }
            return;
        }
        if (path == "/echo") lastJson = body;
        // The echo holds the request head and body together, so tests can check the exact headers
        // and bytes the client sent.
        var echo = Encoding.GetEncoding(28591).GetString(Encoding.UTF8.GetBytes(head + body));
        // /chunked has a chunk extension (;x=y) that the client must skip. /close sends no length,
        // so its body ends when the connection closes. /empty claims 10 bytes on a 204, which has
        // no body. /moved/302 answers with status 302, because Substring(7) cuts off the 7
        // characters of "/moved/".
        Loopback.Write(stream, path switch
        {
            "/length" => "HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\nhello",
            "/chunked" => "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n6;x=y\r\n world\r\n0\r\n\r\n",
            "/close" => "HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=iso-8859-1\r\n\r\ncaf\u00e9 until close",
            "/empty" => "HTTP/1.1 204 No Content\r\nContent-Length: 10\r\n\r\n",
            "/redirect" => "HTTP/1.1 302 Found\r\nLocation: /length\r\nContent-Length: 0\r\n\r\n",
            "/echo" => $"HTTP/1.1 200 OK\r\nContent-Length: {echo.Length}\r\n\r\n{echo}",
            "/last" => $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {lastJson.Length}\r\n\r\n{lastJson}",
            _ when path.StartsWith("/moved/") => $"HTTP/1.1 {path.Substring(7)} Moved\r\nLocation: /echo\r\nContent-Length: 0\r\n\r\n",
            _ => "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n",
        });
    }

    [Test]
    public async Task HttpClientReadsEveryKindOfAnswer()
    {
        using var server = new Loopback(Http);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.Port}/") };
        // A default header that the request below replaces, using a name with different case.
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-Kind", "default");
        Assert.That(await (await http.GetAsync("/length")).Content.ReadAsStringAsync(), Is.EqualTo("hello"));
        Assert.That(await (await http.GetAsync("/chunked")).Content.ReadAsStringAsync(), Is.EqualTo("hello world"));
        Assert.That(await (await http.GetAsync("/close")).Content.ReadAsStringAsync(), Is.EqualTo("caf\u00e9 until close"));
        // ResponseHeadersRead returns before the chunked body is read, so the stream path has to
        // decode it too.
        var streamed = await http.GetAsync("/chunked", HttpCompletionOption.ResponseHeadersRead);
        using (var reader = new StreamReader(await streamed.Content.ReadAsStreamAsync()))
            Assert.That(reader.ReadToEnd(), Is.EqualTo("hello world"));

        // piñg is 4 characters but 5 UTF-8 bytes, since ñ takes two. That is where the
        // Content-Length: 5 checked below comes from.
        var request = new HttpRequestMessage(HttpMethod.Post, "/echo") { Content = new StringContent("pi\u00f1g", Encoding.UTF8, "text/x-test") };
        request.Headers.TryAddWithoutValidation("x-kind", "own");
        request.Headers.Add("Accept", new[] { "application/json", "text/plain" });
        request.Content.Headers.Add("Content-Language", "de");
        var echo = await (await http.SendAsync(request)).Content.ReadAsStringAsync();
        Assert.That(echo, Does.StartWith("POST /echo HTTP/1.1\r\n").And.EndWith("\r\n\r\npi\u00f1g"));
        // Checks that the request's x-kind replaced the default X-Kind, header names being
        // compared without case, and that the client's own User-Agent was sent.
        Assert.That(echo, Does.Contain("x-kind: own\r\n").And.Not.Contain("default").And.Contain("User-Agent: WelmeVo\r\n"));
        // Each Accept value goes on its own line, in the order given.
        Assert.That(echo, Does.Contain("Accept: application/json\r\nAccept: text/plain\r\n"));
        Assert.That(echo, Does.Contain("Content-Type: text/x-test; charset=utf-8\r\nContent-Language: de\r\nContent-Length: 5\r\n"));
        // The space becomes %20 and & becomes %26, so the body a%20b=c%26d is 11 bytes.
        var form = await http.PostAsync("/echo", new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("a b", "c&d") }));
        Assert.That(await form.Content.ReadAsStringAsync(), Does.EndWith("application/x-www-form-urlencoded\r\nContent-Length: 11\r\n\r\na%20b=c%26d"));

        var parts = new MultipartFormDataContent();
        parts.Add(new StringContent("v"), "field");
        parts.Add(new StreamContent(new MemoryStream([65])), "file", "a.bin");
        // \1 ties every delimiter to the boundary named in Content-Type. The stream part has a
        // filename and no Content-Type line, and its one byte 65 reads back as A.
        Assert.That(await (await http.PostAsync("/echo", parts)).Content.ReadAsStringAsync(), Does.Match(
            "(?s)Content-Type: multipart/form-data; boundary=(WelmeVo\\w+)\r\n.*\r\n\r\n--\\1\r\nContent-Disposition: form-data; name=\"field\"\r\n" +
            "Content-Type: text/plain; charset=utf-8\r\n\r\nv\r\n--\\1\r\nContent-Disposition: form-data; name=\"file\"; filename=\"a.bin\"\r\n\r\nA\r\n--\\1--\r\n$"));

        // A HEAD answer carries the GET's Content-Length but no body bytes.
        var head = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, "/length"));
        Assert.That(head.Content.Headers.ContentLength, Is.EqualTo(5));
        Assert.That(await head.Content.ReadAsByteArrayAsync(), Is.Empty);
        // The 204's Content-Length of 10 is expected to be ignored; otherwise the read would wait
        // for bytes that never come.
        var empty = await http.GetAsync("/empty");
        Assert.That(empty.StatusCode, Is.EqualTo(HttpStatusCode.NoContent));
        Assert.That(await empty.Content.ReadAsByteArrayAsync(), Is.Empty);

        // RequestMessage is the request that got the final answer, so its path shows the redirect
        // was followed.
        var followed = await http.GetAsync("/redirect");
        Assert.That(await followed.Content.ReadAsStringAsync(), Is.EqualTo("hello"));
        Assert.That(followed.RequestMessage.RequestUri.AbsolutePath, Is.EqualTo("/length"));
        // With redirects off, the 302 is returned as is, and Location keeps its relative form.
        using var stay = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var redirect = await stay.GetAsync($"http://127.0.0.1:{server.Port}/redirect");
        Assert.That(redirect.StatusCode, Is.EqualTo(HttpStatusCode.Found));
        Assert.That(redirect.Headers.Location.OriginalString, Is.EqualTo("/length"));
        // A 301/302 turns only a POST into a GET without its body, a 303 every method but HEAD; 307 keeps the request.
        foreach (var (method, code, kept) in new[] { ("PUT", 302, true), ("HEAD", 302, true), ("POST", 301, false), ("DELETE", 303, false), ("HEAD", 303, true), ("POST", 307, true) })
        {
            // Every request carries a body, so the echo shows whether it was kept. /moved/{code}
            // answers with that status and points at /echo.
            var moved = await http.SendAsync(new HttpRequestMessage(new HttpMethod(method), $"/moved/{code}") { Content = new StringContent("body") });
            Assert.That(moved.RequestMessage.Method.Method, Is.EqualTo(kept ? method : "GET"), $"{method} {code}");
            // HEAD gets no body back, so for HEAD only the method is checked.
            if (method != "HEAD")
                Assert.That(await moved.Content.ReadAsStringAsync(), Does.StartWith((kept ? method : "GET") + " /echo ").And.EndWith(kept ? "\r\n\r\nbody" : "\r\n\r\n"));
        }

        // The 404 is returned, not thrown. EnsureSuccessStatusCode throws, with the code attached.
        var missing = await http.GetAsync("/missing");
        var error = Assert.Throws<HttpRequestException>(() => missing.EnsureSuccessStatusCode());
        Assert.That(error.StatusCode, Is.EqualTo(HttpStatusCode.NotFound));
    }

    [Test]
    public async Task HttpClientGivesUpOnASilentServer()
    {
        using var server = new Loopback(Http);
        var silent = $"http://127.0.0.1:{server.Port}/silent";
        // The 200 ms Timeout should end the request. WaitAsync(10 s) stops a hung client from
        // stalling the run, and a hang would show as TimeoutException and fail the check.
        using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(200) };
        Assert.That(await Caught(() => http.GetAsync(silent).WaitAsync(TimeSpan.FromSeconds(10))), Is.InstanceOf<OperationCanceledException>());
        // This client has no short timeout, so only the token canceled after 200 ms can end the
        // request.
        using var patient = new HttpClient();
        Assert.That(await Caught(() => patient.GetAsync(silent, CancelSource.After(200).Token).WaitAsync(TimeSpan.FromSeconds(10))),
            Is.InstanceOf<OperationCanceledException>());
    }

    /// <summary>
    /// PascalCase properties, so the test can see the JSON names come out camel-cased.
    /// </summary>
    class Player
    {
        public string UserName { get; set; } = "";
        public int Level { get; set; }
    }

    [Test]
    public async Task JsonGoesOutCamelCasedAndComesBack()
    {
        using var server = new Loopback(Http);
        using var http = new HttpClient();
        var address = $"http://127.0.0.1:{server.Port}/";
        // /echo stores the JSON body in lastJson, which the next assertions read directly.
        var sent = await http.PostAsJsonAsync(address + "echo", new Player { UserName = "ana", Level = 3 });
        Assert.That(await sent.Content.ReadAsStringAsync(), Does.Contain("Content-Type: application/json; charset=utf-8"));
        Assert.That(lastJson, Is.EqualTo("{\"userName\":\"ana\",\"level\":3}"));
        // /last sends that body back with a JSON content type, to be read back into a Player.
        var back = await http.GetFromJsonAsync<Player>(address + "last");
        Assert.That((back.UserName, back.Level), Is.EqualTo(("ana", 3)));
    }

    /// <summary>
    /// One leaf key for every test certificate, so a server holding LeafKey.Private matches any
    /// Leaf(). OtherKey signs the certificates that must not be trusted.
    /// </summary>
    static readonly Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair LeafKey = Certificates.NewKey(), OtherKey = Certificates.NewKey();

    /// <summary>
    /// days sets the validity, and a negative value gives a certificate that has already expired.
    /// name is both the subject and the host name the certificate is issued for.
    /// </summary>
    static X509Certificate Leaf(int days = 30, string name = "localhost") =>
        Certificates.Issue(name, LeafKey.Public, Certificates.TestCa, Certificates.TestCaKey, days: days, names: name);

    [Test]
    public async Task HttpsTrustsOnlyValidCertificatesFromTheBundledRoots()
    {
        // Serves one HTTPS request with the given chain and returns the response body.
        async Task<string> Get(X509Certificate[] chain)
        {
            using var server = new Loopback(Http, chain, LeafKey.Private);
            using var http = new HttpClient();
            return await (await http.GetAsync($"https://localhost:{server.Port}/length")).Content.ReadAsStringAsync();
        }
        // Looks through the inner exceptions for the user-facing message. It falls back to the
        // full error text, or "no error", so a failed assertion shows what happened.
        async Task<string> Refused(X509Certificate[] chain)
        {
            var error = await Caught(() => Get(chain));
            for (var e = error; e != null; e = e.InnerException)
                if (e.Message.StartsWith("The website")) return e.Message;
            return error?.ToString() ?? "no error";
        }

        Assert.That(await Get([Leaf()]), Is.EqualTo("hello"));
        Assert.That(await Refused([Leaf(days: -1)]), Is.EqualTo("The website's certificate has expired or isn't valid yet."));
        Assert.That(await Refused([Leaf(name: "other.test")]), Is.EqualTo("The website's certificate is for another site, not localhost."));
        // TLS 1.3, against openssl's own server.
        var leaf = Path.GetTempFileName();
        var key = Path.GetTempFileName();
        using (var pem = File.CreateText(leaf)) new Org.BouncyCastle.OpenSsl.PemWriter(pem).WriteObject(Leaf());
        using (var pem = File.CreateText(key)) new Org.BouncyCastle.OpenSsl.PemWriter(pem).WriteObject(LeafKey.Private);
        var port = Loopback.FreePort();
        // -www makes the server answer a GET with a status page that names the protocol used, and
        // -tls1_3 allows only TLS 1.3.
        var openssl = Process.Start(new ProcessStartInfo("openssl", $"s_server -accept {port} -cert {leaf} -key {key} -tls1_3 -www")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        try
        {
            // Reads the server's output until it prints ACCEPT, so the request doesn't race the
            // startup.
            while (openssl.StandardOutput.ReadLine() is { } line && line != "ACCEPT") { }
            using var http = new HttpClient();
            Assert.That(await (await http.GetAsync($"https://localhost:{port}/")).Content.ReadAsStringAsync(), Does.Contain("New, TLSv1.3,"));
        }
        finally
        {
            // The server is killed even when the assertion fails; otherwise it would keep its
            // port.
            openssl.Kill();
        }
        // A self-signed CA outside the bundled roots: the chain it signs is well formed but
        // untrusted.
        var stranger = Certificates.Issue("Stranger CA", OtherKey.Public, null, OtherKey.Private, ca: true);
        Assert.That(await Refused([Certificates.Issue("localhost", LeafKey.Public, stranger, OtherKey.Private, names: "localhost")]),
            Is.EqualTo("The website's certificate isn't from a trusted authority."));
    }

    [Test]
    public void CertificateRulesCoverWildcardsAddressesAndChains()
    {
        // One time for every check, so validity never differs between them.
        var now = DateTime.UtcNow;
        var wildcard = Certificates.Issue("wild", LeafKey.Public, Certificates.TestCa, Certificates.TestCaKey, names: "*.example.test");
        // The wildcard covers exactly one label: a.example.test matches, while a.b.example.test
        // and the bare example.test don't.
        Assert.That(LegacyTls.Check([wildcard], "a.example.test", now), Is.Null);
        Assert.That(LegacyTls.Check([wildcard], "a.b.example.test", now), Does.Contain("another site"));
        Assert.That(LegacyTls.Check([wildcard], "example.test", now), Does.Contain("another site"));
        // An address name matches only that same address.
        var address = Certificates.Issue("ip", LeafKey.Public, Certificates.TestCa, Certificates.TestCaKey, names: "127.0.0.1");
        Assert.That(LegacyTls.Check([address], "127.0.0.1", now), Is.Null);
        Assert.That(LegacyTls.Check([address], "127.0.0.2", now), Does.Contain("another site"));

        // The same chain twice: a middle certificate marked as a CA is accepted, and one not
        // marked breaks the chain even though its signature is good.
        foreach (var ca in new[] { true, false })
        {
            var middle = Certificates.Issue("Middle", OtherKey.Public, Certificates.TestCa, Certificates.TestCaKey, ca: ca);
            var leaf = Certificates.Issue("host.test", LeafKey.Public, middle, OtherKey.Private, names: "host.test");
            Assert.That(LegacyTls.Check([leaf, middle], "host.test", now), ca ? Is.Null : Is.EqualTo("The website's certificate chain is broken."));
            // Without the middle certificate, the leaf can't be tied to the trusted CA.
            if (ca) Assert.That(LegacyTls.Check([leaf], "host.test", now), Is.EqualTo("The website's certificate isn't from a trusted authority."));
        }
        // A chain that ends in a self-signed CA of its own.
        var own = Certificates.Issue("Own CA", OtherKey.Public, null, OtherKey.Private, ca: true);
        Assert.That(LegacyTls.Check([Certificates.Issue("host.test", LeafKey.Public, own, OtherKey.Private, names: "host.test"), own], "host.test", now),
            Is.EqualTo("The website's certificate isn't from a trusted authority."));
        // A leaf that names the trusted CA as its issuer but is signed by another key.
        var forged = Certificates.Issue("host.test", LeafKey.Public, Certificates.TestCa, OtherKey.Private, names: "host.test");
        Assert.That(LegacyTls.Check([forged], "host.test", now), Is.EqualTo("The website's certificate isn't from a trusted authority."));
        // An empty chain has its own message.
        Assert.That(LegacyTls.Check([], "host.test", now), Is.EqualTo("The website sent no certificate."));
    }

    /// <summary>The WebSocket server: by path, a good or a wrong handshake, then echoes, a split message,
    /// a ping, and a close (/echo) or a text frame (/text).</summary>
    static void WebSocket(Stream stream)
    {
        var head = Loopback.ReadHead(stream);
        var path = head.Split(' ')[1];
        // /wrong spoils the key with a trailing x, so the accept value no longer matches what the
        // client expects.
        var key = Loopback.Header(head, "Sec-WebSocket-Key") + (path == "/wrong" ? "x" : "");
        // The accept value is the Base64 SHA-1 of the key plus the fixed GUID that the WebSocket
        // handshake uses.
        var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        Loopback.Write(stream, $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
        // 0x81 is a final text frame. It is sent first, so the client's first read meets text.
        if (path == "/text")
            WriteFrame(stream, 0x81, Encoding.ASCII.GetBytes("hi"));
        // /echo reads and answers three frames, one for each size the test sends. Other paths
        // answer one.
        for (int sizes = path == "/echo" ? 3 : 1; sizes > 0; sizes--)
        {
            var data = ReadFrame(stream, out var first, out var masked);
            // 0x82 is a final binary frame. A frame that came unmasked, or wasn't binary, is
            // answered as text.
            WriteFrame(stream, masked && first == 0x82 ? 0x82 : 0x81, data);
        }
        // 0x02 starts a binary message without the final bit, and 0x80 is its final continuation,
        // so the client has to join them into "split message".
        WriteFrame(stream, 0x02, Encoding.ASCII.GetBytes("split "));
        WriteFrame(stream, 0x80, Encoding.ASCII.GetBytes("message"));
        // 0x89 is a ping. The next frame read is expected to be its pong, 0x8A, with the same
        // payload.
        WriteFrame(stream, 0x89, Encoding.ASCII.GetBytes("are you there"));
        var pong = ReadFrame(stream, out var kind, out _);
        // The server closes (0x88) only after a correct pong. Otherwise it sends a binary "no
        // pong" message, so the client's read returns data instead of -1 and the test fails.
        if (kind == 0x8A && Encoding.ASCII.GetString(pong) == "are you there")
            WriteFrame(stream, 0x88, new byte[0]);
        else
            WriteFrame(stream, 0x82, Encoding.ASCII.GetBytes("no pong"));
    }

    /// <summary>
    /// The first byte holds the final bit and opcode. The second holds the mask bit and a 7-bit
    /// length.
    /// </summary>
    static byte[] ReadFrame(Stream stream, out int first, out bool masked)
    {
        var head = Loopback.ReadExactly(stream, 2);
        first = head[0];
        masked = (head[1] & 0x80) != 0;
        long length = head[1] & 0x7F;
        // 126 means a 2-byte length follows and 127 an 8-byte one, both big-endian. For example,
        // 300 arrives as 126 then 0x01 0x2C, which the Aggregate folds as (1 << 8) | 44.
        if (length >= 126)
            length = Loopback.ReadExactly(stream, length == 126 ? 2 : 8).Aggregate(0L, (n, b) => (n << 8) | b);
        var mask = masked ? Loopback.ReadExactly(stream, 4) : null;
        var data = Loopback.ReadExactly(stream, (int)length);
        // Client frames are masked with a 4-byte key used in turn: byte i is XORed with mask[i &
        // 3].
        for (int i = 0; mask != null && i < data.Length; i++) data[i] ^= mask[i & 3];
        return data;
    }

    /// <summary>
    /// Server frames go out unmasked. Each frame is built in memory, written in one call and
    /// flushed, so the client sees it whole and at once.
    /// </summary>
    static void WriteFrame(Stream stream, int first, byte[] data)
    {
        var frame = new MemoryStream();
        frame.WriteByte((byte)first);
        // Below 126 the length fits in the byte itself. Up to 65535 it is 126 plus two bytes.
        // Larger lengths are 127 plus eight bytes, the top four zero; for example, 70000 gives
        // 127, 0, 0, 0, 0, 0x00, 0x01, 0x11, 0x70.
        var length = data.Length < 126 ? new[] { (byte)data.Length }
            : data.Length <= 0xFFFF ? new byte[] { 126, (byte)(data.Length >> 8), (byte)data.Length }
            : new byte[] { 127, 0, 0, 0, 0, (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length };
        frame.Write(length, 0, length.Length);
        frame.Write(data, 0, data.Length);
        stream.Write(frame.ToArray(), 0, (int)frame.Length);
        stream.Flush();
    }

    [Test]
    public async Task WebSocketExchangesBinaryMessages()
    {
        using var server = new Loopback(WebSocket);
        // The server reads frames in a fixed order, so any frame the client sent unasked would be
        // taken as an echo or a pong.
        using var socket = new LegacyWebSocket { KeepAlive = TimeSpan.Zero };
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}/echo"), default);
        // Large enough for the 70,000-byte message.
        var buffer = new byte[100_000];
        foreach (var size in new[] { 10, 300, 70_000 })
        {
            var data = CryptoEx.RandomBytes(size);
            // The sizes 10, 300 and 70,000 exercise all three length forms.
            await socket.SendBinaryAsync(data, size, default);
            // The server answers in binary only when the frame came masked.
            Assert.That(await socket.ReceiveBinaryAsync(buffer, default), Is.EqualTo(size));
            Assert.That(buffer.Take(size), Is.EqualTo(data));
        }
        // The two halves of the split message arrive as one.
        Assert.That(Encoding.ASCII.GetString(buffer, 0, await socket.ReceiveBinaryAsync(buffer, default)), Is.EqualTo("split message"));
        // The server closes only once its ping was answered by a pong with its payload.
        Assert.That(await socket.ReceiveBinaryAsync(buffer, default), Is.EqualTo(-1));

        using var text = new LegacyWebSocket { KeepAlive = TimeSpan.Zero };
        await text.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}/text"), default);
        // /text opens with a text frame, which the binary read refuses.
        Assert.That(await Caught(() => text.ReceiveBinaryAsync(buffer, default)), Is.TypeOf<LegacyWebSocketException>());
        using var wrong = new LegacyWebSocket();
        // /wrong returns an accept value that doesn't match, so the connect fails with the
        // handshake message.
        var refused = await Caught(() => wrong.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}/wrong"), default));
        Assert.That(refused?.Message, Is.EqualTo("The website's WebSocket answer didn't match."));
    }

    [Test]
    public async Task SecureWebSocketTrustsTheBundledRoots()
    {
        // The same WebSocket handler behind TLS, with a leaf from the test CA. /one is answered
        // once.
        using var server = new Loopback(WebSocket, [Leaf()], LeafKey.Private);
        using var socket = new LegacyWebSocket { KeepAlive = TimeSpan.Zero };
        await socket.ConnectAsync(new Uri($"wss://localhost:{server.Port}/one"), default);
        await socket.SendBinaryAsync([1, 2, 3], 3, default);
        var buffer = new byte[10];
        Assert.That(await socket.ReceiveBinaryAsync(buffer, default), Is.EqualTo(3));
        Assert.That(buffer.Take(3), Is.EqualTo(new byte[] { 1, 2, 3 }));
    }
}
