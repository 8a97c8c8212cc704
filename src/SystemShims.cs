/*
 * Adds progress reporting, hex conversion, command-line quoting, collection and LINQ helpers, a
 * per-thread Random, path, file, time and network helpers, delayed cancellation, small value
 * tuples and an Index type to the System namespace. The types do not depend on one another, except
 * that the three ValueTuple structs hash and print through TupleHash. Progress captures a
 * synchronization context when it is constructed and posts each report to it. No call order
 * between the helpers is required.
 */
using System.Linq;
using System.Runtime.CompilerServices;

// Shims for our deployment target.

#pragma warning disable CA1812 // uninstantiated internal class

namespace System;

/// <summary>
/// Receives progress updates; Progress&lt;T&gt; is the implementation.
/// </summary>
public interface IProgress<in T>
{
    void Report(T value);
}

/// <summary>
/// Report posts the handler call instead of running it inline, so Report returns without waiting
/// for the handler.
/// </summary>
public class Progress<T>(Action<T> handler) : IProgress<T>
{
    private readonly Action<T> handler = handler;
    /// <summary>
    /// Captured at construction, so build the instance on the thread whose context should run the
    /// handler; with no current context, the default SynchronizationContext posts to the thread
    /// pool.
    /// </summary>
    private readonly Threading.SynchronizationContext context =
        Threading.SynchronizationContext.Current ?? new Threading.SynchronizationContext();

    /// <summary>
    /// A null handler turns every report into a no-op unless a subclass overrides OnReport.
    /// </summary>
    public Progress() : this(null) { }

    protected virtual void OnReport(T value)
    {
        if (handler is not null)
            context.Post(_ => handler(value), null);
    }

    void IProgress<T>.Report(T value) => OnReport(value);
}

public static class Hex
{
    /// <summary>
    /// Two uppercase digits per byte, so {0x0A, 0xFF} gives "0AFF"; an empty array gives an empty
    /// string.
    /// </summary>
    public static string Of(byte[] bytes)
    {
        var sb = new Text.StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
            sb.Append(b.ToString("X2"));
        return sb.ToString();
    }

    /// <summary>
    /// Reads each pair of characters as one base-16 byte, accepting either case, so "0aff" gives
    /// {0x0A, 0xFF}; a pair that is not hex makes Convert.ToByte throw.
    /// </summary>
    public static byte[] Parse(string hex)
    {
        if ((hex.Length & 1) != 0)
            throw new FormatException("Odd hex length.");
        var bytes = new byte[hex.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }
}

public static class ProcessExtensions
{
    /// <summary>
    /// Joins with a single space to whatever Arguments already holds, so repeated calls build the
    /// command line in call order.
    /// </summary>
    public static void AddArgument(this Diagnostics.ProcessStartInfo psi, string argument)
    {
        var quoted = Quote(argument);
        psi.Arguments = string.IsNullOrEmpty(psi.Arguments) ? quoted : psi.Arguments + " " + quoted;
    }

    // Follow the Microsoft C/C++ parsing rules.
    public static string Quote(string argument)
    {
        // A non-empty argument with no whitespace or quote passes through unchanged; an empty one
        // still becomes a pair of quotes so it is not dropped.
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '\n', '\v', '\"']) < 0)
            return argument;

        var sb = new Text.StringBuilder("\"");
        for (var i = 0; i < argument.Length; i++)
        {
            int backslashes;
            // Counts a run of backslashes and leaves i on the first character after it.
            for (backslashes = 0; i < argument.Length && argument[i] == '\\'; i++)
                backslashes++;

            // Trailing backslashes are doubled so they cannot escape the closing quote added after
            // the loop: a b\ becomes "a b\\".
            if (i == argument.Length)
            {
                sb.Append('\\', backslashes * 2);
                break;
            }
            // Before a quote the backslashes are doubled and one more escapes the quote, so a\"b
            // becomes "a\\\"b"; anywhere else backslashes are literal and copied as they are.
            if (argument[i] == '\"')
                sb.Append('\\', backslashes * 2 + 1).Append('\"');
            else
                sb.Append('\\', backslashes).Append(argument[i]);
        }
        return sb.Append('\"').ToString();
    }

    /// <summary>
    /// Polls in 250 ms waits on a pool thread and checks the token between them, so cancellation is
    /// seen within about a quarter second and ends the task with OperationCanceledException; the
    /// process keeps running.
    /// </summary>
    public static Threading.Tasks.Task WaitForExitAsync(this Diagnostics.Process process, Threading.CancellationToken token = default)
        => Threading.Tasks.TaskEx.Run(() =>
        {
            while (!process.WaitForExit(250))
                token.ThrowIfCancellationRequested();
        }, token);
}

