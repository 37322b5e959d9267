namespace FenmeNo.ModuleUpdater;

/// <summary>
/// Admits grant operations while no module update holds it. Each admitted operation holds a lease
/// until it is disposed; an update closes the gate and waits for the leases to drain.
/// </summary>
public sealed class ModuleUpdateGate
{
    private readonly object sync = new();
    private bool open = true;
    private int active;
    private TaskCompletionSource? drained;

    public bool IsOpen { get { lock (sync) return open; } }

    public int Active { get { lock (sync) return active; } }

    /// <summary>
    /// Returns a lease that counts the caller as active until disposed (a second Dispose does
    /// nothing), or null while an update holds the gate.
    /// </summary>
    public IDisposable? Enter()
    {
        lock (sync)
        {
            if (!open) return null;
            active++;
        }
        return new Lease(this);
    }

    /// <summary>
    /// Refuses new leases, then waits until none is active (true) or the timeout passes (false).
    /// The gate stays closed either way until Open is called.
    /// </summary>
    public async Task<bool> CloseAndDrainAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        Task wait;
        lock (sync)
        {
            open = false;
            if (active == 0) return true;
            drained ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            wait = drained.Task;
        }
        try
        {
            await wait.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException) { return false; }
    }

    public void Open()
    {
        lock (sync) open = true;
    }

    private void Leave()
    {
        TaskCompletionSource? done = null;
        lock (sync)
        {
            if (--active == 0) (done, drained) = (drained, null);
        }
        done?.TrySetResult();
    }

    private sealed class Lease(ModuleUpdateGate gate) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0) gate.Leave();
        }
    }
}
