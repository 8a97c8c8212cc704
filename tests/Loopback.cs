using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Tests;

/// <summary>
/// The tests' server on 127.0.0.1: each connection goes to serve on a thread of its own, after a
/// TLS handshake when a certificate chain is given.
/// </summary>
sealed class Loopback : IDisposable
{
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

    public Loopback(Action<Stream> serve, X509Certificate[]? chain = null, AsymmetricKeyParameter? key = null)
    {
        listener.Start();
        Background(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Background(() =>
                {
                    using (client)
                    {
                        Stream stream = client.GetStream();
                        if (chain != null)
                        {
                            var tls = new TlsServerProtocol(stream);
                            tls.Accept(new Server(chain, key!));
                            stream = tls.Stream;
                        }
                        serve(stream);
                    }
                });
            }
        });
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>A port on 127.0.0.1 that nothing listens on, for a server of another program.</summary>
    public static int FreePort()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return port;
    }

    public void Dispose() => listener.Stop();

    /// <summary>Failures end the thread quietly: the client side makes the assertions.</summary>
    static void Background(Action work) =>
        new Thread(() => { try { work(); } catch (Exception) { } }) { IsBackground = true }.Start();

    /// <summary>The request line and headers, read byte by byte so nothing after them is taken.</summary>
    public static string ReadHead(Stream stream)
    {
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n"))
        {
            int b = stream.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            head.Append((char)b);
        }
        return head.ToString();
    }

    public static string Header(string head, string name) =>
        head.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))?.Substring(name.Length + 1).Trim();

    public static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(buffer, read, count - read)) <= 0) throw new EndOfStreamException();
        return buffer;
    }

    public static void Write(Stream stream, string text)
    {
        var bytes = Encoding.GetEncoding(28591).GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    /// <summary>TLS 1.2 with an EC key: presents the given chain and signs with its key.</summary>
    sealed class Server(X509Certificate[] chain, AsymmetricKeyParameter key) : DefaultTlsServer(new BcTlsCrypto(new SecureRandom()))
    {
        protected override int[] GetSupportedCipherSuites() => [CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256];

        public override TlsCredentials GetCredentials()
        {
            var crypto = (BcTlsCrypto)Crypto;
            var certificate = new Certificate(chain.Select(c => (TlsCertificate)new BcTlsCertificate(crypto, c.GetEncoded())).ToArray());
            return new BcDefaultTlsCredentialedSigner(new TlsCryptoParameters(m_context), crypto, key, certificate,
                new SignatureAndHashAlgorithm(HashAlgorithm.sha256, SignatureAlgorithm.ecdsa));
        }
    }
}

/// <summary>Certificates for the HTTPS tests: the test CA that the test build trusts, and new ones.</summary>
static class Certificates
{
    public static readonly X509Certificate TestCa = (X509Certificate)Pem("testca.pem");
    public static readonly AsymmetricKeyParameter TestCaKey = (AsymmetricKeyParameter)Pem("testca.key");

    static object Pem(string name)
    {
        using var reader = File.OpenText(Path.Combine(TestContextFolder, name));
        return new Org.BouncyCastle.OpenSsl.PemReader(reader).ReadObject();
    }

    static string TestContextFolder => NUnit.Framework.TestContext.CurrentContext.TestDirectory;

    public static AsymmetricCipherKeyPair NewKey()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    /// <summary>A certificate for subject, signed by the issuer; names go into the SAN (IP addresses as such).</summary>
    public static X509Certificate Issue(string subject, AsymmetricKeyParameter publicKey, X509Certificate? issuer, AsymmetricKeyParameter issuerKey,
        bool ca = false, int days = 30, params string[] names)
    {
        var generator = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
        generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
        generator.SetSubjectDN(new X509Name("CN=" + subject));
        generator.SetIssuerDN(issuer?.SubjectDN ?? new X509Name("CN=" + subject));
        generator.SetNotBefore(DateTime.UtcNow.AddDays(Math.Min(days, 0) - 1));
        generator.SetNotAfter(DateTime.UtcNow.AddDays(days));
        generator.SetPublicKey(publicKey);
        if (ca) generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
        if (names.Length > 0)
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(names.Select(n =>
                new GeneralName(IPAddress.TryParse(n, out _) ? GeneralName.IPAddress : GeneralName.DnsName, n)).ToArray()));
        return generator.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", issuerKey));
    }
}

/// <summary>A context that runs what is posted to it only while pumped, on the pumping thread, as a UI thread does.</summary>
sealed class Pump : SynchronizationContext
{
    readonly BlockingCollection<Action> posted = new BlockingCollection<Action>();
    public int Posts, Started, Completed;

    public override void Post(SendOrPostCallback callback, object state)
    {
        Interlocked.Increment(ref Posts);
        posted.Add(() => callback(state));
    }

    public override void OperationStarted() => Interlocked.Increment(ref Started);
    public override void OperationCompleted() => Interlocked.Increment(ref Completed);

    /// <summary>Calls start with this context current, then runs what is posted until done (10 s at most).</summary>
    public void Run(Action start, Func<bool> done)
    {
        var old = Current;
        SetSynchronizationContext(this);
        try
        {
            start();
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!done() && DateTime.UtcNow < until)
                if (posted.TryTake(out var work, 10)) work();
        }
        finally
        {
            SetSynchronizationContext(old);
        }
    }
}

static class Run
{
    /// <summary>What awaiting the task throws, or null.</summary>
    public static async Task<Exception?> Caught(Func<Task> work)
    {
        try { await work(); }
        catch (Exception e) { return e; }
        return null;
    }

    /// <summary>How many Delay timers TaskEx holds on to.</summary>
    public static int PendingTimers =>
        ((System.Collections.Generic.HashSet<Timer>)typeof(TaskEx).GetField("PendingTimers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!).Count;
}
