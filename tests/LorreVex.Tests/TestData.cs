namespace LorreVex.Tests;

/// <summary>The real files of ../shared/testdata, and scratch copies of them for tests that damage one.</summary>
internal static class TestData
{
    public static string Folder { get; } = Find();

    private static string Find()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "..", "shared", "testdata");
            if (System.IO.File.Exists(Path.Combine(candidate, "crud.mdf"))) return Path.GetFullPath(candidate);
        }
        throw new DirectoryNotFoundException("../shared/testdata not found above " + AppContext.BaseDirectory);
    }

    public static string File(string name) => Path.Combine(Folder, name);

    /// <summary>A fresh folder of the test's own under the system's temp folder.</summary>
    public static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "lorrevex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A copy of a test file in a fresh folder, to damage.</summary>
    public static string Copy(string name)
    {
        string copy = Path.Combine(NewFolder(), name);
        System.IO.File.Copy(File(name), copy);
        return copy;
    }
}
