/*
 * Checks which addresses the station asks the system to open, by reading the opener log that
 * StationHost names in XDG_OPEN_LOG: the station's own page on start, and the POS address only
 * when it is http.
 */
namespace NordaVan.Station.Tests;

public class BrowserTests
{
    private static async Task<bool> Opened(StationHost host, string url)
    {
        // Polls 100 times, 100 ms apart, so a test waits about ten seconds for a line equal to the
        // url before failing.
        for (var i = 0; i < 100; i++)
        {
            if (File.Exists(host.OpenerLog) && File.ReadAllLines(host.OpenerLog).Contains(url)) return true;
            await Task.Delay(100);
        }
        return false;
    }

    [Fact]
    public async Task StartOpensTheStationsOwnPage()
    {
        using var host = new StationHost(new StationConfig { ListenPort = 9641 });
        host.CreateClient();
        Assert.True(await Opened(host, "http://127.0.0.1:9641/"));
    }

    [Fact]
    public async Task AbrirPosOpensOnlyAnHttpAddress()
    {
        using var host = new StationHost(new StationConfig { PosUrl = "http://127.0.0.1:3000/caja" });
        Assert.StartsWith("""{"ok":true,"url":"http://127.0.0.1:3000/caja",""", await host.Post("/pos/abrir"));
        Assert.True(await Opened(host, "http://127.0.0.1:3000/caja"));

        // The ftp address is saved after the host has started, so the refusal shows that
        // /pos/abrir reads the stored config when it is called.
        StationConfigStore.Save(new StationConfig { PosUrl = "ftp://caja" });
        var refused = await host.Post("/pos/abrir");
        Assert.StartsWith("""{"ok":false""", refused);
        Assert.Contains("Abre manualmente: ftp://caja", refused);
        Assert.DoesNotContain("ftp://caja", File.ReadAllLines(host.OpenerLog));
    }
}
