using System;
using System.IO;
using System.Linq;

namespace SOLNOTEC.Support;

/// <summary>
/// File access relative to one root folder: on the control system the program's own user
/// folder, here a folder beside the program unless Root is set.
/// </summary>
public static class SOLNOTECFile
{
    public static string Root = Path.Combine(AppContext.BaseDirectory, "user");

    private static string path(string folder, string name = "") => Path.Combine(Root, folder, name);

    public static void EnsureDirectory(string folder) => Directory.CreateDirectory(path(folder));

    /// <summary>The names of the files in folder that match pattern.</summary>
    public static string[] List(string folder, string pattern) =>
        Directory.GetFiles(path(folder), pattern).Select(Path.GetFileName).ToArray()!;

    public static bool Exists(string folder, string name) => File.Exists(path(folder, name));

    /// <summary>Writes a temporary file and moves it into place, so no reader sees half a file.</summary>
    public static void WriteAtomic(string folder, string name, string text)
    {
        string target = path(folder, name);
        string temporary = target + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, target, true);
    }

    public static void Delete(string folder, string name) => File.Delete(path(folder, name));
}
