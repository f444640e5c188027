using GarriTra.Services;
using Xunit;

namespace GarriTra.Tests;

public class ProcessingServiceTests
{
    [Fact]
    public async Task Deduplicate_ComparesTrimmedLines_SkipsBlanks_RecordsEveryRepeat()
    {
        var result = await ProcessingService.DeduplicateAsync(new[] { "a", " a ", "", "b", "   ", "a" });

        Assert.Equal(new[] { "a", "b" }, result.UniqueLines);
        Assert.Equal(new[] { "a", "a" }, result.DuplicateLines);
        Assert.Equal(6, result.TotalLines);
        Assert.Equal(2, result.UniqueCount);
        Assert.Equal(2, result.DuplicateCount);
    }
}
