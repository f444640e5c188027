using System.Text;

namespace GarriTra.Tests;

/// <summary>
/// Gives each test its own temporary folder, deleted after the test.
/// </summary>
public abstract class TempFolderTest : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("garritra-tests-").FullName;

    protected string WriteFile(string name, string content, Encoding? encoding = null)
    {
        var path = Path.Combine(Dir, name);
        File.WriteAllText(path, content, encoding ?? new UTF8Encoding(false));
        return path;
    }

    public void Dispose() => Directory.Delete(Dir, true);
}
