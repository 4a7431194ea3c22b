/*
 * Wraps the real app in an in-memory test server; because each host sets process-wide environment
 * variables, parallel tests are turned off so hosts don't overwrite each other's config folder or
 * opener log.
 */
using Microsoft.AspNetCore.Mvc.Testing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NordaVan.Station.Tests;

/// <summary>The real Program, with XDG_CONFIG_HOME in a fresh temporary folder and stubs/ first on PATH.</summary>
public sealed class StationHost : WebApplicationFactory<Program>
{
    static StationHost()
    {
        // Climbs four folders up from the test binaries to reach stubs; doing it in the static
        // constructor adds it to PATH once per process.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public StationHost(StationConfig? saved = null)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        OpenerLog = Path.Combine(folder, "xdg-open.log");
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", OpenerLog);
        if (saved is not null) StationConfigStore.Save(saved);
    }

    public string OpenerLog { get; }

    public async Task<string> Post(string path, object? body = null) =>
        await (await CreateClient().PostAsJsonAsync(path, body)).Content.ReadAsStringAsync();
}
