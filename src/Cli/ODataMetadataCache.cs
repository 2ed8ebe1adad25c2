namespace BraneNia.Cli;

/// <summary>
/// Keyed, single-flight loader for OData schema that can be shared and refreshed without
/// serving an endpoint, geography, namespace or cloud identity versioned schema as another.
/// </summary>
/// <typeparam name="TKey">Complete immutable schema cache identity.</typeparam>
/// <typeparam name="T">Immutable schema payload.</typeparam>
internal sealed class ODataMetadataCache<TKey, T>
    where T : class
{
    private readonly Func<TKey, CancellationToken, Task<T>> load;
    private readonly CancellationToken lifetime;
    private readonly TimeProvider time;
    private readonly Dictionary<TKey, Entry> entries;
    private readonly int capacity;

    /// <param name="load">The loader to execute, at most once per key at a time.</param>
    /// <param name="lifetime">Cancels loading after an external owner shuts down.</param>
    /// <param name="clock">An injectable clock providing reproducible expiry in tests.</param>
    /// <param name="capacity">The maximum number of live keys retained.</param>
    public ODataMetadataCache(
        Func<TKey, CancellationToken, Task<T>> load,
        CancellationToken lifetime,
        TimeProvider? clock = null,
        int capacity = 8)
    {
        this.load = load;
        this.lifetime = lifetime;
        this.capacity = capacity;
        time = clock ?? TimeProvider.System;
        entries = [];
    }

    /// <summary>
    /// Returns the fresh or last known schema for <paramref name="key" />, creating
    /// one shared pending load when needed.
    /// </summary>
    public Snapshot GetOrLoad(TKey key, bool retryFailure = false)
    {
        var now = time.GetUtcNow();
        if (entries.TryGetValue(key, out var entry))
        {
            if (!entry.Pending.IsCompleted)
                return new(entry.Previous, Pending: entry.Pending);
            if (entry.Pending.IsFaulted || entry.Pending.IsCanceled)
            {
                _ = entry.Pending.Exception;
                return now - entry.StartedAt < TimeSpan.FromSeconds(15)
                    ? new(entry.Previous)
                    : Reload(key, entry.Previous, now);
            }
            var completed = entry.Pending.Result;
            var value = completed.Value ?? (completed.SignInRequired ? null! : entry.Previous);
            var retryAfter = completed.Value is null ? TimeSpan.FromSeconds(15) : TimeSpan.FromMinutes(10);
            if (now - completed.CompletedAt < retryAfter && (!retryFailure || completed.Value is not null))
                return new(value, completed.SignInRequired);
            return Reload(key, value, now, completed.SignInRequired);
        }
        if (entries.Count >= capacity)
        {
            var oldest = entries.MinBy(candidate => candidate.Value.StartedAt);
            entries.Remove(oldest.Key);
        }
        return Reload(key, null!, now);
    }

    /// <summary> Replaces the cached schema identity and starts one shared asynchronous load. </summary>
    private Snapshot Reload(TKey key, T previous, DateTimeOffset now, bool signInRequired = false)
    {
        var entry = Start(key, previous, now);
        entries[key] = entry;
        return new(previous, signInRequired, entry.Pending);
    }

    /// <summary>Creates a task whose protocol calls participate in cancellation.</summary>
    private Entry Start(TKey key, T previous, DateTimeOffset now) =>
        new(Task.Run(async () =>
        {
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            cancellation.CancelAfter(TimeSpan.FromSeconds(60));
            try
            {
                var value = await load(key, cancellation.Token).ConfigureAwait(false);
                return new Result(value, false, time.GetUtcNow());
            }
            catch (BraneNia.Connections.SignInRequiredException)
            {
                return new Result(null!, true, time.GetUtcNow());
            }
        }), previous, now);

    /// <summary>An immutable view of the last completed schema and an optional background replacement.</summary>
    internal readonly record struct Snapshot(T Value, bool SignInRequired = false, Task? Pending = null)
    {
        public bool Loading => Pending is not null;
    }

    /// <summary>The current replacement and the schema that remains available while it runs.</summary>
    private sealed record Entry(Task<Result> Pending, T Previous, DateTimeOffset StartedAt);

    /// <summary>The result of an immutable schema replacement attempt.</summary>
    private sealed record Result(T Value, bool SignInRequired, DateTimeOffset CompletedAt);
}
