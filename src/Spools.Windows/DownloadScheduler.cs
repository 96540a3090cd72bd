/*
 * Controls how many downloads run at once and adapts that limit to measured throughput. Callers
 * await StartAsync to get a slot, call Promote to push an item ahead of the limit, and call Finish
 * exactly when done. Finish frees the slot, feeds the byte count into a throughput sample and
 * admits waiters, lowest NeededAt first. While any promoted item is active, no ordinary item is
 * admitted. All state is guarded by one lock.
 */
namespace Spools.Windows;

internal sealed class DownloadScheduler
{
    internal sealed class Admission
    {
        /// <summary>
        /// Continuations run asynchronously, because TrySetResult is called while the lock is held.
        /// </summary>
        internal readonly TaskCompletionSource Ready =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal readonly long NeededAt;
        internal bool Blocking;
        /// <summary>
        /// Setting this makes later Finish and Promote calls on the same item no-ops.
        /// </summary>
        internal bool Finished;

        public Admission(long neededAt) => NeededAt = neededAt;
    }

    private ClientConfiguration configuration;
    private readonly TimeProvider clock;
    private readonly object sync = new();
    private readonly HashSet<Admission> active = [];
    private readonly List<Admission> waiting = [];
    private int limit = 16;
    /// <summary>
    /// Holds the limit before an increase and the rate measured at that limit, kept until the next
    /// saturated sample judges the increase.
    /// </summary>
    private (int Limit, double Rate)? probe;
    private int cooldown;
    private long? sampleStart;
    private long sampleBytes;
    /// <summary>
    /// Cleared when a slot frees with nothing waiting, so a sample where demand stayed below the
    /// limit never raises it.
    /// </summary>
    private bool saturated = true;

    public DownloadScheduler(ClientConfiguration configuration, TimeProvider? timeProvider = null)
    {
        this.configuration = configuration;
        clock = timeProvider ?? TimeProvider.System;
    }

    internal async Task StartAsync(Admission item, CancellationToken cancellationToken)
    {
        lock (sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Promoted items bypass the limit. Other items need a free slot and no promoted item
            // active.
            if (item.Blocking || active.Count < limit && !active.Any(value => value.Blocking))
                Admit(item);
            else waiting.Add(item);
        }
        // On cancellation, Finish with zero bytes pulls the item from the queue or releases its
        // slot.
        try { await item.Ready.Task.WaitAsync(cancellationToken); }
        catch { Finish(item, 0); throw; }
    }

    internal void Promote(Admission item)
    {
        lock (sync)
        {
            if (item.Finished) return;
            item.Blocking = true;
            // A queued item is admitted at once; an already active item just becomes blocking.
            if (waiting.Remove(item)) Admit(item);
        }
    }

    internal void Finish(Admission item, long bytes)
    {
        lock (sync)
        {
            if (item.Finished) return;
            item.Finished = true;
            var removed = active.Remove(item);
            waiting.Remove(item);
            if (removed)
            {
                saturated &= waiting.Count > 0;
                // Only items that held a slot contribute bytes to the sample.
                sampleBytes += bytes;
                Sample();
            }
            while (waiting.Count > 0 && active.Count < limit &&
                   !active.Any(value => value.Blocking))
            {
                var next = waiting.MinBy(value => value.NeededAt)!;
                waiting.Remove(next);
                Admit(next);
            }
        }
    }

    private void Admit(Admission item)
    {
        // A new sample starts when the scheduler goes from idle to busy.
        if (active.Count == 0 && sampleStart is null)
        {
            sampleStart = clock.GetTimestamp();
            sampleBytes = 0;
            saturated = true;
        }
        active.Add(item);
        item.Ready.TrySetResult();
    }

    private void Sample()
    {
        if (sampleStart is not { } start) return;
        var elapsed = clock.GetElapsedTime(start).TotalSeconds;
        // A sample needs at least one second and 8 MiB (8,388,608 bytes); a shorter one keeps
        // accumulating unless everything is idle.
        if (elapsed < 1 || sampleBytes < 8L << 20)
        {
            if (active.Count == 0) sampleStart = null;
            return;
        }
        var rate = sampleBytes / elapsed;
        var previous = limit;
        if (saturated)
        {
            // For example, a baseline of 100 MB/s at 16 followed by 105 MB/s at 24 is under 110.
            // The limit returns to 16, and increases pause for 30 samples.
            if (probe is (var floor, var baseline))
            {
                probe = null;
                if (rate < baseline * 1.10) { limit = floor; cooldown = 30; }
            }
            else if (cooldown > 0) cooldown--;
            else if (limit < 32) { probe = (limit, rate); limit = Math.Min(32, limit * 3 / 2); }
        }
        if (previous != limit)
        {
            // A logging failure is swallowed so it cannot disturb scheduling.
            try
            {
                ClientLog.Write(configuration, "download_concurrency_changed", new
                {
                    previous, limit, bytesPerSecond = rate
                });
            }
            catch (Exception) { }
        }
        sampleStart = active.Count == 0 ? null : clock.GetTimestamp();
        sampleBytes = 0;
        saturated = true;
    }
}
