using Microsoft.AspNetCore.Mvc.Testing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NordaVan.Station.Tests;

/// <summary>The real Program, with XDG_CONFIG_HOME in a fresh temporary folder.</summary>
public sealed class StationHost : WebApplicationFactory<Program>
{
    public StationHost(StationConfig? saved = null)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        if (saved is not null) StationConfigStore.Save(saved);
    }

    public async Task<string> Post(string path, object? body = null) =>
        await (await CreateClient().PostAsJsonAsync(path, body)).Content.ReadAsStringAsync();
}
