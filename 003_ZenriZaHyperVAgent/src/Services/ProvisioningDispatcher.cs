/*
 * Runs queued task ids through a fixed number of concurrent consumers. Callers enqueue ids into an
 * unbounded shared channel. Each id is taken by exactly one consumer, which awaits the processing
 * callback before reading again.
 */
using System.Threading.Channels;

namespace ZenriZa.HyperV.Agent.Services;

public sealed class ProvisioningQueue
{
    /// <summary>
    /// Unbounded, so enqueueing never waits for consumers. Disabling synchronous continuations
    /// keeps a writer from running a consumer's processing inline.
    /// </summary>
    private readonly Channel<string> channel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
    {
        SingleReader = false,
        SingleWriter = false,
        AllowSynchronousContinuations = false
    });

    public ValueTask EnqueueAsync(string taskId, CancellationToken cancellationToken = default) => channel.Writer.WriteAsync(taskId, cancellationToken);
    public IAsyncEnumerable<string> ReadAllAsync(CancellationToken cancellationToken) => channel.Reader.ReadAllAsync(cancellationToken);
}

public static class ProvisioningDispatcher
{
    public static Task RunAsync(ProvisioningQueue queue, int concurrency, Func<string, CancellationToken, Task> process, CancellationToken cancellationToken)
    {
        if (concurrency is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(concurrency));
        // The returned task completes when every consumer stops: on cancellation, when the channel
        // is completed, or when a callback throws, which ends only that consumer's loop.
        return Task.WhenAll(Enumerable.Range(0, concurrency).Select(_ => ConsumeAsync()));

        async Task ConsumeAsync()
        {
            await foreach (var taskId in queue.ReadAllAsync(cancellationToken))
                await process(taskId, cancellationToken);
        }
    }
}
