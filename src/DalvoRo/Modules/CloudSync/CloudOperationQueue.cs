using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.CloudSync;

/// <summary>
/// Runs the cloud operations of one generation. An operation starts on the main loop, and every
/// continuation after an await comes back to the main loop through Drain, so operation code may
/// touch module state freely. Invalidate starts a new generation: the old one's requests are
/// cancelled and its late continuations are dropped instead of run.
/// </summary>
internal sealed class CloudOperationQueue
{
    /// <summary>
    /// A Drain that still finds continuations waiting after this many has met work that keeps
    /// posting without end.
    /// </summary>
    private const int CompletionLimit = 256;

    private sealed class Batch
    {
        internal readonly long Generation;
        internal readonly CancellationTokenSource Cancellation = new();
        internal readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> Completions = new();
        internal int Running;
        internal Batch(long generation) { Generation = generation; }
    }

    /// <summary>
    /// Posts continuations into its batch's queue. A batch that is no longer current takes no
    /// more posts, so those continuations never run.
    /// </summary>
    private sealed class Context : SynchronizationContext
    {
        private readonly CloudOperationQueue _owner;
        internal readonly Batch Batch;
        internal Context(CloudOperationQueue owner, Batch batch) { _owner = owner; Batch = batch; }
        public override void Post(SendOrPostCallback callback, object state)
        {
            if (ReferenceEquals(_owner._current, Batch)) Batch.Completions.Enqueue((callback, state));
        }
        public override void Send(SendOrPostCallback callback, object state) => Post(callback, state);
        public override SynchronizationContext CreateCopy() => this;
    }

    private volatile Batch _current = new(0);

    internal long Generation => _current.Generation;

    /// <summary>
    /// Cancelled when the generation ends.
    /// </summary>
    internal CancellationToken Token => _current.Cancellation.Token;

    /// <summary>
    /// Starts the operation on the calling (main) thread under the current generation. A fault
    /// that escapes the operation is logged.
    /// </summary>
    internal void Run(Func<Task> operation)
    {
        if (operation == null) return;
        Batch batch = _current;
        var context = new Context(this, batch);
        SynchronizationContext previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(context);
        Interlocked.Increment(ref batch.Running);
        Task task;
        try
        {
            task = operation() ?? Task.CompletedTask;
        }
        catch (Exception error)
        {
            task = Task.FromException(error);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
        task.ContinueWith(done =>
        {
            Interlocked.Decrement(ref batch.Running);
            if (done.IsFaulted && ReferenceEquals(_current, batch))
                DiagnosticLog.Warning("CloudSync", "operation", "CLOUD_OPERATION_FAULTED",
                    "generation=" + batch.Generation + " result=operation_ended", done.Exception?.GetBaseException());
        }, TaskContinuationOptions.ExecuteSynchronously);
    }

    /// <summary>
    /// Ends the generation: its requests are cancelled and nothing it posts later runs.
    /// </summary>
    internal void Invalidate()
    {
        Batch old = _current;
        _current = new Batch(old.Generation + 1);
        try { old.Cancellation.Cancel(); }
        catch (AggregateException error)
        {
            DiagnosticLog.Warning("CloudSync", "operation", "CLOUD_CANCEL_CALLBACK_FAILED", "generation=" + old.Generation, error);
        }
    }

    /// <summary>
    /// Runs the waiting continuations of the current generation on the calling (main) thread.
    /// Returns false when more than CompletionLimit were still waiting, which the caller answers
    /// with Invalidate.
    /// </summary>
    internal bool Drain()
    {
        Batch batch = _current;
        var context = new Context(this, batch);
        SynchronizationContext previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            for (int run = 0; run < CompletionLimit; run++)
            {
                if (!ReferenceEquals(_current, batch) || !batch.Completions.TryDequeue(out var item)) return true;
                try
                {
                    item.Callback(item.State);
                }
                catch (Exception error)
                {
                    DiagnosticLog.Warning("CloudSync", "operation", "CLOUD_COMPLETION_FAILED",
                        "generation=" + batch.Generation + " result=completion_skipped", error);
                }
            }
            return !ReferenceEquals(_current, batch) || batch.Completions.IsEmpty;
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>
    /// Pumps continuations until every operation of the current generation has finished or the
    /// timeout passes. Returns true when the queue went idle.
    /// </summary>
    internal bool DrainUntilIdle(TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (!Drain()) return false;
            Batch batch = _current;
            if (Volatile.Read(ref batch.Running) == 0 && batch.Completions.IsEmpty) return true;
            if (DateTime.UtcNow >= deadline) return false;
            Thread.Sleep(5);
        }
    }
}
