/*
 * Keeps each value as a small text file named after its key in a "Design Previewer" folder. The
 * person's store lives under the local application data, its mirror under the roaming
 * application data and the machine-wide record under the common application data, so removing
 * one folder leaves the other copies. A value that was never written, or was deleted, reads as
 * null.
 */
namespace DesignPreviewer.Licensing;

/// <summary>
/// The store the licensing state and the program's own records are kept in: the person's store,
/// a separate mirror of it and a machine-wide record.
/// </summary>
public static class ProtectedStorage
{
    private const string FolderName = "Design Previewer";

    /// <summary>
    /// The system folder each copy goes under. Tests point it at a folder of their own, so they
    /// never touch the real ones.
    /// </summary>
    internal static Func<Environment.SpecialFolder, string> SystemFolder = Environment.GetFolderPath;

    /// <summary>Reads a value from the person's store; null when it was never written.</summary>
    public static string? Read(string key) => ReadFile(Environment.SpecialFolder.LocalApplicationData, key);

    /// <summary>Writes a value to the person's store.</summary>
    public static void Write(string key, string value) => WriteFile(Environment.SpecialFolder.LocalApplicationData, key, value);

    /// <summary>Removes a value from the person's store.</summary>
    public static void Delete(string key) => DeleteFile(Environment.SpecialFolder.LocalApplicationData, key);

    /// <summary>Reads a value from the mirror; null when it was never written.</summary>
    public static string? ReadMirror(string key) => ReadFile(Environment.SpecialFolder.ApplicationData, key);

    /// <summary>Writes a value to the mirror.</summary>
    public static void WriteMirror(string key, string value) => WriteFile(Environment.SpecialFolder.ApplicationData, key, value);

    /// <summary>Removes a value from the mirror.</summary>
    public static void DeleteMirror(string key) => DeleteFile(Environment.SpecialFolder.ApplicationData, key);

    /// <summary>Writes a value to the person's store and to the mirror.</summary>
    public static void WriteBoth(string key, string value)
    {
        Write(key, value);
        WriteMirror(key, value);
    }

    /// <summary>Reads a value from the machine-wide record; null when it was never written.</summary>
    public static string? ReadMachine(string key) => ReadFile(Environment.SpecialFolder.CommonApplicationData, key);

    /// <summary>Writes a value to the machine-wide record.</summary>
    public static void WriteMachine(string key, string value) => WriteFile(Environment.SpecialFolder.CommonApplicationData, key, value);

    private static string PathOf(Environment.SpecialFolder folder, string key) =>
        Path.Combine(SystemFolder(folder), FolderName, key);

    private static string? ReadFile(Environment.SpecialFolder folder, string key)
    {
        var path = PathOf(folder, key);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    private static void WriteFile(Environment.SpecialFolder folder, string key, string value)
    {
        var path = PathOf(folder, key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, value);
    }

    private static void DeleteFile(Environment.SpecialFolder folder, string key)
    {
        var path = PathOf(folder, key);
        if (File.Exists(path)) File.Delete(path);
    }
}
