/*
 * Runs queued async jobs up to a concurrency limit. EnqueueTask wraps a job in a TaskInfo and
 * queues it. A single background loop, started by the first enqueue, dequeues jobs and starts
 * them. Each run updates its TaskInfo and raises events for progress, completion, cancellation or
 * failure. CancelAllTasks cancels running jobs through the shared token source, marks queued jobs
 * cancelled and swaps in a new source. Dispose makes the loop exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarriTra.Models;
using TaskStatus = GarriTra.Models.TaskStatus;

namespace GarriTra.Services;

public class TaskManager : IDisposable
{
    private readonly ConcurrentQueue<TaskInfo> _taskQueue = new();
    private CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Only the queue loop reads or writes this list, which is why it has no lock.
    /// </summary>
    private readonly List<Task> _runningTasks = new();
    private bool _isDisposed;
    private int _queueLoopStarted;

    public event Action<TaskInfo>? TaskStarted;
    public event Action<TaskInfo>? TaskCompleted;
    public event Action<TaskInfo, Exception>? TaskFailed;
    public event Action<string, double>? ProgressUpdated;

    /// <summary>
    /// The limit is read each time the loop starts a job, so a change applies to later jobs.
    /// </summary>
    public int MaxConcurrentTasks { get; set; } = 4;

    public void EnqueueTask(
        Func<CancellationToken, IProgress<double>, Task> taskFunc,
        string taskName)
    {
        if (_isDisposed)
            throw new ObjectDisposedException(nameof(TaskManager));

        var taskInfo = new TaskInfo
        {
            Name = taskName,
            Status = TaskStatus.Pending,
            Progress = 0,
            StartTime = DateTime.Now,
            TaskFunc = taskFunc
        };

        _taskQueue.Enqueue(taskInfo);

        // The first task starts the one queue loop, which serves the manager until it is disposed.
        if (Interlocked.Exchange(ref _queueLoopStarted, 1) == 0)
        {
            _ = ProcessQueueAsync();
        }

        // TaskStarted fires at enqueue time, while the job is still Pending and before it runs.
        TaskStarted?.Invoke(taskInfo);
    }

    private async Task ProcessQueueAsync()
    {
        while (!_isDisposed)
        {
            if (_taskQueue.TryDequeue(out var taskInfo))
            {
                // Taken before any wait, so a task dequeued before CancelAllTasks sees that
                // cancellation.
                var token = _cancellationTokenSource.Token;

                if (_runningTasks.Count >= MaxConcurrentTasks)
                {
                    // At the limit, the loop waits until any running job finishes. Finished jobs
                    // are pruned only after the new job has been added.
                    await Task.WhenAny(_runningTasks.ToArray());
                }

                var task = ExecuteTaskAsync(taskInfo, token);
                _runningTasks.Add(task);

                _runningTasks.RemoveAll(t => t.IsCompleted);
            }
            else
            {
                // Polls an empty queue every 100 ms until the manager is disposed.
                await Task.Delay(100);
            }
        }
    }

    private async Task ExecuteTaskAsync(TaskInfo taskInfo, CancellationToken token)
    {
        try
        {
            taskInfo.Status = TaskStatus.Running;
            taskInfo.StartTime = DateTime.Now;

            // Progress<T> runs this handler on the synchronization context present when it is
            // built, or on the thread pool if there is none.
            var progress = new Progress<double>(p =>
            {
                taskInfo.Progress = p;
                ProgressUpdated?.Invoke(taskInfo.Name, p);
            });

            await taskInfo.TaskFunc(token, progress);

            // Completed is set only when the job's task finishes without throwing.
            taskInfo.Status = TaskStatus.Completed;
            taskInfo.EndTime = DateTime.Now;
            TaskCompleted?.Invoke(taskInfo);
        }
        catch (OperationCanceledException)
        {
            // A cancelled job is reported through TaskCompleted with Status Cancelled, not through
            // TaskFailed.
            taskInfo.Status = TaskStatus.Cancelled;
            taskInfo.EndTime = DateTime.Now;
            TaskCompleted?.Invoke(taskInfo);
        }
        catch (Exception ex)
        {
            taskInfo.Status = TaskStatus.Failed;
            taskInfo.EndTime = DateTime.Now;
            taskInfo.Exception = ex;
            // For any other exception, the exception is kept on the TaskInfo and passed to
            // TaskFailed.
            TaskFailed?.Invoke(taskInfo, ex);
        }
    }

    public void CancelAllTasks()
    {
        _cancellationTokenSource.Cancel();
        // Tasks still waiting in the queue end cancelled too.
        while (_taskQueue.TryDequeue(out var pending))
        {
            pending.Status = TaskStatus.Cancelled;
            pending.EndTime = DateTime.Now;
            TaskCompleted?.Invoke(pending);
        }
        // A fresh source, so tasks enqueued from now on run.
        _cancellationTokenSource = new();
    }

    public void Dispose()
    {
        if (!_isDisposed)
        {
            // The loop sees this flag on its next pass, which is up to 100 ms later when the queue
            // is idle. Jobs still queued are left untouched.
            _isDisposed = true;
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
        }
    }
}

/// <summary>
/// StartTime is set at enqueue and set again when the job starts running. EndTime stays null until
/// the job ends.
/// </summary>
public class TaskInfo
{
    public string Name { get; set; }
    public TaskStatus Status { get; set; }
    public double Progress { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public Exception? Exception { get; set; }
    public Func<CancellationToken, IProgress<double>, Task>? TaskFunc { get; set; }
}
