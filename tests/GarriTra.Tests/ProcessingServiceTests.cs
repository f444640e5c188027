/*
 * Checks deduplication, shuffling and URL building on small inputs. Outputs are compared exactly
 * where their order is fixed and after sorting where it is random.
 */
using GarriTra.Models;
using GarriTra.Services;
using Xunit;

namespace GarriTra.Tests;

public class ProcessingServiceTests : TempFolderTest
{
    [Fact]
    public async Task Deduplicate_ComparesTrimmedLines_SkipsBlanks_RecordsEveryRepeat_FromListAndFile()
    {
        // After trimming, " a " equals "a", and the empty and whitespace-only entries are skipped.
        // The second and third "a" are each recorded as duplicates, while TotalLines still counts
        // all six inputs.
        var lines = new[] { "a", " a ", "", "b", "   ", "a" };
        var fromList = await ProcessingService.DeduplicateAsync(lines);
        var fromFile = await ProcessingService.DeduplicateFromFileAsync(WriteFile("in.txt", string.Join("\n", lines)));

        foreach (var result in new[] { fromList, fromFile })
        {
            Assert.Equal(new[] { "a", "b" }, result.UniqueLines);
            Assert.Equal(new[] { "a", "a" }, result.DuplicateLines);
            Assert.Equal(6, result.TotalLines);
            Assert.Equal(2, result.UniqueCount);
            Assert.Equal(2, result.DuplicateCount);
        }
    }

    [Fact]
    public async Task Shuffle_KeepsEveryLine_DedupDropsExactRepeatsOnly_InputUnchanged()
    {
        var lines = new List<string> { "a", " a", "b", "a", "c" };

        var all = await ProcessingService.ShuffleAsync(lines, 2);
        // Shuffled output is compared sorted, since its order is random. Every line must survive.
        Assert.Equal(lines.Order(), all.ShuffledLines.Order());
        Assert.Equal(5, all.TotalCount);

        var deduped = await ProcessingService.ShuffleAsync(lines, 1, deduplicate: true);
        // Dedup here compares untrimmed text: " a" stays apart from "a", and only the repeated "a"
        // is dropped. An ordinal sort puts " a" first.
        Assert.Equal(new[] { " a", "a", "b", "c" }, deduped.ShuffledLines.Order(StringComparer.Ordinal));
        Assert.Equal(4, deduped.TotalCount);

        var ten = Enumerable.Range(0, 10).ToList();
        // A seeded Random gives a repeatable order. The source list must stay as it was, so
        // Shuffle returns a new list.
        var shuffled = ProcessingService.Shuffle(ten, new Random(42));
        Assert.Equal(Enumerable.Range(0, 10), ten);
        Assert.NotEqual(ten, shuffled);
        Assert.Equal(ten, shuffled.Order());
    }

    [Fact]
    public async Task ConcatUrls_GivesEachPlatformsLink_SkipsBlankIds_CountsLinksMade()
    {
        // Ids are trimmed and the blank one is skipped, so three inputs yield two links.
        var ids = new[] { " 123 ", "", "456" };

        var taobao = await ProcessingService.ConcatUrlsAsync(ids, Platform.Taobao);
        Assert.Equal(new[] { "https://item.taobao.com/item.htm?id=123", "https://item.taobao.com/item.htm?id=456" }, taobao.Urls);
        Assert.Equal(2, taobao.TotalCount);

        var jd = await ProcessingService.ConcatUrlsAsync(ids, Platform.Jd);
        Assert.Equal(new[] { "https://item.jd.com/123.html", "https://item.jd.com/456.html" }, jd.Urls);
    }

    [Fact]
    public async Task ConcatUrls_CustomTemplateReplacesEveryId_BlankTemplateGivesBareId()
    {
        // Every {id} in a custom template is replaced, not just the first.
        var custom = await ProcessingService.ConcatUrlsAsync(new[] { " 7 " }, Platform.Custom, "https://shop.test/{id}?ref={id}");
        Assert.Equal(new[] { "https://shop.test/7?ref=7" }, custom.Urls);

        // A whitespace-only template yields the bare id.
        var blank = await ProcessingService.ConcatUrlsAsync(new[] { "7" }, Platform.Custom, " ");
        Assert.Equal(new[] { "7" }, blank.Urls);
    }

    [Fact]
    public async Task MultiConcatUrls_GroupsLinksByPlatformInTheOrderGiven()
    {
        // Links are grouped by platform in the order the platforms are given, each group in id
        // order.
        var result = await ProcessingService.MultiConcatUrlsAsync(
            new[] { "1", "2" }, new[] { Platform.Jd, Platform.Custom }, "c/{id}");

        Assert.Equal(new[] { "https://item.jd.com/1.html", "https://item.jd.com/2.html", "c/1", "c/2" }, result.AllUrls);
        Assert.Equal(4, result.TotalCount);
    }
}
