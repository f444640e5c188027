using GarriTra.Models;
using GarriTra.Services;
using Xunit;
using TaskStatus = GarriTra.Models.TaskStatus;

namespace GarriTra.Tests;

public class TaskManagerTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    [Fact]
    public async Task EnqueuedTasks_Run_ReportProgress_AndEndCompleted()
    {
        using var manager = new TaskManager();
        var completed = new List<TaskInfo>();
        var bothDone = Signal<bool>();
        var progress = Signal<(string, double)>();
        manager.TaskCompleted += info =>
        {
            lock (completed) { completed.Add(info); if (completed.Count == 2) bothDone.TrySetResult(true); }
        };
        manager.ProgressUpdated += (name, value) => progress.TrySetResult((name, value));

        manager.EnqueueTask(async (ct, p) => { await Task.Yield(); p.Report(50); }, "one");
        manager.EnqueueTask(async (ct, p) => await Task.Yield(), "two");

        await bothDone.Task.WaitAsync(Wait);
        Assert.Equal(new[] { "one", "two" }, completed.Select(i => i.Name).Order());
        Assert.All(completed, i => Assert.Equal(TaskStatus.Completed, i.Status));
        Assert.Equal(("one", 50.0), await progress.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task ThrowingTask_EndsFailed_WithItsException()
    {
        using var manager = new TaskManager();
        var failed = Signal<(TaskInfo, Exception)>();
        manager.TaskFailed += (info, ex) => failed.TrySetResult((info, ex));
        var boom = new InvalidOperationException("boom");

        manager.EnqueueTask(async (ct, p) => { await Task.Yield(); throw boom; }, "bad");

        var (info, exception) = await failed.Task.WaitAsync(Wait);
        Assert.Same(boom, exception);
        Assert.Same(boom, info.Exception);
        Assert.Equal(TaskStatus.Failed, info.Status);
    }

    [Fact]
    public async Task CancelAllTasks_EndsAWaitingTaskCancelled_AndDisposeRefusesNewTasks()
    {
        var manager = new TaskManager();
        var started = Signal<bool>();
        var ended = Signal<TaskInfo>();
        manager.TaskCompleted += info => ended.TrySetResult(info);
        manager.EnqueueTask(async (ct, p) =>
        {
            started.TrySetResult(true);
            await Task.Delay(Timeout.Infinite, ct);
        }, "waiting");

        await started.Task.WaitAsync(Wait);
        manager.CancelAllTasks();

        Assert.Equal(TaskStatus.Cancelled, (await ended.Task.WaitAsync(Wait)).Status);
        manager.Dispose();
        Assert.Throws<ObjectDisposedException>(() => manager.EnqueueTask((ct, p) => Task.CompletedTask, "late"));
    }
}
