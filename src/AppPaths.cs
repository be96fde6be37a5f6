namespace Obremex.Core;

/// <summary>Where the till keeps its files: the database, the settings and the log.</summary>
public static class AppPaths
{
    /// <summary>The data folder; a test or the example points it at a folder of its own.</summary>
    public static string Folder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obremex");

    public static string Database => Path.Combine(Folder, "obremex.db");

    public static void Ensure() => Directory.CreateDirectory(Folder);
}
