using Microsoft.Data.SqlClient;
using SqlServerStandIn;

namespace NordaVan.Station.Tests;

public class SqlTests
{
    /// <summary>
    /// Built once, when the class is first used; port 0 lets the OS pick a free loopback port, read
    /// back through Port, and the two --database options give one database with EMPLEADO and
    /// ARTICULO and one with no tables.
    /// </summary>
    private static readonly string Instance = "127.0.0.1," + new StandIn(["--port", "0", "--name", "PRUEBA-SQL", "--version", "16.0.1000.6",
        "--user", "sa", "--password", "Prueba.123", "--database", "DalnerixDev_Prueba_Local=EMPLEADO,ARTICULO", "--database", "Vacia="]).Port;

    private static async Task<SqlProbeResult> Probar(string instance, string database, string password = "Prueba.123")
    {
        using var host = new StationHost(new StationConfig { SqlInstance = instance, DatabaseName = database, UseWindowsAuth = false, SqlPassword = password });
        return JsonSerializer.Deserialize<SqlProbeResult>(await host.Post("/sql/probar"), JsonSerializerOptions.Web)!;
    }

    [Fact]
    public async Task ProbeReportsTheDatabaseAndWhetherItHasThePosSchema()
    {
        var pos = await Probar(Instance, "DalnerixDev_Prueba_Local");
        // pos.Message is passed back in, so the comparison covers every field except the free-text
        // message.
        Assert.Equal(new SqlProbeResult(true, pos.Message, "PRUEBA-SQL", "DalnerixDev_Prueba_Local", "16.0.1000.6", true), pos);

        var empty = await Probar(Instance, "Vacia");
        Assert.Equal((true, false), (empty.Ok, empty.TieneEsquemaPos));
        Assert.Contains("aún no tiene el esquema POS", empty.Message);
    }

    [Fact]
    public async Task ProbeSaysWhatFailed()
    {
        var wrong = await Probar(Instance, "Vacia", "otra");
        Assert.False(wrong.Ok);
        Assert.StartsWith("No conectó", wrong.Message);
        Assert.EndsWith("Login failed for user 'sa'.", wrong.Message);

        Assert.Equal("Falta la instancia SQL.", (await Probar(" ", "Vacia")).Message);
    }

    [Fact]
    public void ConnectionStringFollowsTheConfig()
    {
        var windows = new SqlConnectionStringBuilder(SqlProbe.BuildConnectionString(new StationConfig { SqlInstance = "CAJA", UseWindowsAuth = true }));
        Assert.Equal((true, ""), (windows.IntegratedSecurity, windows.UserID));

        var sql = new SqlConnectionStringBuilder(SqlProbe.BuildConnectionString(new StationConfig { SqlInstance = "CAJA", DatabaseName = " ", UseWindowsAuth = false, SqlUser = " " }));
        // With Windows authentication off, a blank database and a blank user fall back to master
        // and sa.
        Assert.Equal((false, "sa", "master"), (sql.IntegratedSecurity, sql.UserID, sql.InitialCatalog));
    }
}
