/*
 * Supplies, for older runtimes and compilers, the attributes nullable analysis reads, small
 * SHA-256, HMAC and random helpers, little-endian int packing, task-returning wrappers for stream,
 * reader and file calls, a zip archive reader, and an IOException subtype for WebSocket failures.
 * These pieces are independent except inside the zip reader. OpenRead opens the file and parses
 * the central directory once into Entries, and each ZipEntryInfo keeps a reference back to that
 * reader, so its Open and ExtractToFile seek in the same FileStream. Every Open call moves that
 * one shared Position, so such calls must not overlap, and all of them must come before Dispose
 * closes the file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Buffers.Binary;
using System.Text;

// The things .NET Framework, or C# before 10, write some other way.

namespace System.Diagnostics.CodeAnalysis
{
    // Nullable-analysis attributes the compiler reads by name; .NET Framework lacks them.

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue,
        AllowMultiple = true, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class NotNullIfNotNullAttribute : Attribute
    {
        /// <summary>
        /// ParameterName names the parameter whose non-null value makes this target non-null;
        /// AllowMultiple lets one target list several parameters.
        /// </summary>
        public NotNullIfNotNullAttribute(string parameterName) { ParameterName = parameterName; }
        public string ParameterName { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        /// <summary>
        /// ReturnValue is the bool result for which the marked out or ref parameter is known not to
        /// be null, as in a TryGet method.
        /// </summary>
        public NotNullWhenAttribute(bool returnValue) { ReturnValue = returnValue; }
        public bool ReturnValue { get; }
    }

    /// <summary>
    /// Marks a constructor as one that sets every required member, so callers of it need no object
    /// initializer for those members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class SetsRequiredMembersAttribute : Attribute { }

    /// <summary>
    /// Lets a ref parameter or ref-returning member escape the narrower scope the compiler would
    /// otherwise give it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Parameter,
        AllowMultiple = false, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class UnscopedRefAttribute : Attribute { }
}

namespace System.Security.Cryptography
{
    /// <summary>
    /// Each helper creates and disposes its own algorithm object inside the call, so no instance is
    /// shared between calls.
    /// </summary>
    public static class CryptoEx
    {
        public static byte[] Sha256(byte[] data)
        {
            using (var hash = SHA256.Create())
                return hash.ComputeHash(data);
        }

        /// <summary>
        /// Hashes from the stream's current position to its end; the stream is read but neither
        /// rewound nor disposed.
        /// </summary>
        public static byte[] Sha256(System.IO.Stream data)
        {
            using (var hash = SHA256.Create())
                return hash.ComputeHash(data);
        }

        /// <summary>
        /// HMAC accepts a key of any length; keys longer than SHA-256's 64-byte block are hashed
        /// first, as the HMAC standard requires.
        /// </summary>
        public static byte[] HmacSha256(byte[] key, byte[] data)
        {
            using (var hmac = new HMACSHA256(key))
                return hmac.ComputeHash(data);
        }

        /// <summary>
        /// A count of zero gives an empty array, and a negative count throws when the array is
        /// allocated.
        /// </summary>
        public static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return bytes;
        }

        /// <summary>Compare without bailing at the first different byte, so that
        /// the time taken doesn't say how long a guess was.</summary>
        public static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            // A length mismatch returns at once, so timing can reveal the length but not the
            // content.
            if (a.Length != b.Length) return false;
            int diff = 0;
            // XOR of equal bytes is 0, and OR keeps any set bit, so diff stays 0 only when every
            // byte matches; 0x5A against 0x5B leaves bit 0 set.
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}

namespace System.Buffers.Binary
{
    /// <summary>
    /// Lowest byte first, with no checks beyond the array's own bounds, so offset + 3 must lie
    /// inside the buffer.
    /// </summary>
    public static class LittleEndian
    {
        public static void WriteInt32(byte[] buffer, int offset, int value)
        {
            // Each cast keeps the low 8 bits, so 0x12345678 is written as 78 56 34 12.
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        /// <summary>
        /// The byte at offset + 3 shifted by 24 lands in the sign bit, so 78 56 34 12 reads back as
        /// 0x12345678 and FF FF FF FF reads back as -1.
        /// </summary>
        public static int ReadInt32(byte[] buffer, int offset) =>
            buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24);
    }
}

namespace System.IO
{
    /// <summary>The Async overloads streams and readers use, built on .NET
    /// 4.0's APM methods: they start their work now and give back a Task.</summary>
    public static class StreamAsyncExtensions
    {
        /// <summary>
        /// The token is checked once, before the read starts; cancelling later does not stop a
        /// BeginRead already under way.
        /// </summary>
        public static Task<int> ReadAsync(this Stream stream, byte[] buffer, int offset, int count,
            CancellationToken token = default(CancellationToken))
        {
            token.ThrowIfCancellationRequested();
            // FromAsync calls BeginRead now and completes the task with EndRead's byte count,
            // which is 0 at end of stream.
            return Task<int>.Factory.FromAsync(stream.BeginRead, stream.EndRead, buffer, offset, count, null);
        }

        /// <summary>
        /// Reads into the whole buffer, so buffer.Length is the largest count the task can return.
        /// </summary>
        public static Task<int> ReadAsync(this Stream stream, byte[] buffer,
            CancellationToken token = default(CancellationToken)) =>
            stream.ReadAsync(buffer, 0, buffer.Length, token);

        public static Task WriteAsync(this Stream stream, byte[] buffer, int offset, int count,
            CancellationToken token = default(CancellationToken))
        {
            token.ThrowIfCancellationRequested();
            return Task.Factory.FromAsync(stream.BeginWrite, stream.EndWrite, buffer, offset, count, null);
        }

        public static Task WriteAsync(this Stream stream, byte[] buffer,
            CancellationToken token = default(CancellationToken)) =>
            stream.WriteAsync(buffer, 0, buffer.Length, token);

        /// <summary>
        /// Unlike the read and write wrappers, this one uses no Begin/End pair; it hands the
        /// blocking Flush and the token to TaskEx.Run.
        /// </summary>
        public static Task FlushAsync(this Stream stream, CancellationToken token = default(CancellationToken)) =>
            TaskEx.Run(stream.Flush, token);

        /// <summary>
        /// Loops until a read returns 0 and writes exactly the bytes each read delivered. Each
        /// write is awaited before the next read, so the single buffer is not refilled while it is
        /// still being written. Neither stream is flushed or disposed.
        /// </summary>
        public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize = 81920,
            CancellationToken token = default(CancellationToken))
        {
            var buffer = new byte[bufferSize];
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                await destination.WriteAsync(buffer, 0, read, token);
        }

        /// <summary>
        /// Lets a caller pass just a token and still get the 81920-byte buffer.
        /// </summary>
        public static Task CopyToAsync(this Stream source, Stream destination, CancellationToken token) =>
            source.CopyToAsync(destination, 81920, token);

        public static void Write(this Stream stream, byte[] buffer) => stream.Write(buffer, 0, buffer.Length);

        /// <summary>
        /// Both reader wrappers pass the blocking call to TaskEx.Run and take no cancellation
        /// token.
        /// </summary>
        public static Task<string> ReadToEndAsync(this TextReader reader) => TaskEx.Run<string>(reader.ReadToEnd);

        public static Task<string> ReadLineAsync(this TextReader reader) => TaskEx.Run<string>(reader.ReadLine);
    }

    /// <summary>File.ReadAllTextAsync and its kin don't exist on .NET Framework;
    /// here, the same thing as a task doing the work.</summary>
    public static class FileAsync
    {
        /// <summary>
        /// Each method wraps the matching synchronous File call in a lambda and hands it to
        /// TaskEx.Run with the caller's token.
        /// </summary>
        public static Task<string> ReadAllTextAsync(string path, CancellationToken token = default(CancellationToken)) =>
            TaskEx.Run(() => File.ReadAllText(path), token);

        public static Task<byte[]> ReadAllBytesAsync(string path, CancellationToken token = default(CancellationToken)) =>
            TaskEx.Run(() => File.ReadAllBytes(path), token);

        public static Task WriteAllTextAsync(string path, string text,
            CancellationToken token = default(CancellationToken)) =>
            TaskEx.Run(() => File.WriteAllText(path, text), token);

        public static Task WriteAllBytesAsync(string path, byte[] bytes,
            CancellationToken token = default(CancellationToken)) =>
            TaskEx.Run(() => File.WriteAllBytes(path, bytes), token);
    }
}

namespace System.IO.Compression
{
    /// <summary>
    /// Reads zip files - stored or deflated; no Zip64, no encryption.
    /// </summary>
    public sealed class ZipArchiveReader : IDisposable
    {
        /// <summary>
        /// The one open stream that all reads go through; ReadDirectory and Open both set its
        /// Position before reading.
        /// </summary>
        private readonly FileStream file;
        /// <summary>
        /// Filled once, during construction, in central-directory order; an archive with no entries
        /// leaves it empty.
        /// </summary>
        public List<ZipEntryInfo> Entries { get; } = new List<ZipEntryInfo>();

        /// <summary>
        /// If parsing the directory fails, the file is closed before the exception is rethrown,
        /// because the caller never receives an object it could dispose.
        /// </summary>
        private ZipArchiveReader(string path)
        {
            file = File.OpenRead(path);
            try { ReadDirectory(); }
            catch { file.Dispose(); throw; }
        }

        public static ZipArchiveReader OpenRead(string path) => new ZipArchiveReader(path);

        private void ReadDirectory()
        {
            // The end-of-central-directory record is at the end, before an optional comment.
            int tail = (int)Math.Min(file.Length, 22 + 65535);
            // tail is at most 22 + 65535 bytes, the fixed record plus the longest comment a 16-bit
            // length allows; a 100-byte file is read whole, with Position set to 0.
            var buffer = new byte[tail];
            file.Position = file.Length - tail;
            ReadFully(buffer, tail);

            int eocd = -1;
            // Starts at tail - 22, the last offset where a whole 22-byte record fits; for a file
            // shorter than 22 bytes the loop never runs and the error below is thrown.
            for (int i = tail - 22; i >= 0; i--)
                if (U32(buffer, i) == 0x06054b50) { eocd = i; break; }
            if (eocd < 0) throw new InvalidDataException("This isn't a zip file.");

            // Offsets 10, 12 and 16 hold the total entry count, the directory size and the
            // directory offset; the maxed-out values 0xFFFF and 0xFFFFFFFF mean the real values
            // sit in a Zip64 record.
            int count = U16(buffer, eocd + 10);
            long dirSize = U32(buffer, eocd + 12);
            long dirOffset = U32(buffer, eocd + 16);
            if (count == 0xFFFF || dirOffset == 0xFFFFFFFF)
                throw new InvalidDataException("Zip64 files aren't supported.");

            // The whole central directory is loaded into memory and then parsed from this array,
            // which leaves the file's Position free for later reads.
            var dir = new byte[dirSize];
            file.Position = dirOffset;
            ReadFully(dir, (int)dirSize);

            int p = 0;
            for (int i = 0; i < count; i++)
            {
                // Each central header has 46 fixed bytes before its name, so this check stops on a
                // short or misaligned directory before any field is read.
                if (p + 46 > dir.Length || U32(dir, p) != 0x02014b50)
                    throw new InvalidDataException("The zip file is damaged.");
                // These offsets follow the central header layout: flags at 8, method at 10,
                // compressed and uncompressed sizes at 20 and 24, name, extra and comment lengths
                // at 28 to 32, and the local header offset at 42.
                int flags = U16(dir, p + 8);
                int method = U16(dir, p + 10);
                long compressed = U32(dir, p + 20);
                long length = U32(dir, p + 24);
                int nameLength = U16(dir, p + 28), extraLength = U16(dir, p + 30), commentLength = U16(dir, p + 32);
                long local = U32(dir, p + 42);
                // Flag bit 0x800 marks the name as UTF-8; without it, the name is decoded as code
                // page 437.
                var name = ((flags & 0x800) != 0 ? Encoding.UTF8 : Encoding.GetEncoding(437))
                    .GetString(dir, p + 46, nameLength);
                // Bit 0 is the encryption flag, and a single encrypted entry fails the whole open,
                // not just that entry.
                if ((flags & 1) != 0) throw new InvalidDataException("Encrypted zip entries aren't supported.");
                Entries.Add(new ZipEntryInfo(this, name, method, compressed, length, local));
                // Skips the fixed part and the three variable fields to reach the next header; a
                // 10-byte name with no extra field or comment moves p by 56.
                p += 46 + nameLength + extraLength + commentLength;
            }
        }

        /// <summary>
        /// Reads the entry's whole compressed data into memory and returns a stream over that copy,
        /// so the returned stream no longer touches the shared file.
        /// </summary>
        internal Stream Open(ZipEntryInfo entry)
        {
            var header = new byte[30];
            file.Position = entry.LocalHeader;
            ReadFully(header, 30);
            if (U32(header, 0) != 0x04034b50) throw new InvalidDataException("The zip file is damaged.");
            // The data starts after the local header's own name and extra fields (lengths at 26
            // and 28), which can differ from the central directory's: LocalHeader + 30 + name +
            // extra.
            file.Position = entry.LocalHeader + 30 + U16(header, 26) + U16(header, 28);
            // The size comes from the central directory, because a local header may hold zeros
            // when a data descriptor follows the data.
            var raw = new byte[entry.CompressedLength];
            ReadFully(raw, raw.Length);
            Stream source = new MemoryStream(raw, false);
            switch (entry.Method)
            {
                // Method 0 is stored and method 8 is deflate; disposing the DeflateStream also
                // disposes the MemoryStream beneath it.
                case 0: return source;
                case 8: return new DeflateStream(source, CompressionMode.Decompress);
                default: throw new InvalidDataException("Unsupported zip compression in " + entry.FullName);
            }
        }

        /// <summary>
        /// FileStream.Read may return fewer bytes than asked for, so this loops until count is
        /// reached; a 0 return means the file ended before the expected bytes.
        /// </summary>
        private void ReadFully(byte[] buffer, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = file.Read(buffer, got, count - got);
                if (n <= 0) throw new InvalidDataException("The zip file is cut short.");
                got += n;
            }
        }

        /// <summary>
        /// U16 gives 0 to 65535; U32 goes through uint, so FF FF FF FF comes back as 4294967295
        /// rather than -1.
        /// </summary>
        private static int U16(byte[] b, int i) => b[i] | (b[i + 1] << 8);
        private static long U32(byte[] b, int i) => (uint)(b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24));

        /// <summary>
        /// Closes the shared file; after this, Open fails for every entry, while streams it has
        /// already returned keep working.
        /// </summary>
        public void Dispose() => file.Dispose();
    }

    /// <summary>
    /// One central-directory entry plus the reader it came from; Open goes back through that reader
    /// to seek the shared file.
    /// </summary>
    public sealed class ZipEntryInfo
    {
        private readonly ZipArchiveReader archive;

        public ZipEntryInfo(ZipArchiveReader archive, string name, int method, long compressed, long length, long local)
        {
            this.archive = archive;
            FullName = name;
            Length = length;
            CompressedLength = compressed;
            Method = method;
            LocalHeader = local;
        }

        public string FullName { get; }
        public long Length { get; }
        public long CompressedLength { get; }
        internal int Method { get; }
        internal long LocalHeader { get; }

        public Stream Open() => archive.Open(this);

        /// <summary>
        /// Without overwrite, FileMode.CreateNew throws if the path already exists; with it, Create
        /// truncates the existing file.
        /// </summary>
        public void ExtractToFile(string path, bool overwrite = false)
        {
            using (var source = Open())
            using (var target = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write))
            {
                var buffer = new byte[81920];
                long done = 0; int n;
                // The byte count is checked while copying. If Length is 100 and a chunk takes done
                // to 120, the exception comes before that chunk is written; if done ends below
                // Length, the check after the loop throws.
                while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                { done += n; if (done > Length) throw new InvalidDataException("A zip entry is bigger than it says: " + FullName);
                    target.Write(buffer, 0, n); }
                if (done != Length) throw new InvalidDataException("A zip entry is cut short: " + FullName);
            }
        }
    }
}

namespace System.Net
{
    /// <summary>Stands in for WebSocketException, which .NET 4.0 lacks.</summary>
    public sealed class LegacyWebSocketException : IOException
    {
        /// <summary>
        /// Derives from IOException, so handlers that catch I/O failures also catch it.
        /// </summary>
        public LegacyWebSocketException(string message, Exception inner = null) : base(message, inner) { }
    }
}
