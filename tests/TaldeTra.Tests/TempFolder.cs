namespace TaldeTra.Tests;

/// <summary>A folder of its own under the system's temp folder, removed again after the test.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("taldetra-").FullName;

    /// <summary>A file in the folder with some bytes in it, so File.Exists finds it.</summary>
    public string File(string name)
    {
        string path = System.IO.Path.Combine(Path, name);
        System.IO.File.WriteAllText(path, "x");
        return path;
    }

    public void Dispose() => Directory.Delete(Path, true);
}