public static class CollectionShims
{
    /// <summary>
    /// A stored value is returned even when it equals default; fallback is used only when
    /// TryGetValue finds no such key.
    /// </summary>
    public static TValue GetValueOrDefault<TKey, TValue>(
        this Collections.Generic.IDictionary<TKey, TValue> dictionary, TKey key, TValue fallback = default)
        => dictionary.TryGetValue(key, out var value) ? value : fallback;

    public static TValue GetValueOrDefault<TKey, TValue>(
        this Collections.Generic.Dictionary<TKey, TValue> dictionary, TKey key, TValue fallback = default)
        => dictionary.TryGetValue(key, out var value) ? value : fallback;

    /// <summary>
    /// Lets foreach (var (key, value) in dictionary) split each pair into two variables.
    /// </summary>
    public static void Deconstruct<TKey, TValue>(
        this Collections.Generic.KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        => (key, value) = (pair.Key, pair.Value);

    // `IEnumerable.Order` is more or less just the orderby LINQ keyword.
    public static Linq.IOrderedEnumerable<T> Order<T>(this Collections.Generic.IEnumerable<T> source)
        => Linq.Enumerable.OrderBy(source, x => x);
    /// <summary>
    /// A null comparer makes OrderBy use the default comparer for T.
    /// </summary>
    public static Linq.IOrderedEnumerable<T> Order<T>(
        this Collections.Generic.IEnumerable<T> source, Collections.Generic.IComparer<T> comparer)
        => Linq.Enumerable.OrderBy(source, x => x, comparer);

    /// <summary>
    /// Deferred: nothing is read until the result is enumerated, and source is walked again on each
    /// enumeration.
    /// </summary>
    public static Collections.Generic.IEnumerable<T> Append<T>(
        this Collections.Generic.IEnumerable<T> source, T item)
    {
        foreach (var value in source)
            yield return value;
        yield return item;
    }
    public static Collections.Generic.IEnumerable<T> TakeLast<T>(
        this Collections.Generic.IEnumerable<T> source, int count)
    {
        // Runs at the call and buffers the whole source, so it must be finite; 5 items with count
        // 2 skip 3, a count of zero or less yields nothing, and a count above the length yields
        // everything.
        var list = source.ToList();
        return list.Skip(Math.Max(0, list.Count - count));
    }
    /// <summary>
    /// A null comparer gives default equality; duplicates in source collapse to one entry.
    /// </summary>
    public static Collections.Generic.HashSet<T> ToHashSet<T>(
        this Collections.Generic.IEnumerable<T> source, Collections.Generic.IEqualityComparer<T> comparer = null)
        => new(source, comparer);
}

public static class RandomEx
{
    /// <summary>
    /// ThreadStatic gives each thread its own instance, so concurrent calls never share one Random;
    /// with no initializer, each thread creates its own through ??= on first use.
    /// </summary>
    [ThreadStatic] private static Random random;
    private static int seed = Environment.TickCount;
    /// <summary>
    /// Each new thread's Random takes the next seed through Interlocked.Increment, so threads
    /// starting in the same tick still get different sequences.
    /// </summary>
    public static Random Shared => random ??= new Random(Threading.Interlocked.Increment(ref seed));
}

public static class PathEx
{
    /// <summary>
    /// GetFullPath normalizes both paths first, then segments split on the main separator are
    /// compared ignoring case; when even the first segment differs, as with two drive letters, the
    /// full target path is returned.
    /// </summary>
    public static string GetRelativePath(string relativeTo, string path)
    {
        var from = IO.Path.GetFullPath(relativeTo).TrimEnd(
            IO.Path.DirectorySeparatorChar, IO.Path.AltDirectorySeparatorChar);
        var to = IO.Path.GetFullPath(path);

        // The same directory, ignoring a trailing separator on either side, gives ".".
        if (string.Equals(from, to.TrimEnd(IO.Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return ".";

        var fromParts = from.Split(IO.Path.DirectorySeparatorChar);
        var toParts = to.Split(IO.Path.DirectorySeparatorChar);

        var common = 0;
        // Counts leading segments equal on both sides; from C:\a\b to C:\a\c\d that is 2, C: and
        // a.
        while (common < fromParts.Length && common < toParts.Length &&
            string.Equals(fromParts[common], toParts[common], StringComparison.OrdinalIgnoreCase))
            common++;

        if (common == 0)
            return to;

        // One ".." per remaining base segment; from C:\a\b to C:\a\c\d gives ..\c\d. The target's
        // trailing separator stays after a part of its own (C:\a to C:\a\b\ gives b\), but alone it
        // adds nothing (C:\a\b to C:\a\ gives ..).
        return string.Join(IO.Path.DirectorySeparatorChar.ToString(),
            Enumerable.Repeat("..", fromParts.Length - common).Concat(toParts.Skip(common).Where((part, i) => i > 0 || part.Length > 0)).ToArray());
    }
}

public static class FileEx
{
    /// <remarks>
    /// `File.Move(string, string, bool overwrite)` is .NET Core 3.0 only.
    /// </remarks>
    public static void Move(string source, string destination, bool overwrite)
    {
        if (overwrite && IO.File.Exists(destination))
        {
            // Prefer `File.Replace` to `File.Move` if possible since it will preserve the original file.
            // If the files are on different volumes however, this will not work.
            try
            {
                // Passing null for the backup path keeps no copy of the replaced file.
                IO.File.Replace(source, destination, null);
                return;
            }
            catch (Exception ex) when ((ex is IO.IOException or PlatformNotSupportedException or UnauthorizedAccessException) && IO.File.Exists(source))
            {
                // Falls back to delete then move, so a failure between the two loses the old
                // destination. A missing source fails Replace itself and leaves the destination.
                IO.File.Delete(destination);
            }
        }

        // Reached when the destination does not exist, when overwrite is false, or after the
        // delete; if the destination still exists here, File.Move throws IOException.
        IO.File.Move(source, destination);
    }
}

public static class TimeShims
{
    private static readonly DateTime Epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Counts whole ticks, so the last tick before a boundary never rounds up into it. Floor rounds
    /// times before the epoch toward negative infinity; half a second before gives -1, not 0.
    /// </summary>
    public static long ToUnixTimeSeconds(this DateTimeOffset time) => (long)Math.Floor((time.UtcDateTime - Epoch).Ticks / (decimal)TimeSpan.TicksPerSecond);
    /// <summary>
    /// Floors the same way as seconds: 1.5 ms before the epoch gives -2.
    /// </summary>
    public static long ToUnixTimeMilliseconds(this DateTimeOffset time) => (long)Math.Floor((time.UtcDateTime - Epoch).Ticks / (decimal)TimeSpan.TicksPerMillisecond);
}

public static class NetShims
{
    /// <remarks>
    /// This is not public in the BCL, so we have to implement it ourselves.
    /// For instance, "::ffff:1.1.1.1" is IPv4-mapped, but "::1.1.1.1" is not.
    /// </remarks>
    public static bool IsMappedIPv4(this Net.IPAddress address)
    {
        if (address.AddressFamily != Net.Sockets.AddressFamily.InterNetworkV6)
            return false;

        // An IPv6 address has 16 bytes; a mapped one is ten zero bytes, two 0xFF bytes, then the
        // four IPv4 bytes.
        var bytes = address.GetAddressBytes();

        // Ensure the first 10 bytes are 0.
        for (var i = 0; i < 10; i++)
            if (bytes[i] != 0)
                return false;

        // Ensure bytes 10 and 11 are 255.
        return bytes[10] == 255 && bytes[11] == 255;
    }

    /// <remarks>
    /// This is not public in the BCL, so we have to implement it ourselves.
    /// </remarks>
    public static Net.IPAddress ToIPv4(this Net.IPAddress address)
    {
        // Takes the last four bytes, so the input must be a 16-byte IPv6 address, best checked
        // with IsMappedIPv4 first; a 4-byte IPv4 input throws IndexOutOfRangeException.
        var bytes = address.GetAddressBytes();
        return new Net.IPAddress([bytes[12], bytes[13], bytes[14], bytes[15]]);
    }

    /// <summary>
    /// FromAsync wraps the Begin/End pair, so the task completes with the next incoming request's
    /// context.
    /// </summary>
    public static Threading.Tasks.Task<Net.HttpListenerContext> GetContextAsync(this Net.HttpListener listener)
        => Threading.Tasks.Task<Net.HttpListenerContext>.Factory.FromAsync(
            listener.BeginGetContext, listener.EndGetContext, null);
}

public static class DnsEx
{
    /// <summary>
    /// host travels as the first argument FromAsync passes on to BeginGetHostAddresses.
    /// </summary>
    public static Threading.Tasks.Task<Net.IPAddress[]> GetHostAddressesAsync(string host)
        => Threading.Tasks.Task<Net.IPAddress[]>.Factory.FromAsync(
            Net.Dns.BeginGetHostAddresses, Net.Dns.EndGetHostAddresses, host, null);
}

public static class CancelSource
{
    // This is considerably less verbose than using Task.Delay and being paranoid about firing unnecessarily.

    public static Threading.CancellationTokenSource After(TimeSpan delay)
    {
        // The caller owns the returned source and disposes it when it is no longer needed.
        var source = new Threading.CancellationTokenSource();
        Threading.Tasks.TaskAwaitExtensions.CancelAfter(source, delay);
        return source;
    }

    /// <summary>
    /// 1500 milliseconds becomes a delay of 1.5 seconds.
    /// </summary>
    public static Threading.CancellationTokenSource After(int milliseconds)
        => After(TimeSpan.FromMilliseconds(milliseconds));
}

#pragma warning restore CA1812

/// <remarks>
/// Greatly helps the readability of simple tuple hashcode implementations.
/// </remarks>
static class TupleHash
{
    /// <summary>
    /// Starts at 17, then for each item multiplies by 31 and adds its hash, with null counting as
    /// 0, so order matters: Combine(1, 2) is (527+1)*31+2 = 16370, while Combine(2, 1) is 16400.
    /// Overflow wraps in an unchecked context.
    /// </summary>
    public static int Combine(params object[] items)
    {
        const int multiplier = 31; // prime number
        var count = items.Length;
        var hash = 17;
        for (var i = 0; i < count; i++)
            hash = hash * multiplier + (items[i]?.GetHashCode() ?? 0);
        return hash;
    }

    /// <summary>
    /// Nulls print as empty text, so Show(1, null) gives "(1, )".
    /// </summary>
    public static string Show(params object[] items)
        => $"({string.Join(", ", items.Select(i => i?.ToString() ?? ""))})";
}

/// <summary>
/// Fields are public and mutable; changing one after the tuple is stored as a hash key changes its
/// hash.
/// </summary>
public struct ValueTuple<T1>(T1 item1) : IEquatable<ValueTuple<T1>>
{
    public T1 Item1 = item1;

    public bool Equals(ValueTuple<T1> o) => Collections.Generic.EqualityComparer<T1>.Default.Equals(Item1, o.Item1);
    /// <summary>
    /// A boxed tuple with different element types never equals this one.
    /// </summary>
    public override bool Equals(object obj) => obj is ValueTuple<T1> o && Equals(o);

    public override int GetHashCode() => TupleHash.Combine(Item1);

    public override string ToString() => TupleHash.Show(Item1);
}

public struct ValueTuple<T1, T2>(T1 item1, T2 item2) : IEquatable<ValueTuple<T1, T2>>
{
    public T1 Item1 = item1;
    public T2 Item2 = item2;

    /// <summary>
    /// Compares items in order with each type's default comparer and stops at the first mismatch.
    /// </summary>
    public bool Equals(ValueTuple<T1, T2> o) =>
        Collections.Generic.EqualityComparer<T1>.Default.Equals(Item1, o.Item1) &&
        Collections.Generic.EqualityComparer<T2>.Default.Equals(Item2, o.Item2);
    public override bool Equals(object obj) => obj is ValueTuple<T1, T2> o && Equals(o);

    public override int GetHashCode() => TupleHash.Combine(Item1, Item2);

    public override string ToString() => TupleHash.Show(Item1, Item2);
}

public struct ValueTuple<T1, T2, T3>(T1 item1, T2 item2, T3 item3) : IEquatable<ValueTuple<T1, T2, T3>>
{
    public T1 Item1 = item1;
    public T2 Item2 = item2;
    public T3 Item3 = item3;

    /// <summary>
    /// Three-item form of the same item-by-item comparison.
    /// </summary>
    public bool Equals(ValueTuple<T1, T2, T3> o) =>
        Collections.Generic.EqualityComparer<T1>.Default.Equals(Item1, o.Item1) &&
        Collections.Generic.EqualityComparer<T2>.Default.Equals(Item2, o.Item2) &&
        Collections.Generic.EqualityComparer<T3>.Default.Equals(Item3, o.Item3);
    public override bool Equals(object obj) => obj is ValueTuple<T1, T2, T3> o && Equals(o);

    public override int GetHashCode() => TupleHash.Combine(Item1, Item2, Item3);

    public override string ToString() => TupleHash.Show(Item1, Item2, Item3);
}

/// <summary>
/// Stores a from-end position as its bitwise complement, so one int holds both kinds: 3 stays 3, ^0
/// is stored as -1 and ^3 as -4.
/// </summary>
public readonly struct Index : IEquatable<Index>
{
    private readonly int value;

    public Index(int value, bool fromEnd = false)
    {
        // Negative input is rejected for both kinds, since only a negative stored value marks an
        // index as counted from the end.
        if (value < 0)
            throw new ArgumentOutOfRangeException(nameof(value));
        this.value = fromEnd ? ~value : value;
    }

    /// <summary>
    /// Takes an already encoded value; the unused int only tells it apart from the public
    /// constructor.
    /// </summary>
    private Index(int raw, int _) => value = raw;

    public static Index Start => new(0, 0);
    public static Index End => new(-1, 0);

    public static Index FromStart(int value) => new(value);
    public static Index FromEnd(int value) => new(value, true);

    public int Value => value >= 0 ? value : ~value;
    public bool IsFromEnd => value < 0;
    /// <summary>
    /// For ^2 on length 5 the stored value is -3, so the offset is 5 + (-3) + 1 = 3; nothing checks
    /// the result against length.
    /// </summary>
    public int GetOffset(int length) => value >= 0 ? value : length + value + 1;

    /// <summary>
    /// Lets a plain int stand where an Index is expected, always counted from the start; a negative
    /// int throws.
    /// </summary>
    public static implicit operator Index(int value) => FromStart(value);

    public bool Equals(Index other) => value == other.value;
    public override bool Equals(object obj) => obj is Index index && Equals(index);

    /// <summary>
    /// The encoded value is its own hash, so ^0 hashes to -1.
    /// </summary>
    public override int GetHashCode() => value;

    /// <summary>
    /// A from-end index prints with a caret, as "^3"; otherwise the bare number, as "3".
    /// </summary>
    public override string ToString() =>
        IsFromEnd ? "^" + Value.ToString() : Value.ToString();
}
