/*
 * Drives the task manager through its events. Enqueued delegates get a cancellation token and a
 * progress reporter, and outcomes arrive through TaskCompleted, which also reports cancelled
 * tasks, TaskFailed and ProgressUpdated. Waits use signals with a ten-second timeout, so a hang
 * fails the test instead of stalling it.
 */
using GarriTra.Models;
using GarriTra.Services;
using Xunit;
using TaskStatus = GarriTra.Models.TaskStatus;

namespace GarriTra.Tests;

public class TaskManagerTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// RunContinuationsAsynchronously stops the awaiting test code from running inline inside the
    /// manager's event handler.
    /// </summary>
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
            // Completions can arrive on different threads in either order, so the list is locked
            // and names are sorted before comparing.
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
    public async Task TasksThatFinishAtOnce_DoNotStartMoreQueueLoops_SoTheLimitHolds()
    {
        // With a limit of one, two instantly finishing tasks each empty the running list. That
        // must not start extra queue loops that would run the gated tasks side by side.
        using var manager = new TaskManager { MaxConcurrentTasks = 1 };
        var running = 0;
        var maxRunning = 0;
        var done = 0;
        var allDone = Signal<bool>();
        var firstGate = Signal<bool>();
        var laterGate = Signal<bool>();
        manager.TaskCompleted += _ => { if (Interlocked.Increment(ref done) == 5) allDone.TrySetResult(true); };
        async Task Gated(Task gate)
        {
            var now = Interlocked.Increment(ref running);
            lock (manager) maxRunning = Math.Max(maxRunning, now);
            await gate;
            Interlocked.Decrement(ref running);
        }

        // Each of these empties the running list as it ends.
        manager.EnqueueTask((ct, p) => Task.CompletedTask, "quick 1");
        manager.EnqueueTask((ct, p) => Task.CompletedTask, "quick 2");
        manager.EnqueueTask((ct, p) => Gated(firstGate.Task), "first");
        manager.EnqueueTask((ct, p) => Gated(laterGate.Task), "second");
        manager.EnqueueTask((ct, p) => Gated(laterGate.Task), "third");
        // The pauses give any extra loop time to start a second gated task while "first" is still
        // held open.
        await Task.Delay(300);
        firstGate.SetResult(true);
        await Task.Delay(300);
        laterGate.SetResult(true);

        await allDone.Task.WaitAsync(Wait);
        Assert.Equal(1, maxRunning);
    }

    [Fact]
    public async Task ThrowingTask_EndsFailed_WithItsException()
    {
        using var manager = new TaskManager();
        var failed = Signal<(TaskInfo, Exception)>();
        manager.TaskFailed += (info, ex) => failed.TrySetResult((info, ex));
        var boom = new InvalidOperationException("boom");

        // The thrown exception must come back as the very same instance, both in the event and on
        // TaskInfo.
        manager.EnqueueTask(async (ct, p) => { await Task.Yield(); throw boom; }, "bad");

        var (info, exception) = await failed.Task.WaitAsync(Wait);
        Assert.Same(boom, exception);
        Assert.Same(boom, info.Exception);
        Assert.Equal(TaskStatus.Failed, info.Status);
    }

    [Fact]
    public async Task CancelAllTasks_EndsRunningAndQueuedTasksCancelled_LaterTasksStillRun_AndDisposeRefusesNewTasks()
    {
        var manager = new TaskManager { MaxConcurrentTasks = 1 };
        var started = Signal<bool>();
        var ended = new Dictionary<string, TaskStatus>();
        var threeEnded = Signal<bool>();
        manager.TaskCompleted += info =>
        {
            lock (ended) { ended[info.Name] = info.Status; if (ended.Count == 3) threeEnded.TrySetResult(true); }
        };
        manager.EnqueueTask(async (ct, p) =>
        {
            started.TrySetResult(true);
            // This waits until the token is cancelled, so the task is still running when
            // CancelAllTasks is called.
            await Task.Delay(Timeout.Infinite, ct);
        }, "waiting");
        manager.EnqueueTask((ct, p) => Task.Delay(1, ct), "queued");

        await started.Task.WaitAsync(Wait);
        manager.CancelAllTasks();
        // Enqueued after cancelling, this task must still complete, so cancelling leaves the
        // manager usable.
        manager.EnqueueTask((ct, p) => Task.CompletedTask, "after");

        await threeEnded.Task.WaitAsync(Wait);
        Assert.Equal(TaskStatus.Cancelled, ended["waiting"]);
        Assert.Equal(TaskStatus.Cancelled, ended["queued"]);
        Assert.Equal(TaskStatus.Completed, ended["after"]);
        // Disposed by hand instead of with using, so that a later EnqueueTask can be checked for
        // ObjectDisposedException.
        manager.Dispose();
        Assert.Throws<ObjectDisposedException>(() => manager.EnqueueTask((ct, p) => Task.CompletedTask, "late"));
    }
}
