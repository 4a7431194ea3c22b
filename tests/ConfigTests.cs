/*
 * Exercises /config and /health against the file StationConfigStore keeps under the host's
 * temporary XDG_CONFIG_HOME: saving through the store or by POST changes what later GETs return,
 * and an unreadable file falls back to defaults.
 */
namespace NordaVan.Station.Tests;

public class ConfigTests
{
    [Fact]
    public async Task HealthFollowsTheSavedConfig()
    {
        using var host = new StationHost();
        var client = host.CreateClient();
        // The two X marks stand for the sql and token flags; with no saved config both are false,
        // and once an instance and a token are saved both are true.
        const string health = """{"ok":true,"name":"NordaVan.Station","version":"0.1.2.0","puerto":"http://127.0.0.1:9640","sql":X,"token":X,"ambiente":"prueba"}""";

        Assert.Equal(health.Replace("X", "false"), await client.GetStringAsync("/health"));
        StationConfigStore.Save(new StationConfig { SqlInstance = "CAJA01", SyncToken = "tok" });
        Assert.Equal(health.Replace("X", "true"), await client.GetStringAsync("/health"));
    }

    [Fact]
    public async Task PostedConfigComesBackMasked()
    {
        using var host = new StationHost();
        var client = host.CreateClient();

        await host.Post("/config", new
        {
            sqlInstance = "SRV", databaseName = "Tienda", useWindowsAuth = false, sqlUser = "caja", sqlPassword = "x",
            codigoInstalacion = "SUC02", syncToken = "ABCD1234567890WXYZ", impresoraTickets = "T1", posUrl = "http://pos/caja"
        });
        Assert.True(File.Exists(StationConfigStore.ConfigPath));
        // The password comes back only as sqlPasswordSet, the 18-character token keeps its first
        // and last four characters with the ten between starred, and listenPort, which was not
        // posted, shows its default.
        Assert.Equal("""{"sqlInstance":"SRV","databaseName":"Tienda","useWindowsAuth":false,"sqlUser":"caja","sqlPasswordSet":true,"codigoInstalacion":"SUC02","syncToken":"ABCD**********WXYZ","tieneToken":true,"impresoraTickets":"T1","posUrl":"http://pos/caja","listenPort":9640}""",
            await client.GetStringAsync("/config"));
    }

    [Fact]
    public async Task PostTrimsUpperCasesKeepsBlanksAndAsksRestartOnlyForANewPort()
    {
        using var host = new StationHost();
        await host.Post("/config", new { sqlInstance = " SRV ", databaseName = " Tienda ", sqlUser = " caja ", codigoInstalacion = " suc09 ", syncToken = " tok ", impresoraTickets = " T1 ", posUrl = " http://pos/caja " });
        // Blank and empty strings leave the earlier values, and 65536, above the highest TCP port,
        // keeps 9640 without asking for a restart.
        Assert.Contains("\"needsRestart\":false", await host.Post("/config", new { databaseName = " ", sqlUser = "", codigoInstalacion = "", syncToken = " ", posUrl = "", listenPort = 65536 }));
        var c = StationConfigStore.Load();
        Assert.Equal(("SRV", "Tienda", "caja", "SUC09", "tok", "T1", "http://pos/caja", 9640),
            (c.SqlInstance, c.DatabaseName, c.SqlUser, c.CodigoInstalacion, c.SyncToken, c.ImpresoraTickets, c.PosUrl, c.ListenPort));

        // A valid new port is stored and answered with needsRestart true.
        Assert.Contains("\"needsRestart\":true", await host.Post("/config", new { listenPort = 9700 }));
        Assert.Equal(9700, StationConfigStore.Load().ListenPort);

        // A JSON null body is rejected with 400 and a message instead of being taken as an empty
        // update.
        var invalid = await host.CreateClient().PostAsJsonAsync<object?>("/config", null);
        Assert.Equal(400, (int)invalid.StatusCode);
        Assert.Equal("Cuerpo inválido.", (await invalid.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    [Fact]
    public async Task BrokenConfigFileGivesTheDefaults()
    {
        using var host = new StationHost();
        Directory.CreateDirectory(StationConfigStore.ConfigDirectory);
        File.WriteAllText(StationConfigStore.ConfigPath, "{ esto no es json");

        // PRB01 is the codigoInstalacion reported once the broken file has been replaced by
        // defaults.
        Assert.Contains("\"codigoInstalacion\":\"PRB01\"", await host.CreateClient().GetStringAsync("/config"));
    }
}
