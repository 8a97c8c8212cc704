/*
 * Checks that a set of helper types (DnsEx, FileAsync, CryptoEx, Hex, LittleEndian,
 * ProcessExtensions, PathEx, FileEx, ZipArchiveReader and several extension methods) give the same
 * answers as the framework, with one NUnit test per area. The cancellation checks use Caught from
 * Tests.Run, which yields the exception an awaited call threw so the test can assert its type. The
 * Zip method builds archives byte by byte, so the reader can be given both valid input and input
 * damaged at a chosen byte.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;
using static Tests.Run;

namespace Tests;

/// <summary>
/// Tests share no state, and each one deletes the temp files or folders it creates once its asserts
/// have passed.
/// </summary>
public class ShimTests
{
    /// <summary>
    /// Properties are declared in the order UserName, Level, Note, and the expected JSON strings
    /// depend on that order.
    /// </summary>
    class Player
    {
        public string UserName { get; set; } = "";
        public int Level { get; set; }
        /// <summary>
        /// Never set by the test, so both serializations must still write it as null rather than
        /// leave it out.
        /// </summary>
        public string? Note { get; set; }
    }

    [Test]
    public void JsonShimSpeaksSystemTextJson()
    {
        var player = new Player { UserName = "ana", Level = 3 };
        // Default options keep the C# property names exactly as declared.
        Assert.That(JsonSerializer.Serialize(player), Is.EqualTo("{\"UserName\":\"ana\",\"Level\":3,\"Note\":null}"));
        Assert.That(JsonSerializer.Serialize(player, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
            Is.EqualTo("{\"userName\":\"ana\",\"level\":3,\"note\":null}"));
        // Web names are camel-cased, dictionary keys are not.
        Assert.That(JsonSerializer.Serialize(new Dictionary<string, int> { ["Launcher.exe"] = 1, ["SHA256"] = 2 }, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
            Is.EqualTo("{\"Launcher.exe\":1,\"SHA256\":2}"));
        // The unknown "extra" property must be skipped rather than cause an error.
        var read = JsonSerializer.Deserialize<Player>("{\"userName\":\"bo\",\"level\":5,\"extra\":1}");
        Assert.That((read.UserName, read.Level), Is.EqualTo(("bo", 5)));

        // One property per value kind, so the kinds can be checked in document order; "big" is
        // 3000000000, above int.MaxValue (2147483647).
        using var document = JsonDocument.Parse("{\"list\":[1,2.5],\"on\":true,\"off\":false,\"none\":null,\"day\":\"2024-01-01\",\"big\":3000000000}");
        var root = document.RootElement;
        Assert.That(root.EnumerateObject().Select(p => p.Value.ValueKind), Is.EqualTo(new[]
            { JsonValueKind.Array, JsonValueKind.True, JsonValueKind.False, JsonValueKind.Null, JsonValueKind.String, JsonValueKind.Number }));
        // 1 + 2.5 = 3.5; both numbers are read as doubles whether or not they have a fraction.
        Assert.That(root.GetProperty("list").EnumerateArray().Sum(e => e.GetDouble()), Is.EqualTo(3.5));
        Assert.That(root.GetProperty("day").GetString(), Is.EqualTo("2024-01-01"));
        // A missing property leaves the out value as the default element, whose kind is Undefined.
        Assert.That(root.TryGetProperty("gone", out var gone), Is.False);
        Assert.That(gone.ValueKind, Is.EqualTo(JsonValueKind.Undefined));
        Assert.That(root.GetProperty("big").GetInt64(), Is.EqualTo(3000000000L));
        // Reading "big" as an int overflows, while reading the string "day" as a number is a kind
        // mismatch, which throws a different exception type.
        Assert.Throws<OverflowException>(() => root.GetProperty("big").GetInt32());
        Assert.Throws<InvalidOperationException>(() => root.GetProperty("day").GetInt32());

        // Cut-off input, a string where an int is expected, and an unfinished array must all end
        // in JsonException.
        Assert.Throws<System.Text.Json.JsonException>(() => JsonSerializer.Deserialize<Player>("{\"level\":"));
        Assert.Throws<System.Text.Json.JsonException>(() => JsonSerializer.Deserialize<Player>("{\"level\":\"many\"}"));
        Assert.Throws<System.Text.Json.JsonException>(() => JsonDocument.Parse("[1,"));
    }

    [Test]
    public async Task SocketsWorkAsync()
    {
        // Port 0 lets the OS choose a free port, and the real port is read back from LocalEndPoint
        // when sending.
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var sender = new UdpClient();
        // Nothing has been sent yet, so this receive can only end when the token cancels.
        var waiting = receiver.ReceiveAsync(CancelSource.After(50).Token);
        Assert.That(await Caught(() => waiting), Is.InstanceOf<OperationCanceledException>());
        // SendAsync returns the number of bytes sent, which is 2 here.
        Assert.That(await sender.SendAsync([7, 8], (IPEndPoint)receiver.Client.LocalEndPoint), Is.EqualTo(2));
        Assert.That((await receiver.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer, Is.EqualTo(new byte[] { 7, 8 }));
        // Snapshot of PendingTimers; after a receive that completes with a token that never fires,
        // the count must not be higher.
        var pending = PendingTimers;
        await sender.SendAsync([9], (IPEndPoint)receiver.Client.LocalEndPoint);
        Assert.That((await receiver.ReceiveAsync(new CancellationTokenSource().Token)).Buffer, Is.EqualTo(new byte[] { 9 }));
        Assert.That(PendingTimers, Is.LessThanOrEqualTo(pending));

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A cancelled accept must throw OperationCanceledException; the five-second bound stops a
        // hang from stalling the test.
        Assert.That(await Caught(() => listener.AcceptTcpClientAsync(CancelSource.After(50).Token).WaitAsync(TimeSpan.FromSeconds(5))), Is.InstanceOf<OperationCanceledException>());
        // Start is called again after the cancelled accept, before the real connection below.
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The token is already cancelled, so the connect must stop with OperationCanceledException
        // and not connect.
        using (var late = new TcpClient())
            Assert.That(await Caught(() => late.ConnectAsync("127.0.0.1", port, new CancellationToken(true))), Is.InstanceOf<OperationCanceledException>());
        // Accept is started before connecting, so the pending accept picks up this client.
        var accepting = listener.AcceptTcpClientAsync();
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", port);
        using (var accepted = await accepting)
            Assert.That(accepted.Connected);
        // Stopping releases the port, so the HttpListener below can bind the same number.
        listener.Stop();

        var web = new HttpListener();
        web.Prefixes.Add($"http://127.0.0.1:{port}/");
        web.Start();
        try
        {
            // The context is awaited only after the request is sent, so the request and the
            // context wait run at the same time.
            var context = web.GetContextAsync();
            using var http = new HttpClient();
            var asking = http.GetAsync($"http://127.0.0.1:{port}/hello");
            var request = await context.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.That(request.Request.Url.AbsolutePath, Is.EqualTo("/hello"));
            // Closing the response sends the 204 with no body and lets the client's GetAsync
            // complete.
            request.Response.StatusCode = 204;
            request.Response.Close();
            Assert.That((await asking).StatusCode, Is.EqualTo(HttpStatusCode.NoContent));
        }
        finally
        {
            web.Stop();
        }
        // localhost may resolve to several addresses; at least one of them must be loopback.
        Assert.That(await DnsEx.GetHostAddressesAsync("localhost"), Has.Some.Matches<IPAddress>(IPAddress.IsLoopback));
    }

    [Test]
    public async Task StreamsAndFilesWorkAsync()
    {
        // 200_000 bytes in 4096-byte chunks gives 48 full chunks and a final one of 3392 bytes, so
        // the partial tail is exercised.
        var data = CryptoEx.RandomBytes(200_000);
        var copy = new MemoryStream();
        await new MemoryStream(data).CopyToAsync(copy, 4096);
        Assert.That(copy.ToArray(), Is.EqualTo(data));

        var stream = new MemoryStream();
        await stream.WriteAsync([1, 2, 3]);
        await stream.FlushAsync();
        // Rewinding is needed because otherwise the read starts at the end and returns 0.
        stream.Position = 0;
        var buffer = new byte[10];
        // Asking for 10 bytes when only 3 remain returns 3, not an error.
        Assert.That(await stream.ReadAsync(buffer, 0, 10), Is.EqualTo(3));

        var reader = new StringReader("first\nrest\nof it");
        Assert.That(await reader.ReadLineAsync(), Is.EqualTo("first"));
        // ReadToEnd returns everything after the consumed line, including the inner newline.
        Assert.That(await reader.ReadToEndAsync(), Is.EqualTo("rest\nof it"));

        var file = Path.GetTempFileName();
        // The non-ASCII character checks that text is written and read back with the same
        // encoding.
        await FileAsync.WriteAllTextAsync(file, "caf\u00e9");
        Assert.That(await FileAsync.ReadAllTextAsync(file), Is.EqualTo("caf\u00e9"));
        // Writing bytes to the same path must replace the earlier text entirely.
        await FileAsync.WriteAllBytesAsync(file, data);
        Assert.That(await FileAsync.ReadAllBytesAsync(file), Is.EqualTo(data));
        File.Delete(file);
    }

    /// <summary>A zip file as the format lays it out: local headers and data, the central directory, its end record.
    /// Flags go into the headers as they are, but for Deflate.</summary>
    const int Deflate = 0x10000;

    /// <summary>
    /// Writes each entry's 30-byte local header, name and data to file while collecting its 46-byte
    /// central header in directory, then appends the directory and a 22-byte end record that points
    /// back to it. Example: one entry "top/a.txt" with 5000 stored bytes puts its local header at 0
    /// and the directory at 30 + 9 + 5000 = 5039, and gives a file of 5039 + 55 + 22 = 5116 bytes.
    /// </summary>
    internal static byte[] Zip(params (string Name, byte[] Data, int Flags)[] entries)
    {
        var file = new MemoryStream();
        var directory = new MemoryStream();
        var data = new BinaryWriter(file);
        var central = new BinaryWriter(directory);
        foreach (var entry in entries)
        {
            // Bit 0x800 marks the name as UTF-8; without it, the name is encoded in code page 437,
            // and the reader has to decode it the same way.
            var name = ((entry.Flags & 0x800) != 0 ? Encoding.UTF8 : Encoding.GetEncoding(437)).GetBytes(entry.Name);
            var stored = entry.Data;
            // The Deflate bit sits above the 16 bits written to the headers, so it selects
            // compression here, and the short casts drop it from the flags field.
            if ((entry.Flags & Deflate) != 0)
            {
                var packed = new MemoryStream();
                // leaveOpen keeps packed readable after disposal, and disposing is what flushes
                // the final compressed block before ToArray.
                using (var deflate = new DeflateStream(packed, CompressionMode.Compress, true)) deflate.Write(entry.Data, 0, entry.Data.Length);
                stored = packed.ToArray();
            }
            // This local header's position, stored in the central header so the reader can find
            // the entry's data.
            int offset = (int)file.Position;
            short method = (short)((entry.Flags & Deflate) != 0 ? 8 : 0);
            // The 8 zero bytes fill time, date and CRC-32, so every entry carries a zero CRC; the
            // compressed size is the length of stored and the uncompressed size is the original
            // length.
            data.Write(0x04034b50); data.Write((short)20); data.Write((short)entry.Flags); data.Write(method); data.Write(0L);
            data.Write(stored.Length); data.Write(entry.Data.Length); data.Write((short)name.Length); data.Write((short)0);
            data.Write(name); data.Write(stored);
            // The int 20 spans both version fields; later, the 8 zero bytes cover the extra and
            // comment lengths, disk number and internal attributes, and Write(0) covers the
            // external attributes.
            central.Write(0x02014b50); central.Write(20); central.Write((short)entry.Flags); central.Write(method); central.Write(0L);
            central.Write(stored.Length); central.Write(entry.Data.Length); central.Write((short)name.Length); central.Write(0L);
            central.Write(0); central.Write(offset); central.Write(name);
        }
        int start = (int)file.Position;
        data.Write(directory.ToArray());
        // End record: zero disk numbers, entry counts for this disk and in total, directory size
        // and start, then an empty comment.
        data.Write(0x06054b50); data.Write(0); data.Write((short)entries.Length); data.Write((short)entries.Length);
        data.Write((int)directory.Length); data.Write(start); data.Write((short)0);
        return file.ToArray();
    }

    [Test]
    public void ZipReaderExtractsAndRefusesWhatItCannotRead()
    {
        // 5000 bytes of one repeated phrase, so Deflate shrinks it and the packed entry's
        // compressed length is clearly smaller.
        var text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("VetraBLOX ", 500)));
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        string Save(string name, byte[] bytes) { var path = Path.Combine(folder, name); File.WriteAllBytes(path, bytes); return path; }

        // Covers a directory entry, stored and deflated data, a UTF-8-flagged name, and a code
        // page 437 name containing ç.
        var good = Save("good.zip", Zip(("top/", new byte[0], 0), ("top/stored.txt", text, 0),
            ("top/packed.txt", text, Deflate), ("top/caf\u00e9.txt", [1], 0x800), ("top/\u00e7a.txt", [2], 0)));
        using (var zip = ZipArchiveReader.OpenRead(good))
        {
            Assert.That(zip.Entries.Select(e => e.FullName), Is.EqualTo(new[] { "top/", "top/stored.txt", "top/packed.txt", "top/caf\u00e9.txt", "top/\u00e7a.txt" }));
            Assert.That(zip.Entries[2].CompressedLength, Is.LessThan(text.Length));
            // Skip(1).Take(2) picks the stored entry and the deflated entry; both must extract to
            // the original text.
            foreach (var entry in zip.Entries.Skip(1).Take(2))
            {
                entry.ExtractToFile(Path.Combine(folder, "out.txt"), overwrite: true);
                Assert.That(File.ReadAllBytes(Path.Combine(folder, "out.txt")), Is.EqualTo(text));
            }
        }

        var one = Zip(("top/a.txt", text, 0));
        // Copies the one-entry archive and changes a single byte; a negative position counts from
        // the end, so -12 is byte 10 of the 22-byte end record.
        byte[] Edit(int at, byte value) { var copy = (byte[])one.Clone(); copy[at < 0 ? copy.Length + at : at] = value; return copy; }
        // Refusals in order: the central signature at 30 + 9 + 5000 = 5039 zeroed; the local
        // signature zeroed; the first 100 and last 80 bytes joined, so the recorded directory
        // offset 5039 lies past the 180-byte file; plain text with no end record; the total entry
        // count set to 0xFFFF, the Zip64 marker; and flag value 1, the encryption bit.
        var refused = new (byte[] Zip, string Message)[]
        {
            (Edit(30 + 9 + text.Length, 0), "The zip file is damaged."),
            (Edit(0, 0), "The zip file is damaged."),
            (one.Take(100).Concat(one.Skip(one.Length - 80)).ToArray(), "The zip file is cut short."),
            (text, "This isn't a zip file."),
            (Edit(-22 + 10, 0xFF).Select((b, i) => i == one.Length - 22 + 11 ? (byte)0xFF : b).ToArray(), "Zip64 files aren't supported."),
            (Zip(("top/a.txt", text, 1)), "Encrypted zip entries aren't supported."),
        };
        // A refusal may come from opening or from extracting; both steps are inside Assert.Throws,
        // and the message must match exactly.
        foreach (var pair in refused)
            Assert.That(Assert.Throws<InvalidDataException>(() =>
            {
                using var zip = ZipArchiveReader.OpenRead(Save("refused.zip", pair.Zip));
                zip.Entries[0].ExtractToFile(Path.Combine(folder, "refused.txt"), overwrite: true);
            }).Message, Is.EqualTo(pair.Message));
        Directory.Delete(folder, true);
    }

    [Test]
    public void BytesAndCryptoMatchPublishedVectors()
    {
        // The expected digest is uppercase, so Hex.Of must produce uppercase digits.
        Assert.That(Hex.Of(CryptoEx.Sha256(Encoding.ASCII.GetBytes("abc"))),
            Is.EqualTo("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD"));
        // The stream overload must give the same digest as the byte overload.
        Assert.That(Hex.Of(CryptoEx.Sha256(new MemoryStream(Encoding.ASCII.GetBytes("abc")))), Does.StartWith("BA7816BF"));
        // RFC 4231, test case 2.
        Assert.That(Hex.Of(CryptoEx.HmacSha256(Encoding.ASCII.GetBytes("Jefe"), Encoding.ASCII.GetBytes("what do ya want for nothing?"))),
            Is.EqualTo("5BDCC146BF60754E6A042426089575C75A003F089D2739839DEC58B964EC3843"));
        Assert.That(CryptoEx.RandomBytes(16), Has.Length.EqualTo(16).And.Not.EqualTo(CryptoEx.RandomBytes(16)));
        Assert.That(CryptoEx.FixedTimeEquals([1, 2, 3], [1, 2, 3]), Is.True);
        Assert.That(CryptoEx.FixedTimeEquals([1, 2, 3], [1, 2, 4]), Is.False);
        // Arrays of different lengths compare as unequal instead of throwing.
        Assert.That(CryptoEx.FixedTimeEquals([1, 2], [1, 2, 3]), Is.False);

        var buffer = new byte[6];
        // Little-endian at offset 1: 0x80000001 becomes 01 00 00 80 in bytes 1 to 4, and bytes 0
        // and 5 stay zero.
        LittleEndian.WriteInt32(buffer, 1, unchecked((int)0x80000001));
        Assert.That(buffer, Is.EqualTo(new byte[] { 0, 1, 0, 0, 0x80, 0 }));
        Assert.That(LittleEndian.ReadInt32(buffer, 1), Is.EqualTo(unchecked((int)0x80000001)));
        // Mixed-case digits are accepted; an odd digit count such as "abc" throws FormatException.
        Assert.That(Hex.Parse("00ff7A"), Is.EqualTo(new byte[] { 0, 255, 0x7a }));
        Assert.Throws<FormatException>(() => Hex.Parse("abc"));
    }

    [Test]
    public async Task ProcessArgumentsFollowTheCRuntimeRules()
    {
        // Each key is an argument and each value is its expected quoting: wrap it when it is empty
        // or contains spaces or quotes, escape a quote as \", and double backslashes only when
        // they come before a quote, including the closing one. Example: C:\a b\ keeps its inner
        // backslash but doubles the trailing one.
        var cases = new Dictionary<string, string>
        {
            ["plain"] = "plain",
            [""] = "\"\"",
            ["two words"] = "\"two words\"",
            ["say \"hi\""] = "\"say \\\"hi\\\"\"",
            ["C:\\a b\\"] = "\"C:\\a b\\\\\"",
            ["a\\\\\"b"] = "\"a\\\\\\\\\\\"b\"",
        };
        foreach (var pair in cases)
            Assert.That(ProcessExtensions.Quote(pair.Key), Is.EqualTo(pair.Value), pair.Key);
        // Runs the sleep command directly, so this test needs one on the path.
        var start = new ProcessStartInfo("sleep") { UseShellExecute = false };
        start.AddArgument("0.1");
        start.AddArgument("x y");
        // Arguments are joined with a single space, and "0.1" needs no quotes.
        Assert.That(start.Arguments, Is.EqualTo("0.1 \"x y\""));

        start.Arguments = "0.1";
        using (var quick = Process.Start(start)!)
            await quick.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        start.Arguments = "10";
        using var slow = Process.Start(start)!;
        // A 10-second sleep outlasts the 100 ms token, so the wait must be cancelled; Kill then
        // ends the process that is still running.
        Assert.That(await Caught(() => slow.WaitForExitAsync(CancelSource.After(100).Token)), Is.InstanceOf<OperationCanceledException>());
        slow.Kill();
    }

    [Test]
    public void SmallHelpersGiveTheFrameworkAnswers()
    {
        // Building paths from the temp path's root keeps them absolute on any OS.
        var root = Path.GetPathRoot(Path.GetTempPath())!;
        string P(params string[] parts) => Path.Combine(root, Path.Combine(parts));
        var s = Path.DirectorySeparatorChar;
        // A trailing separator on the base is ignored; on the target it is kept after a child name
        // (b plus separator) but not after "..".
        Assert.That(PathEx.GetRelativePath(P("a", "b"), P("a", "c", "d")), Is.EqualTo($"..{s}c{s}d"));
        Assert.That(PathEx.GetRelativePath(P("a"), root), Is.EqualTo(".."));
        Assert.That(PathEx.GetRelativePath(P("a") + s, P("a")), Is.EqualTo("."));
        Assert.That(PathEx.GetRelativePath(P("a"), P("a", "b")), Is.EqualTo("b"));
        Assert.That(PathEx.GetRelativePath(P("a", "b"), P("a") + s), Is.EqualTo(".."));
        Assert.That(PathEx.GetRelativePath(P("a"), P("a", "b") + s), Is.EqualTo("b" + s));

        var source = Path.GetTempFileName();
        var target = Path.GetTempFileName();
        File.WriteAllText(source, "new");
        File.WriteAllText(target, "old");
        // Overwrite replaces the existing target and removes the source.
        FileEx.Move(source, target, overwrite: true);
        Assert.That((File.Exists(source), File.ReadAllText(target)), Is.EqualTo((false, "new")));
        // The source is already gone, so the move throws and the target keeps "new".
        Assert.Throws<FileNotFoundException>(() => FileEx.Move(source, target, overwrite: true));
        Assert.That(File.ReadAllText(target), Is.EqualTo("new"));
        File.Delete(target);

        var epoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // Seconds round toward negative infinity, so -0.5 s gives -1, not 0.
        Assert.That(epoch.AddMilliseconds(-500).ToUnixTimeSeconds(), Is.EqualTo(-1));
        Assert.That(epoch.AddSeconds(90).ToUnixTimeMilliseconds(), Is.EqualTo(90_000));
        // One tick before a whole second must truncate down to ...599 and ...999, not round up.
        var lastTick = new DateTimeOffset(2024, 5, 1, 0, 0, 0, TimeSpan.Zero).AddTicks(-1);
        Assert.That((lastTick.ToUnixTimeSeconds(), lastTick.ToUnixTimeMilliseconds()), Is.EqualTo((1714521599L, 1714521599999L)));

        Assert.That(IPAddress.Parse("::ffff:1.2.3.4").IsMappedIPv4(), Is.True);
        Assert.That(IPAddress.Parse("::1.2.3.4").IsMappedIPv4(), Is.False);
        Assert.That(IPAddress.Parse("1.2.3.4").IsMappedIPv4(), Is.False);
        Assert.That(IPAddress.Parse("::ffff:1.2.3.4").ToIPv4(), Is.EqualTo(IPAddress.Parse("1.2.3.4")));

        Index last = ^1;
        Assert.That(new[] { 10, 20, 30 }[last], Is.EqualTo(30));
        // ^2 in a length of 10 is offset 10 - 2 = 8, and ^0 equals Index.End.
        Assert.That((Index.FromEnd(2).GetOffset(10), Index.FromEnd(2).ToString(), Index.FromEnd(0).Equals(Index.End)), Is.EqualTo((8, "^2", true)));
        Assert.That(new[] { 1, 2, 3 }.TakeLast(2), Is.EqualTo(new[] { 2, 3 }));
        // Asking for more elements than exist returns all of them.
        Assert.That(new[] { 1, 2 }.TakeLast(5), Is.EqualTo(new[] { 1, 2 }));
        Assert.That(new Dictionary<string, int> { ["a"] = 1 }.GetValueOrDefault("b", 7), Is.EqualTo(7));
        // new string builds a separate instance, so the checks below need value equality, not
        // reference equality.
        var pair = (1, new string('a', 2));
        // NUnit compares tuples item by item itself, so Equals is called here.
        Assert.That(pair.Equals((1, "aa")) && pair.GetHashCode() == (1, "aa").GetHashCode(), Is.True);
        Assert.That(pair.Equals((1, "ab")) || pair.Equals((2, "aa")), Is.False);
        // A null item prints as nothing between the comma and the closing parenthesis.
        Assert.That((1, (string?)null).ToString(), Is.EqualTo("(1, )"));
    }
}
