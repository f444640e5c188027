/*
 * Checks encoding detection, naming and conversion on a short two-line Chinese text written as
 * UTF-8 with and without BOM, UTF-16 LE and GBK, each in the test's own temporary folder.
 */
using System.Text;
using GarriTra.Services;
using Xunit;

namespace GarriTra.Tests;

public class EncodingHelperTests : TempFolderTest
{
    private const string Chinese = "中文标题\n第二行";

    // As the app does at startup: GBK is found only once a code-pages provider is registered.
    static EncodingHelperTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Looking GBK up by name works only because the static constructor registered the code-pages
    /// provider first.
    /// </summary>
    private static Encoding Gbk => Encoding.GetEncoding("GBK");

    /// <summary>
    /// Turns detection into a display name, so assertions compare strings such as "UTF-8 (BOM)".
    /// </summary>
    private string NameOf(string file) => EncodingHelper.GetEncodingName(EncodingHelper.DetectEncoding(file));

    [Fact]
    public void DetectEncoding_FindsUtf8Bom_Utf16LeBom_PlainUtf8_AndGbk()
    {
        Assert.Equal("UTF-8 (BOM)", NameOf(WriteFile("bom.txt", Chinese, new UTF8Encoding(true))));
        // UTF-16 is checked as the Encoding object itself rather than by name.
        Assert.Equal(Encoding.Unicode, EncodingHelper.DetectEncoding(WriteFile("utf16.txt", Chinese, Encoding.Unicode)));
        Assert.Equal("UTF-8", NameOf(WriteFile("plain.txt", Chinese)));
        Assert.Equal("GBK/GB2312", NameOf(WriteFile("gbk.txt", Chinese, Gbk)));
    }

    [Fact]
    public async Task ReadLinesWithEncoding_ReportsGbk_AndReadsItRight()
    {
        var messages = new List<string>();
        var lines = new List<string>();

        await foreach (var line in FileService.ReadLinesWithEncodingAsync(WriteFile("gbk.txt", Chinese, Gbk), messages.Add))
            lines.Add(line);

        // The callback must fire exactly once, naming GBK/GB2312.
        Assert.Equal(new[] { "检测到编码: GBK/GB2312" }, messages);
        Assert.Equal(new[] { "中文标题", "第二行" }, lines);
    }

    [Fact]
    public void ConvertToUtf8_RewritesAGbkFileAsUtf8()
    {
        var target = Path.Combine(Dir, "utf8.txt");

        EncodingHelper.ConvertToUtf8(WriteFile("gbk.txt", Chinese, Gbk), target);

        Assert.Equal(Chinese, File.ReadAllText(target, Encoding.UTF8));
        // Detection of the output finds a BOM, so ConvertToUtf8 writes one.
        Assert.Equal("UTF-8 (BOM)", NameOf(target));
    }
}
