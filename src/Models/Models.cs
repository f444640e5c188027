/*
 * Holds the shared model types: task and platform enums, and a task record whose status, progress
 * and message are guarded by a lock for access across threads. It also holds a progress report
 * that derives a percentage, and a per-platform URL builder whose display names are indexed by
 * Platform value.
 */
using System;
using System.Runtime.CompilerServices;

namespace GarriTra.Models;

public enum TaskStatus
{
    Pending,
    Running,
    Completed,
    Cancelled,
    Failed
}

public enum Platform
{
    Taobao,
    Tmall,
    Pdd,
    Alibaba1688,
    Jd,
    Custom
}

public class ProcessingTask : IDisposable
{
    /// <summary>
    /// One lock guards every field, so each property read or write is atomic on its own. The two
    /// writes in UpdateProgress happen in separate lock sections.
    /// </summary>
    private readonly object _lock = new();
    private TaskStatus _status = TaskStatus.Pending;
    private double _progress;
    private string _statusMessage;
    private bool _isCancellationRequested;

    public TaskStatus Status
    {
        get { lock (_lock) return _status; }
        set { lock (_lock) _status = value; }
    }

    public double Progress
    {
        get { lock (_lock) return _progress; }
        set { lock (_lock) _progress = value; }
    }

    public string StatusMessage
    {
        get { lock (_lock) return _statusMessage; }
        set { lock (_lock) _statusMessage = value; }
    }

    public bool IsCancellationRequested
    {
        // The flag is read-only from outside. Only RequestCancellation sets it, and nothing here
        // clears it.
        get { lock (_lock) return _isCancellationRequested; }
    }

    public void RequestCancellation()
    {
        lock (_lock) _isCancellationRequested = true;
    }

    public void UpdateProgress(double progress, string? message = null)
    {
        Progress = progress;
        // A null message keeps the previous StatusMessage.
        if (message != null) StatusMessage = message;
    }

    public virtual void Dispose() { }
}

public class ProgressReport
{
    public double Progress { get; set; }
    public string Message { get; set; }
    public long ItemsProcessed { get; set; }
    public long TotalItems { get; set; }
    
    /// <summary>
    /// When TotalItems is positive, the item counts are used: 25,000 of 100,000 gives 25. Otherwise
    /// Progress is returned as given.
    /// </summary>
    public double Percentage => TotalItems > 0 ? (double)ItemsProcessed / TotalItems * 100 : Progress;
}

public static class PlatformUrls
{
    /// <summary>
    /// The order matches the Platform enum, so Names[(int)platform] gives the display name for a
    /// platform.
    /// </summary>
    public static readonly string[] Names = { "淘宝", "天猫", "拼多多", "1688", "京东", "自定义" };
    
    /// <summary>
    /// Custom, or any other value, returns the id itself unchanged.
    /// </summary>
    public static string GetUrl(Platform platform, string id) => platform switch
    {
        Platform.Taobao => $"https://item.taobao.com/item.htm?id={id}",
        Platform.Tmall => $"https://detail.tmall.com/item.htm?id={id}",
        Platform.Pdd => $"https://mobile.yangkeduo.com/goods.html?goods_id={id}",
        Platform.Alibaba1688 => $"https://detail.1688.com/offer/{id}.html",
        Platform.Jd => $"https://item.jd.com/{id}.html",
        _ => id
    };
}
