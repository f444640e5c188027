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
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly List<Task> _runningTasks = new();
    private bool _isDisposed;

    public event Action<TaskInfo>? TaskStarted;
    public event Action<TaskInfo>? TaskCompleted;
    public event Action<TaskInfo, Exception>? TaskFailed;
    public event Action<string, double>? ProgressUpdated;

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

        // A new queue loop starts only when the running list is empty.
        if (_runningTasks.Count == 0)
        {
            _ = ProcessQueueAsync();
        }

        // Raised at enqueue time, while the task is still Pending, not when it begins executing.
        TaskStarted?.Invoke(taskInfo);
    }

    private async Task ProcessQueueAsync()
    {
        while (!_cancellationTokenSource.Token.IsCancellationRequested && !_isDisposed)
        {
            if (_taskQueue.TryDequeue(out var taskInfo))
            {
                // At the concurrency limit, waits for any running task to finish before starting
                // another.
                if (_runningTasks.Count >= MaxConcurrentTasks)
                {
                    await Task.WhenAny(_runningTasks.ToArray());
                }

                var task = ExecuteTaskAsync(taskInfo);
                _runningTasks.Add(task);

                // Finished tasks are pruned only after a new task is added, so the count can
                // include completed ones.
                _runningTasks.RemoveAll(t => t.IsCompleted);
            }
            else
            {
                // Polls an empty queue every 100 ms; cancelling the token ends the wait with an
                // OperationCanceledException.
                await Task.Delay(100, _cancellationTokenSource.Token);
            }
        }
    }

    private async Task ExecuteTaskAsync(TaskInfo taskInfo)
    {
        try
        {
            taskInfo.Status = TaskStatus.Running;
            taskInfo.StartTime = DateTime.Now;

            // Progress<T> posts to the context captured here, so handlers run there, not on the
            // worker.
            var progress = new Progress<double>(p =>
            {
                taskInfo.Progress = p;
                ProgressUpdated?.Invoke(taskInfo.Name, p);
            });

            await taskInfo.TaskFunc(_cancellationTokenSource.Token, progress);

            taskInfo.Status = TaskStatus.Completed;
            taskInfo.EndTime = DateTime.Now;
            TaskCompleted?.Invoke(taskInfo);
        }
        catch (OperationCanceledException)
        {
            taskInfo.Status = TaskStatus.Cancelled;
            taskInfo.EndTime = DateTime.Now;
            TaskCompleted?.Invoke(taskInfo);
        }
        catch (Exception ex)
        {
            taskInfo.Status = TaskStatus.Failed;
            taskInfo.EndTime = DateTime.Now;
            taskInfo.Exception = ex;
            TaskFailed?.Invoke(taskInfo, ex);
        }
    }

    public void CancelAllTasks()
    {
        _cancellationTokenSource.Cancel();
    }

    public void Dispose()
    {
        if (!_isDisposed)
        {
            _isDisposed = true;
            // Cancel before Dispose so running tasks see the cancellation.
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
        }
    }
}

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
