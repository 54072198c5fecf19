namespace QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;

/// <summary>
/// Bounded process-local FIFO for remote scanner cloud pending items (default max depth 25).
/// Single-consumer-friendly for one edge gate PC; serialization uses a lock, not TPL Dataflow.
/// </summary>
public sealed class RemoteScannerFifo
{
    private readonly int _maxDepth;
    private readonly object _gate = new();
    private readonly Queue<RemoteScannerPendingItem> _queue = new();
    /// <summary>
    /// _seen outlives dequeue, so an id is never queued again until Clear, even after it has been
    /// processed.
    /// </summary>
    private readonly HashSet<long> _seen = [];

    public RemoteScannerFifo(int maxDepth = 25)
    {
        // A depth of zero or below is raised to one.
        _maxDepth = Math.Max(1, maxDepth);
    }

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _queue.Count;
            }
        }
    }

    /// <summary>Adds new items in API order up to <see cref="_maxDepth"/>; skips duplicates and expired entries.</summary>
    public int EnqueueNew(IEnumerable<RemoteScannerPendingItem> items, DateTime utcNow)
    {
        ArgumentNullException.ThrowIfNull(items);

        int added = 0;
        lock (_gate)
        {
            foreach (RemoteScannerPendingItem item in items)
            {
                // Known ids are skipped before the depth check, so duplicates never take up
                // capacity.
                if (_seen.Contains(item.QueueId))
                {
                    continue;
                }

                if (item.ExpiresAtUtc is { } exp && exp <= utcNow)
                {
                    continue;
                }

                // Once full, the rest of the batch is dropped rather than skipped one by one,
                // which keeps API order; later polls can add them as space frees.
                if (_queue.Count >= _maxDepth)
                {
                    break;
                }

                _queue.Enqueue(item);
                _seen.Add(item.QueueId);
                added++;
            }
        }

        return added;
    }

    /// <summary>Dequeues the next non-expired item, or <c>null</c> when empty.</summary>
    public RemoteScannerPendingItem? TryDequeue(DateTime utcNow)
    {
        lock (_gate)
        {
            while (_queue.Count > 0)
            {
                RemoteScannerPendingItem item = _queue.Dequeue();
                // Items can expire while waiting; such items are thrown away here and the next one
                // is tried, so a non-null result was unexpired at utcNow.
                if (item.ExpiresAtUtc is { } exp && exp <= utcNow)
                {
                    continue;
                }

                return item;
            }

            return null;
        }
    }

    /// <summary>Marks a queue id as already seen so future polls do not re-enqueue the same row.</summary>
    public void MarkProcessed(long queueId)
    {
        lock (_gate)
        {
            _seen.Add(queueId);
        }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            _queue.Clear();
            _seen.Clear();
        }
    }
}
