/*
 * Checks merging, splitting, line-count estimates, batched reads, write and append, and column
 * reads against real files, reading the results back with File.ReadAllLines.
 */
using System.Text;
using GarriTra.Services;
using Xunit;

namespace GarriTra.Tests;

public class FileServiceTests : TempFolderTest
{
    [Fact]
    public async Task MergeFiles_WritesSourcesInOrder_WithoutCopyingAByteOrderMark()
    {
        var first = WriteFile("1.txt", "a\nb\n");
        // The second source has a BOM and CRLF endings, yet the merge must read back as four plain
        // lines, so no BOM lands mid-file.
        var second = WriteFile("2.txt", "c\r\nd", new UTF8Encoding(true));
        var output = Path.Combine(Dir, "merged.txt");

        await FileService.MergeFilesAsync(new List<string> { first, second }, output);

        Assert.Equal(new[] { "a", "b", "c", "d" }, File.ReadAllLines(output));
    }

    [Fact]
    public async Task SplitFileByLines_NumbersParts_RestInLast_NoEmptyPartOnExactMultiple()
    {
        var odd = Path.Combine(Dir, "odd");
        // Five lines at two per part: parts 1 and 2 get two lines, part 3 the last. Names put _n
        // before the extension.
        await FileService.SplitFileByLinesAsync(WriteFile("data.csv", "1\n2\n3\n4\n5\n"), odd, 2);
        Assert.Equal(new[] { "data_1.csv", "data_2.csv", "data_3.csv" }, FileNames(odd));
        Assert.Equal(new[] { "3", "4" }, File.ReadAllLines(Path.Combine(odd, "data_2.csv")));
        Assert.Equal(new[] { "5" }, File.ReadAllLines(Path.Combine(odd, "data_3.csv")));

        var even = Path.Combine(Dir, "even");
        // Four lines at two per part makes exactly two files and no empty third.
        await FileService.SplitFileByLinesAsync(WriteFile("even.txt", "1\n2\n3\n4\n"), even, 2);
        Assert.Equal(new[] { "even_1.txt", "even_2.txt" }, FileNames(even));
    }

    [Fact]
    public async Task SplitFileByCount_GivesTheLastPartWhatRemains()
    {
        // Ten equal CRLF lines, so the estimate is exact: 10 / 3 gives 3 a part and the last takes 4.
        var source = WriteFile("ids.txt", string.Concat(Enumerable.Range(0, 10).Select(i => $"l{i}\r\n")));
        var output = Path.Combine(Dir, "parts");

        await FileService.SplitFileByCountAsync(source, output, 3);

        Assert.Equal(new[] { "ids_1.txt", "ids_2.txt", "ids_3.txt" }, FileNames(output));
        Assert.Equal(new[] { "l0", "l1", "l2" }, File.ReadAllLines(Path.Combine(output, "ids_1.txt")));
        Assert.Equal(new[] { "l6", "l7", "l8", "l9" }, File.ReadAllLines(Path.Combine(output, "ids_3.txt")));
    }

    [Fact]
    public void EstimateLineCount_IsExactForEqualCrlfLines_AndZeroForAMissingFile()
    {
        var file = WriteFile("est.txt", string.Concat(Enumerable.Repeat("abcdef\r\n", 1500)));

        // The file holds 1500 eight-byte lines (six letters plus CRLF), 12000 bytes. The estimate
        // must be exactly 1500, and a missing file gives 0 rather than an exception.
        Assert.Equal(1500, FileService.EstimateLineCount(file));
        Assert.Equal(0, FileService.EstimateLineCount(Path.Combine(Dir, "missing.txt")));
    }

    [Fact]
    public async Task ReadAllLines_CallsBackAtEachMultipleOfTheBatchSize()
    {
        var batches = new List<int>();

        var lines = await FileService.ReadAllLinesAsync(WriteFile("five.txt", "1\n2\n3\n4\n5"), 2, batches.Add);

        Assert.Equal(new[] { "1", "2", "3", "4", "5" }, lines);
        // With batch size 2 over five lines, the callback gets the running count at 2 and 4. Five
        // is no multiple, so no call follows.
        Assert.Equal(new[] { 2, 4 }, batches);
    }

    [Fact]
    public async Task WriteThenAppendLines_LeavesAllLinesInOrder()
    {
        var file = Path.Combine(Dir, "out.txt");

        await FileService.WriteLinesAsync(file, new[] { "a", "b" });
        await FileService.AppendLinesAsync(file, new[] { "c" });

        Assert.Equal(new[] { "a", "b", "c" }, File.ReadAllLines(file));
    }

    [Fact]
    public async Task ReadExcel_TakesTheColumn_StripsOuterQuotes_SkipsBlanks_RefusesXlsx()
    {
        // Column 1: quotes come off "1", the row with an empty id, the blank line and the
        // one-column row are skipped, and the header "id" is kept.
        var csv = WriteFile("ids.csv", "name,id\n\"x\",\"1\"\ny,\n\nz,2\nonly\n");

        Assert.Equal(new[] { "id", "1", "2" }, await FileService.ReadExcelAsync(csv, 1));
        await Assert.ThrowsAsync<NotSupportedException>(() => FileService.ReadExcelAsync(Path.Combine(Dir, "book.xlsx")));
    }

    /// <summary>
    /// Names are sorted so assertions don't depend on directory enumeration order.
    /// </summary>
    private static IEnumerable<string> FileNames(string dir) =>
        Directory.GetFiles(dir).Select(Path.GetFileName).Order()!;
}
