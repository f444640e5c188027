/*
 * Reads, writes, appends, merges and splits line-based text files, streaming lines one at a time
 * through 64 KiB buffered streams. ReadLinesAsync is the shared reader: ReadAllLinesAsync,
 * ReadExcelAsync, MergeFilesAsync and both split methods all pull their lines from it.
 * EstimateLineCount samples the start of a file to guess its total lines, and the split methods
 * use that guess for progress and, in SplitFileByCountAsync, for how many lines go in each part.
 * Progress callbacks take percentages from 0 to 100. Each method opens and disposes its own
 * streams, so no state is shared between calls.
 */
using System.IO;
using System.Text;

namespace GarriTra.Services;

public static class FileService
{
    /// <summary>
    /// Buffer size in bytes (64 KiB) for every FileStream, StreamReader and StreamWriter here.
    /// </summary>
    private const int BufferSize = 65536;

    /// <summary>
    /// Streams lines lazily. The file stays open until enumeration ends or the enumerator is
    /// disposed. The progressCallback parameter is accepted but never invoked.
    /// </summary>
    public static async IAsyncEnumerable<string> ReadLinesAsync(
        string filePath, 
        Action<double>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize);
        // Passing true lets a byte order mark override UTF-8, so UTF-16 files with a BOM still
        // decode correctly.
        using var reader = new StreamReader(stream, Encoding.UTF8, true, BufferSize);
        
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            // Cancellation is checked after each line is read and before it is yielded, so a
            // cancelled consumer gets no further lines.
            cancellationToken.ThrowIfCancellationRequested();
            yield return line;
        }
    }

    public static async IAsyncEnumerable<string> ReadLinesWithEncodingAsync(
        string filePath,
        Action<string>? encodingCallback,
        Action<double>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        var fileInfo = new FileInfo(filePath);
        var totalSize = fileInfo.Length;
        var currentSize = 0L;

        // The encoding comes from EncodingHelper before the file is opened, and the caller is told
        // its name through encodingCallback.
        var encoding = EncodingHelper.DetectEncoding(filePath);
        encodingCallback?.Invoke("检测到编码: " + EncodingHelper.GetEncodingName(encoding));

        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize);
        using var reader = new StreamReader(stream, encoding, true, BufferSize);

        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Approximates bytes consumed by assuming a two-byte line terminator. For example, the
            // UTF-8 line "abc" adds 3 + 2 = 5. The percentage is therefore an estimate, not an
            // exact stream position.
            currentSize += encoding.GetByteCount(line) + 2;
            progressCallback?.Invoke((double)currentSize / totalSize * 100);
            yield return line;
        }
    }

    /// <summary>
    /// Loads every line into memory. batchSize must be non-zero, or the modulo below throws
    /// DivideByZeroException.
    /// </summary>
    public static async Task<List<string>> ReadAllLinesAsync(
        string filePath, 
        int batchSize = 100000,
        Action<int>? batchCallback = null,
        CancellationToken cancellationToken = default)
    {
        var result = new List<string>();
        var count = 0;

        await foreach (var line in ReadLinesAsync(filePath, null, cancellationToken))
        {
            result.Add(line);
            count++;

            // With batchSize 100000 and 250000 lines, batchCallback fires with 100000 and 200000.
            // The final partial batch is not reported.
            if (count % batchSize == 0)
            {
                batchCallback?.Invoke(count);
            }
        }

        return result;
    }

    /// <summary>
    /// FileMode.Create truncates an existing file. Each line is written with a newline, UTF-8
    /// encoded.
    /// </summary>
    public static async Task WriteLinesAsync(
        string filePath, 
        IAsyncEnumerable<string> lines,
        CancellationToken cancellationToken = default)
    {
        using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize);
        using var writer = new StreamWriter(stream, Encoding.UTF8);

        await foreach (var line in lines.WithCancellation(cancellationToken))
        {
            await writer.WriteLineAsync(line);
        }
    }

    public static async Task WriteLinesAsync(
        string filePath, 
        IEnumerable<string> lines,
        Action<double>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        // Materialising the sequence gives the total count needed for percentages, at the cost of
        // holding every line at once.
        var list = lines.ToList();
        var total = list.Count;
        var written = 0L;

        using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize);
        using var writer = new StreamWriter(stream, Encoding.UTF8);

        foreach (var line in list)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await writer.WriteLineAsync(line);
            written++;

            // Progress is reported only every 10000 lines. With 25000 lines the callback gets 40
            // and 80, with no final 100.
            if (written % 10000 == 0)
            {
                progressCallback?.Invoke((double)written / total * 100);
            }
        }
    }

    /// <summary>
    /// FileMode.Append creates the file if it is missing. StreamWriter writes a UTF-8 byte order
    /// mark only when the stream starts at position 0, so appending to a non-empty file adds none.
    /// </summary>
    public static async Task AppendLinesAsync(
        string filePath, 
        IEnumerable<string> lines,
        CancellationToken cancellationToken = default)
    {
        using var stream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.None, BufferSize);
        using var writer = new StreamWriter(stream, Encoding.UTF8);

        foreach (var line in lines)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await writer.WriteLineAsync(line);
        }
    }

    public static async Task<List<string>> ReadExcelAsync(
        string filePath, 
        int columnIndex = 0,
        CancellationToken cancellationToken = default)
    {
        var result = new List<string>();

        // The extension is lowercased, so ".CSV" and ".csv" are treated the same.
        var extension = Path.GetExtension(filePath).ToLower();
        
        if (extension == ".csv" || extension == ".txt")
        {
            await foreach (var line in ReadLinesAsync(filePath, null, cancellationToken))
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    // Fields are split on every comma, with no quote handling. A quoted value
                    // containing a comma spans several columns.
                    var columns = line.Split(',');
                    if (columns.Length > columnIndex)
                    {
                        // Trimming spaces first, then quotes, turns  "abc"  into abc. Rows too
                        // short for columnIndex, and blank values, are skipped.
                        var value = columns[columnIndex].Trim().Trim('"');
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            result.Add(value);
                        }
                    }
                }
            }
        }
        else
        {
            // Any other extension, including .xls and .xlsx, throws. The message asks the user to
            // save as CSV or paste the data.
            throw new NotSupportedException("请将Excel文件另存为CSV格式，或直接复制粘贴数据。");
        }

        return result;
    }

    /// <summary>
    /// Estimates from the first 1000 lines. A missing or empty file returns 0. Callers must handle
    /// an estimate that differs from the real count.
    /// </summary>
    public static long EstimateLineCount(string filePath)
    {
        var fileInfo = new FileInfo(filePath);
        if (!fileInfo.Exists)
            return 0;

        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize);
        using var reader = new StreamReader(stream, Encoding.UTF8, true, BufferSize);

        var fileSize = fileInfo.Length;
        var sampleSize = 0L;
        var lineCount = 0;

        string? line;
        while ((line = reader.ReadLine()) != null && lineCount < 1000)
        {
            // Adds two bytes per line for the terminator, matching the assumption in
            // ReadLinesWithEncodingAsync.
            sampleSize += Encoding.UTF8.GetByteCount(line) + 2;
            lineCount++;
        }

        if (lineCount == 0)
            return 0;

        var avgLineSize = (double)sampleSize / lineCount;
        // Example: a 1,000,000-byte file whose sampled 1000 lines total 50,000 bytes gives an
        // average of 50 bytes per line and an estimate of 20000.
        return (long)(fileSize / avgLineSize);
    }

    /// <summary>
    /// Classifies by extension only; file contents are never inspected.
    /// </summary>
    public static bool IsTextFile(string filePath)
    {
        var extension = Path.GetExtension(filePath).ToLower();
        return extension == ".txt" || extension == ".csv" || 
               extension == ".log" || extension == ".dat";
    }

    public static bool IsExcelFile(string filePath)
    {
        var extension = Path.GetExtension(filePath).ToLower();
        return extension == ".csv" || extension == ".xls" || extension == ".xlsx";
    }

    /// <summary>
    /// Concatenates the sources in list order into one UTF-8 file, replacing any existing output
    /// file.
    /// </summary>
    public static async Task MergeFilesAsync(
        List<string> sourceFiles,
        string outputFile,
        Action<string, double>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        var total = sourceFiles.Count;
        var processed = 0;

        using var outStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize);
        using var outWriter = new StreamWriter(outStream, Encoding.UTF8);

        foreach (var sourceFile in sourceFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Progress is reported before each file, using the count of files already finished.
            // With 4 files the values are 0, 25, 50 and 75; 100 is never sent.
            progressCallback?.Invoke(Path.GetFileName(sourceFile), (double)processed / total * 100);

            await foreach (var line in ReadLinesAsync(sourceFile, null, cancellationToken))
            {
                await outWriter.WriteLineAsync(line);
            }

            processed++;
        }
    }

    public static async Task SplitFileByLinesAsync(
        string sourceFile,
        string outputDir,
        long linesPerFile,
        Action<double>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(outputDir);
        
        var baseName = Path.GetFileNameWithoutExtension(sourceFile);
        var extension = Path.GetExtension(sourceFile);
        
        // Used only for progress percentages; the real split is driven by linesPerFile.
        var totalLines = EstimateLineCount(sourceFile);
        var currentLine = 0L;
        var fileIndex = 1;
        var linesInCurrentFile = 0L;
        
        StreamWriter? currentWriter = null;
        
        try
        {
            await foreach (var line in ReadLinesAsync(sourceFile, null, cancellationToken))
            {
                // Output files are opened lazily when a line arrives. An empty source creates no
                // files, and no empty trailing part is left. With linesPerFile 3 and 7 lines, the
                // parts _1, _2 and _3 receive 3, 3 and 1 lines.
                if (currentWriter == null || linesInCurrentFile >= linesPerFile)
                {
                    currentWriter?.Dispose();
                    
                    var outputPath = Path.Combine(outputDir, $"{baseName}_{fileIndex}{extension}");
                    currentWriter = new StreamWriter(outputPath, false, Encoding.UTF8);
                    fileIndex++;
                    linesInCurrentFile = 0;
                }
                
                await currentWriter.WriteLineAsync(line);
                currentLine++;
                linesInCurrentFile++;
                
                if (currentLine % 10000 == 0)
                {
                    // Falls back to 50 when the estimate is 0.
                    progressCallback?.Invoke(totalLines > 0 ? (double)currentLine / totalLines * 100 : 50);
                }
            }
        }
        finally
        {
            // Disposing flushes the last part. The finally block ensures this also happens on
            // cancellation or error.
            currentWriter?.Dispose();
        }
    }

    public static async Task SplitFileByCountAsync(
        string sourceFile,
        string outputDir,
        int fileCount,
        Action<double>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(outputDir);
        
        var baseName = Path.GetFileNameWithoutExtension(sourceFile);
        var extension = Path.GetExtension(sourceFile);
        
        var totalLines = EstimateLineCount(sourceFile);
        // Integer division of the estimate. For example, an estimate of 10 with fileCount 3 gives
        // 3 lines per part.
        var linesPerFile = totalLines / fileCount;
        
        var currentLine = 0L;
        var currentFileIndex = 1;
        var linesInCurrentFile = 0L;
        
        StreamWriter? currentWriter = null;
        
        try
        {
            await foreach (var line in ReadLinesAsync(sourceFile, null, cancellationToken))
            {
                if (currentWriter == null)
                {
                    var outputPath = Path.Combine(outputDir, $"{baseName}_{currentFileIndex}{extension}");
                    currentWriter = new StreamWriter(outputPath, false, Encoding.UTF8);
                }
                
                await currentWriter.WriteLineAsync(line);
                currentLine++;
                linesInCurrentFile++;
                
                // The last part never rotates, so it takes every remaining line. With the example
                // above, parts 1 and 2 get 3 lines each and part 3 gets the rest. If the source is
                // shorter than estimated, fewer parts than fileCount are written.
                if (currentFileIndex != fileCount && linesInCurrentFile >= linesPerFile)
                {
                    currentWriter.Dispose();
                    // Setting the writer to null defers opening the next part until another line
                    // exists, so no empty part is created at the end.
                    currentWriter = null;
                    currentFileIndex++;
                    linesInCurrentFile = 0;
                }
                
                if (currentLine % 10000 == 0)
                {
                    progressCallback?.Invoke(totalLines > 0 ? (double)currentLine / totalLines * 100 : 50);
                }
            }
        }
        finally
        {
            currentWriter?.Dispose();
        }
    }
}
