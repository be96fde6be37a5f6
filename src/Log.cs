namespace Obremex.Core;

/// <summary>The till's log file in the data folder.</summary>
public static class Log
{
    // The till and the background sync both write; one writer at a time keeps the file open for one.
    private static readonly object Gate = new();

    public static void Write(string line)
    {
        lock (Gate)
        {
            AppPaths.Ensure();
            File.AppendAllText(Path.Combine(AppPaths.Folder, "obremex.log"), Clock.Now() + " " + line + Environment.NewLine);
        }
    }
}
