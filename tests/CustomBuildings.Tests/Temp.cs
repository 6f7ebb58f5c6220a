/*
 * Gives each test its own temp folder, writes files into it under relative paths, and deletes it
 * when disposed.
 */
using System.Text;

namespace CustomBuildings.Tests;

/// <summary>A folder of its own per test, removed afterwards.</summary>
public sealed class Temp : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "cbtests_" + Guid.NewGuid().ToString("N"));

    public Temp() => Directory.CreateDirectory(Dir);

    public string Write(string relative, string text)
    {
        var path = Path.Combine(Dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // UTF-8 without a byte order mark, so readers see the text exactly as given.
        File.WriteAllText(path, text, new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Errors while deleting are swallowed, so a failed cleanup never fails a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}
