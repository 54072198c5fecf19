// Compat: static and instance members that .NET Framework 4.8 (or the netstandard2.0 builds of
// the packages) lack and the Polyfill package does not add, written as C# 14 extension members so
// the calling code reads as it does on .NET 8+.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;

namespace System;

public static class FrameworkExtensions
{
    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(int)
    {
        public static int Parse(ReadOnlySpan<char> s, IFormatProvider? provider) =>
            int.Parse(s.ToString(), System.Globalization.NumberStyles.Integer, provider);

        public static int Parse(ReadOnlySpan<char> s, System.Globalization.NumberStyles style, IFormatProvider? provider) =>
            int.Parse(s.ToString(), style, provider);
    }

    extension(Environment)
    {
        /// <summary>Milliseconds since an arbitrary start, as a 64-bit value that does not wrap.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    extension(Task)
    {
        public static Task Delay(TimeSpan delay, TimeProvider timeProvider, CancellationToken cancellationToken) =>
            timeProvider.Delay(delay, cancellationToken);
    }

    /// <summary>
    /// <c>Split(separators, RemoveEmptyEntries | TrimEntries)</c>: each part trimmed, empty parts
    /// dropped (the framework rejects the TrimEntries flag).
    /// </summary>
    public static string[] SplitTrimmed(this string value, params char[]? separators) =>
        value.Split(separators).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();

    public static async IAsyncEnumerable<T> ReadAllAsync<T>(this ChannelReader<T> reader, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
        {
            while (reader.TryRead(out var item))
                yield return item;
        }
    }

    public static Task<SqliteTransaction> BeginTransactionAsync(this SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(connection.BeginTransaction());
    }

    public static Task CommitAsync(this SqliteTransaction transaction, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        transaction.Commit();
        return Task.CompletedTask;
    }
}
