/*
 * Runs the line-processing operations on strings: deduplication from memory or from a file,
 * Fisher–Yates shuffling repeated a set number of times, and building product URLs from ids for
 * one or several platforms. Each loop checks cancellation and reports progress through an optional
 * callback at a fixed item interval, then fills one of the result classes at the end.
 * DeduplicateAsync and ConcatUrlsAsync contain no await, so they run to completion on the caller's
 * thread before returning their task. MultiConcatUrlsAsync awaits those already-finished tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarriTra.Models;

namespace GarriTra.Services;

public static class ProcessingService
{
    public static async Task<DedupResult> DeduplicateAsync(
        IEnumerable<string> lines,
        Action<ProgressReport>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        var result = new DedupResult();
        var seen = new HashSet<string>();
        var duplicates = new List<string>();
        var unique = new List<string>();

        // The input is materialised once, so the total is known for the progress reports.
        var lineList = lines.ToList();
        var totalLines = lineList.Count;
        var processed = 0L;

        foreach (var line in lineList)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Blank or whitespace-only lines count as processed but go into neither list, so
            // UniqueCount plus DuplicateCount can be less than TotalLines.
            if (string.IsNullOrWhiteSpace(line))
            {
                processed++;
                continue;
            }

            // Lines are compared by their trimmed, case-sensitive text, so " abc" and "abc "
            // match.
            var trimmedLine = line.Trim();

            // Every repeat after the first is recorded, so a line seen three times adds two
            // entries to DuplicateLines. Unique lines keep their first-seen order.
            if (seen.Contains(trimmedLine))
            {
                duplicates.Add(trimmedLine);
            }
            else
            {
                seen.Add(trimmedLine);
                unique.Add(trimmedLine);
            }

            processed++;

            // A report is sent every 10,000 counted lines, blanks included. There is no final
            // report, so an input under 10,000 lines produces no report at all.
            if (processed % 10000 == 0)
            {
                progressCallback?.Invoke(new ProgressReport
                {
                    ItemsProcessed = processed,
                    TotalItems = totalLines,
                    Message = $"已处理 {processed:N0} / {totalLines:N0} 行"
                });
            }
        }

        result.UniqueLines = unique;
        result.DuplicateLines = duplicates;
        result.TotalLines = totalLines;
        result.UniqueCount = unique.Count;
        result.DuplicateCount = duplicates.Count;

        return result;
    }

    public static async Task<DedupResult> DeduplicateFromFileAsync(
        string filePath,
        Action<ProgressReport>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        var result = new DedupResult();
        var seen = new HashSet<string>();
        var duplicates = new List<string>();
        var unique = new List<string>();

        // The estimate only feeds TotalItems in the progress reports. The result uses the real
        // count.
        var totalLines = FileService.EstimateLineCount(filePath);
        var processed = 0L;

        // Cancellation is checked through the token given to the reader, not by an explicit check
        // in this loop.
        await foreach (var line in FileService.ReadLinesAsync(filePath, cancellationToken: cancellationToken))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                processed++;
                continue;
            }

            var trimmedLine = line.Trim();

            if (seen.Contains(trimmedLine))
            {
                duplicates.Add(trimmedLine);
            }
            else
            {
                seen.Add(trimmedLine);
                unique.Add(trimmedLine);
            }

            processed++;

            if (processed % 10000 == 0)
            {
                progressCallback?.Invoke(new ProgressReport
                {
                    ItemsProcessed = processed,
                    TotalItems = totalLines,
                    Message = $"已处理 {processed:N0} 行"
                });
            }
        }

        result.UniqueLines = unique;
        result.DuplicateLines = duplicates;
        // TotalLines is the number of lines actually read, blanks included.
        result.TotalLines = processed;
        result.UniqueCount = unique.Count;
        result.DuplicateCount = duplicates.Count;

        return result;
    }

    public static List<T> Shuffle<T>(IList<T> list, Random? random = null)
    {
        // The loop works on a copy, so the caller's list keeps its order.
        var result = list.ToList();
        var rng = random ?? new Random();

        int n = result.Count;
        // This is Fisher–Yates: n walks down from Count−1 to 1, and each slot is swapped with a
        // random index at or below it. Lists of 0 or 1 items are returned unchanged.
        while (n > 1)
        {
            n--;
            int k = rng.Next(n + 1);
            T value = result[k];
            result[k] = result[n];
            result[n] = value;
        }

        return result;
    }

    public static async Task<ShuffleResult> ShuffleAsync(
        IEnumerable<string> lines,
        int shuffleTimes = 3,
        bool deduplicate = false,
        Action<ProgressReport>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        var result = new ShuffleResult();
        // Distinct removes only exact repeats and keeps the first occurrence. Unlike
        // DeduplicateAsync, it neither trims nor drops blank lines.
        var lineList = deduplicate 
            ? lines.Distinct().ToList() 
            : lines.ToList();

        var rng = new Random();

        // A shuffleTimes of 0 or less skips the loop, so the list comes back in input order.
        for (int i = 0; i < shuffleTimes; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            lineList = Shuffle(lineList, rng);

            progressCallback?.Invoke(new ProgressReport
            {
                Progress = (i + 1.0) / shuffleTimes * 100,
                Message = $"第 {i + 1}/{shuffleTimes} 次打乱完成"
            });

            // The short delay awaits between passes, so the method yields once per pass.
            await Task.Delay(10);
        }

        result.ShuffledLines = lineList;
        result.TotalCount = lineList.Count;
        result.WasDeduplicated = deduplicate;

        return result;
    }

    public static async Task<ConcatResult> ConcatUrlsAsync(
        IEnumerable<string> ids,
        Platform platform,
        string? customTemplate = null,
        Action<ProgressReport>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        var result = new ConcatResult();
        var idList = ids.ToList();
        var totalCount = idList.Count;

        var urls = new List<string>();
        var processed = 0L;

        foreach (var id in idList)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrWhiteSpace(id))
            {
                processed++;
                continue;
            }

            var trimmedId = id.Trim();
            string url;

            // The template is used only for Custom with a non-blank template, and every "{id}" in
            // it is replaced. Custom without a template falls through to GetUrl, which returns the
            // bare id.
            if (platform == Platform.Custom && !string.IsNullOrWhiteSpace(customTemplate))
            {
                url = customTemplate.Replace("{id}", trimmedId);
            }
            else
            {
                url = PlatformUrls.GetUrl(platform, trimmedId);
            }

            urls.Add(url);
            processed++;

            // A report is sent every 5,000 counted ids, blanks included.
            if (processed % 5000 == 0)
            {
                progressCallback?.Invoke(new ProgressReport
                {
                    ItemsProcessed = processed,
                    TotalItems = totalCount,
                    Message = $"已处理 {processed:N0} / {totalCount:N0} 条"
                });
            }
        }

        result.Urls = urls;
        // TotalCount counts URLs, so blank ids make it smaller than the input count.
        result.TotalCount = urls.Count;
        result.Platform = platform;

        return result;
    }

    public static async Task<MultiConcatResult> MultiConcatUrlsAsync(
        IEnumerable<string> ids,
        IEnumerable<Platform> platforms,
        string? customTemplate = null,
        Action<ProgressReport>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        var result = new MultiConcatResult();
        var idList = ids.ToList();
        var platformList = platforms.ToList();
        var allUrls = new List<string>();

        var platformIndex = 0;
        foreach (var platform in platformList)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The callback below captures platformIndex. It is incremented before the call, and
            // the callbacks run during that call, so each report sees the index of the current
            // platform.
            platformIndex++;

            var concatResult = await ConcatUrlsAsync(
                idList,
                platform,
                platform == Platform.Custom ? customTemplate : null,
                p =>
                {
                    progressCallback?.Invoke(new ProgressReport
                    {
                        Progress = (platformIndex - 1) * 100.0 / platformList.Count + (p.Percentage / platformList.Count),
                        Message = $"{PlatformUrls.Names[(int)platform]}: {p.Message}"
                    });
                },
                cancellationToken);

            // The URLs are grouped by platform in the order given, and each group keeps id order.
            allUrls.AddRange(concatResult.Urls);
        }

        result.AllUrls = allUrls;
        result.TotalCount = allUrls.Count;

        return result;
    }
}

/// <summary>
/// Each count here equals the size of its list, except TotalLines, which also includes blank lines.
/// </summary>
public class DedupResult
{
    public List<string> UniqueLines { get; set; }
    public List<string> DuplicateLines { get; set; }
    public long TotalLines { get; set; }
    public long UniqueCount { get; set; }
    public long DuplicateCount { get; set; }
}

public class ShuffleResult
{
    public List<string> ShuffledLines { get; set; }
    public long TotalCount { get; set; }
    public bool WasDeduplicated { get; set; }
}

public class ConcatResult
{
    public List<string> Urls { get; set; }
    public long TotalCount { get; set; }
    public Platform Platform { get; set; }
}

public class MultiConcatResult
{
    public List<string> AllUrls { get; set; }
    public long TotalCount { get; set; }
}
