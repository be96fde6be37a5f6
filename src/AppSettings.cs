using System.Text.Json;

namespace Obremex.Core;

/// <summary>The till's settings, kept as JSON in the data folder; a missing file gives the defaults below.</summary>
public sealed class AppSettings
{
    private static AppSettings? _current;
    private static string? _loadedFrom;

    private static string FilePath => Path.Combine(AppPaths.Folder, "settings.json");

    /// <summary>Read on first use, and again once the data folder has moved.</summary>
    public static AppSettings Current
    {
        get
        {
            if (_current is null || _loadedFrom != FilePath)
            {
                _loadedFrom = FilePath;
                _current = File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new() : new();
            }
            return _current;
        }
    }

    // Set when the till pairs with the hub.
    public string? CloudUrl { get; set; }
    public string? TenantSlug { get; set; }
    public string? Secret { get; set; }
    public bool SetupComplete { get; set; }
    public bool AutoSync { get; set; } = true;
    public int PendingOnlineOrders { get; set; }

    // The licence and the clock floor (see LicenseService).
    public string? LicenseToken { get; set; }
    public long LicenseLastSeenMs { get; set; }
    public string? LicenseCodeUntil { get; set; }

    public void Save()
    {
        AppPaths.Ensure();
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
