using Server76.Logic.Common;

namespace Server76.Common;

/// <summary>
/// Starts work on the thread pool and logs what it throws, so no exception goes unobserved.
/// </summary>
public static class SafeTask
{
    public static Task Start(Action action, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            try { action(); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
            catch (Exception ex) { Logging.Write(LogLevel.Error, "Task failed: {0}", ex); }
        }, cancellationToken);
    }

    public static Task Start(Func<Task> action, CancellationToken cancellationToken = default)
    {
        return Task.Run(async () =>
        {
            try { await action(); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
            catch (Exception ex) { Logging.Write(LogLevel.Error, "Task failed: {0}", ex); }
        }, cancellationToken);
    }
}
