/*
 * Checks that the station serves its HTML page at the root and how it answers CORS preflights: the
 * POS origin over https gets its own origin echoed and private-network access allowed, while
 * another host, or the same host over http, gets no Allow-Origin header.
 */
namespace NordaVan.Station.Tests;

public class PageTests
{
    [Fact]
    public async Task RootServesTheStationsPage()
    {
        using var host = new StationHost();
        var page = await host.CreateClient().GetAsync("/");

        page.EnsureSuccessStatusCode();
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        Assert.Contains("Probar SQL", await page.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PreflightFromThePosAllowsThePrivateNetwork()
    {
        using var host = new StationHost();
        var client = host.CreateClient();
        // Each preflight carries Access-Control-Request-Private-Network, which browsers send
        // before a public page calls a private address.
        async Task<HttpResponseMessage> Preflight(string origin) => await client.SendAsync(new(HttpMethod.Options, "/health")
        {
            Headers = { { "Origin", origin }, { "Access-Control-Request-Method", "GET" }, { "Access-Control-Request-Private-Network", "true" } }
        });

        var pos = await Preflight("https://posweb.dalnerix.dev");
        Assert.Equal(["https://posweb.dalnerix.dev"], pos.Headers.GetValues("Access-Control-Allow-Origin"));
        Assert.Equal(["true"], pos.Headers.GetValues("Access-Control-Allow-Private-Network"));
        Assert.False((await Preflight("https://otro.example")).Headers.Contains("Access-Control-Allow-Origin"));
        Assert.False((await Preflight("http://posweb.dalnerix.dev")).Headers.Contains("Access-Control-Allow-Origin"));
    }
}
