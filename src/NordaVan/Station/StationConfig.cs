/*
 * Holds the station settings and keeps them as indented camelCase JSON in a per-user config.json.
 * Load never throws and falls back to defaults. Save rewrites the whole file. A field missing from
 * the file keeps its initializer default when loaded.
 */
using System.Text.Json;

namespace NordaVan.Station;

/// <summary>Datos de la estación local (SQL de prueba, token, etc.).</summary>
public sealed class StationConfig
{
    public string SqlInstance { get; set; } = "";
    public string DatabaseName { get; set; } = "DalnerixDev_Prueba_Local";
    public bool UseWindowsAuth { get; set; } = true;
    public string SqlUser { get; set; } = "sa";
    public string SqlPassword { get; set; } = "";
    public string CodigoInstalacion { get; set; } = "PRB01";
    public string SyncToken { get; set; } = "";
    public string ImpresoraTickets { get; set; } = "";
    public string PosUrl { get; set; } = "https://posweb.dalnerix.dev/caja";
    public int ListenPort { get; set; } = 9640;

    /// <summary>
    /// Derived flags are excluded from JSON, so they are always recomputed from the stored fields
    /// and never written to disk.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool TieneSql => !string.IsNullOrWhiteSpace(SqlInstance);

    [System.Text.Json.Serialization.JsonIgnore]
    public bool TieneToken => !string.IsNullOrWhiteSpace(SyncToken);
}

public static class StationConfigStore
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static string ConfigDirectory
    {
        get
        {
            // When ApplicationData resolves to an empty path, a .config folder under the user
            // profile is used as the base instead.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
                appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            return Path.Combine(appData, "NordaVan.Station");
        }
    }

    public static string ConfigPath => Path.Combine(ConfigDirectory, "config.json");

    public static StationConfig Load()
    {
        try
        {
            // A missing file, unreadable file or malformed JSON all yield a fresh default config.
            // A JSON literal null is covered by the ?? fallback.
            if (!File.Exists(ConfigPath)) return new StationConfig();
            var json = File.ReadAllText(ConfigPath);
            return JsonSerializer.Deserialize<StationConfig>(json, JsonOpts) ?? new StationConfig();
        }
        catch
        {
            return new StationConfig();
        }
    }

    public static void Save(StationConfig config)
    {
        // CreateDirectory does nothing if the folder already exists. Write errors are not caught
        // here and reach the caller.
        Directory.CreateDirectory(ConfigDirectory);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, JsonOpts));
    }
}
