/*
 * Guesses a file's text encoding and wraps file reads and writes around that guess. DetectEncoding
 * checks the first four bytes for a byte-order mark. Without one, DetectEncodingFromContent
 * samples up to 4096 bytes and picks BOM-less UTF-8 if they are well formed. It picks GBK only
 * when that decoding shows Chinese ideographs and no mojibake markers, and BOM-less UTF-8
 * otherwise. Writes and conversions always use Encoding.UTF8.
 */
using System.IO;
using System.Text;

namespace GarriTra.Services;

/// <summary>
/// 编码检测辅助类
/// </summary>
public static class EncodingHelper
{
    /// <summary>
    /// 检测文件编码
    /// </summary>
    public static Encoding DetectEncoding(string filePath)
    {
        // A missing file yields the BOM-carrying Encoding.UTF8, which GetEncodingName reports as
        // "UTF-8 (BOM)".
        if (!File.Exists(filePath))
            return Encoding.UTF8;

        // Read may fill fewer than four bytes; the unread slots stay zero, so a short file cannot
        // match the longer marks.
        var bytes = new byte[4];
        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            fs.Read(bytes, 0, 4);
        }

        // 检查BOM
        if (bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF)
            return Encoding.UTF8;
        // This is tested before the four-byte mark, so any file starting FF FE is read as
        // little-endian UTF-16.
        if (bytes[0] == 0xFF && bytes[1] == 0xFE)
            return Encoding.Unicode;
        if (bytes[0] == 0xFE && bytes[1] == 0xFF)
            return Encoding.BigEndianUnicode;
        if (bytes[0] == 0x00 && bytes[1] == 0x00 && bytes[2] == 0xFE && bytes[3] == 0xFF)
            return new UTF32Encoding(true, true);

