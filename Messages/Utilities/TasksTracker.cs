using System.Collections.Concurrent;

namespace LensControlService.Utilities;

/// <summary>
/// Keeps the tasks that are still running, so that a shutdown can wait for them.
/// </summary>
public class TasksTracker
{
    private readonly ConcurrentDictionary<Task, byte> tasks = new();

    /// <summary>
    /// Returns the task itself, so a call can be awaited or kept in place.
    /// </summary>
    public Task Add(Task task)
    {
        tasks.TryAdd(task, 0);
        task.ContinueWith(completed => tasks.TryRemove(completed, out _), TaskScheduler.Default);
        return task;
    }

    /// <summary>
    /// Waits at most the timeout; a faulted task rethrows its failure here.
    /// </summary>
    public void WaitForAllTasksToComplete(TimeSpan timeout)
    {
        Task.WhenAll(tasks.Keys).Wait(timeout);
    }
}
