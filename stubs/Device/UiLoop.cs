// Stand-in for the phone: the main thread, a work queue the host pumps (dispatcher + SynchronizationContext).
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace VelteTec.Stubs.Device;

sealed class UiLoop(Action<Exception> onError) : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly ConcurrentQueue<Action> queue = new();
    readonly SemaphoreSlim signal = new(0);
    public Thread Thread = Thread.CurrentThread;

    public override void Post(SendOrPostCallback d, object? state) { queue.Enqueue(() => d(state)); signal.Release(); }
    public override SynchronizationContext CreateCopy() => this;

    // Runs one queued item, waiting up to waitMs for it; false when none came.
    public bool RunOne(int waitMs)
    {
        if (!signal.Wait(waitMs) || !queue.TryDequeue(out var work)) return false;
        try { work(); } catch (Exception e) { onError(e); }
        return true;
    }

    public bool IsDispatchRequired => Thread.CurrentThread != Thread;
    public bool Dispatch(Action action) { Post(_ => action(), null); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action) { _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action)); return true; }
    public IDispatcherTimer CreateTimer() => throw new NotSupportedException("no timers on the phone stand-in");
    public IDispatcher? GetForCurrentThread() => this;
}