        // 检测是否为GBK编码（仅当BOM不存在时）
        return DetectEncodingFromContent(filePath);
    }

    /// <summary>
    /// 通过内容检测编码 - 只有当文件内容确实是GBK时才使用GBK
    /// </summary>
    private static Encoding DetectEncodingFromContent(string filePath)
    {
        try
        {
            var fileLength = new FileInfo(filePath).Length;
            // An empty file gives a zero-length buffer, which IsValidUtf8 accepts, so it is
            // reported as BOM-less UTF-8.
            var buffer = new byte[Math.Min(4096, fileLength)];
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // isTruncated is true when the file is longer than the sample. For a 5000-byte
                // file only 4096 bytes are read, and a multi-byte sequence cut at that boundary is
                // not held against UTF-8.
                fs.Read(buffer, 0, buffer.Length);
            }

            // 首先检查是否为有效的UTF-8
            if (IsValidUtf8(buffer, fileLength > buffer.Length))
            {
                return new UTF8Encoding(false);
            }

            // 尝试GBK并验证结果
            try
            {
                // If GBK cannot be obtained, GetEncoding throws and the empty catch falls through
                // to BOM-less UTF-8.
                var gbk = Encoding.GetEncoding("GBK");
                var utf8 = Encoding.UTF8;

                var text = gbk.GetString(buffer);
                utf8.GetBytes(text); // 尝试转换为UTF-8以验证

                // 检查是否包含中文字符
                if (HasChinese(text) && !HasMojibake(text))
                {
                    return gbk;
                }
            }
            catch { }

            // 默认UTF-8
            return new UTF8Encoding(false);
        }
        catch
        {
            return Encoding.UTF8;
        }
    }

    /// <summary>
    /// 检查字节是否为有效的UTF-8
    /// </summary>
    private static bool IsValidUtf8(byte[] buffer, bool isTruncated)
    {
        // Each lead byte is classified by its high bits, and every following byte must be a
        // 10xxxxxx continuation; nothing beyond this shape is checked. Example: E4 B8 AD has a
        // 1110 lead and two continuations, so i advances by 3.
        int i = 0;
        while (i < buffer.Length)
        {
            // A sequence that runs past the buffer end returns isTruncated: it is accepted for a
            // cut sample and rejected when the buffer is the whole file.
            byte b = buffer[i];
            if (b <= 0x7F)
            {
                i++;
            }
            else if ((b & 0xE0) == 0xC0)
            {
                // 2 byte
                if (i + 1 >= buffer.Length) return isTruncated;
                if ((buffer[i + 1] & 0xC0) != 0x80) return false;
                i += 2;
            }
            else if ((b & 0xF0) == 0xE0)
            {
                // 3 byte
                if (i + 2 >= buffer.Length) return isTruncated;
                if ((buffer[i + 1] & 0xC0) != 0x80) return false;
                if ((buffer[i + 2] & 0xC0) != 0x80) return false;
                i += 3;
            }
            else if ((b & 0xF8) == 0xF0)
            {
                // 4 byte
                if (i + 3 >= buffer.Length) return isTruncated;
                if ((buffer[i + 1] & 0xC0) != 0x80) return false;
                if ((buffer[i + 2] & 0xC0) != 0x80) return false;
                if ((buffer[i + 3] & 0xC0) != 0x80) return false;
                i += 4;
            }
            else
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// 检查文本是否包含中文字符
    /// </summary>
    private static bool HasChinese(string text)
    {
        foreach (var c in text)
        {
            // Only the basic CJK Unified Ideographs block counts; punctuation alone does not make
            // text Chinese.
            if (c >= '\u4E00' && c <= '\u9FFF')
                return true;
        }
        return false;
    }

    /// <summary>
    /// 检查是否有乱码标志
    /// </summary>
    private static bool HasMojibake(string text)
    {
        // 常见的乱码模式
        string[] mojibakePatterns = { "锟斤拷", "烫烫", "屯屯", "\uFFFD" };
        foreach (var pattern in mojibakePatterns)
        {
            if (text.Contains(pattern))
                return true;
        }
        return false;
    }

    /// <summary>
    /// 读取文件内容(自动检测编码)
    /// </summary>
    public static string ReadAllText(string filePath)
    {
        // A missing file makes DetectEncoding return UTF-8, so the exception for a bad path comes
        // from File.ReadAllText.
        var encoding = DetectEncoding(filePath);
        return File.ReadAllText(filePath, encoding);
    }

    /// <summary>
    /// 读取文件所有行(自动检测编码)
    /// </summary>
    public static string[] ReadAllLines(string filePath)
    {
        var encoding = DetectEncoding(filePath);
        return File.ReadAllLines(filePath, encoding);
    }

    /// <summary>
    /// 写入文件(使用UTF8)
    /// </summary>
    public static void WriteAllText(string filePath, string content)
    {
        File.WriteAllText(filePath, content, Encoding.UTF8);
    }

    /// <summary>
    /// 写入所有行(使用UTF8)
    /// </summary>
    public static void WriteAllLines(string filePath, string[] lines)
    {
        File.WriteAllLines(filePath, lines, Encoding.UTF8);
    }

    /// <summary>
    /// 将文件编码转换为UTF8
    /// </summary>
    public static void ConvertToUtf8(string sourceFile, string? targetFile = null)
    {
        // Without a target the source is overwritten, which works because the whole content is in
        // memory before writing starts.
        targetFile = targetFile ?? sourceFile;
        var sourceEncoding = DetectEncoding(sourceFile);

        string content = File.ReadAllText(sourceFile, sourceEncoding);
        File.WriteAllText(targetFile, content, Encoding.UTF8);
    }

    /// <summary>
    /// 获取文件编码名称
    /// </summary>
    public static string GetEncodingName(Encoding encoding)
    {
        if (encoding is UTF8Encoding utf8)
        {
            // The preamble length separates the BOM instance from the BOM-less one that content
            // detection returns.
            return utf8.GetPreamble().Length > 0 ? "UTF-8 (BOM)" : "UTF-8";
        }
        if (encoding.WebName == "gb2312" || encoding.CodePage == 936)
        {
            return "GBK/GB2312";
        }
        if (encoding.WebName == "utf-16")
        {
            return "UTF-16";
        }
        return encoding.WebName?.ToUpper() ?? encoding.EncodingName;
    }
}
