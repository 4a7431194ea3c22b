/*
 * Checks whether the configured SQL Server instance can be reached and reports what it finds.
 * BuildConnectionString turns a StationConfig into a connection string. ProbarAsync opens a
 * connection with it, runs two short queries, one for server identity and one for a dbo.EMPLEADO
 * user table, and packs the outcome into a SqlProbeResult. Errors never escape ProbarAsync; they
 * return as a result with Ok false.
 */
using Microsoft.Data.SqlClient;

namespace NordaVan.Station;

public sealed record SqlProbeResult(
    bool Ok,
    string Message,
    string? ServerName,
    string? DatabaseName,
    string? ProductVersion,
    bool TieneEsquemaPos);

public static class SqlProbe
{
    public static string BuildConnectionString(StationConfig config)
    {
        // An empty or whitespace DatabaseName falls back to master, so a probe can still succeed
        // on a server that has no application database yet.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = config.SqlInstance.Trim(),
            InitialCatalog = string.IsNullOrWhiteSpace(config.DatabaseName) ? "master" : config.DatabaseName.Trim(),
            TrustServerCertificate = true,
            ConnectTimeout = 8,
            Encrypt = SqlConnectionEncryptOption.Optional,
        };

        if (config.UseWindowsAuth)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            // With SQL authentication, a blank user falls back to sa and a null password becomes
            // an empty string.
            builder.UserID = string.IsNullOrWhiteSpace(config.SqlUser) ? "sa" : config.SqlUser.Trim();
            builder.Password = config.SqlPassword ?? "";
        }

        return builder.ConnectionString;
    }

    public static async Task<SqlProbeResult> ProbarAsync(StationConfig config, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(config.SqlInstance))
            return new SqlProbeResult(false, "Falta la instancia SQL.", null, null, null, false);

        var cs = BuildConnectionString(config);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync(ct);

            string serverName = "", dbName = "", version = "";
            bool tieneEmpleado = false;

            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT @@SERVERNAME, DB_NAME(), CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(32));";
                cmd.CommandTimeout = 8;
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                // Each column is checked for NULL separately, so a missing value is stored as an
                // empty string instead of making GetString throw.
                if (await reader.ReadAsync(ct))
                {
                    serverName = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    dbName = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    version = reader.IsDBNull(2) ? "" : reader.GetString(2);
                }
            }

            await using (var cmd = conn.CreateCommand())
            {
                // OBJECT_ID with type U matches only a user table. The CASE always yields 0 or 1,
                // so Convert.ToInt32 gets a number.
                cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(N'dbo.EMPLEADO', N'U') IS NULL THEN 0 ELSE 1 END;";
                cmd.CommandTimeout = 8;
                var scalar = await cmd.ExecuteScalarAsync(ct);
                tieneEmpleado = Convert.ToInt32(scalar) == 1;
            }

            sw.Stop();
            var msg = tieneEmpleado
                ? $"Conectó a {dbName} en {sw.ElapsedMilliseconds} ms. Tabla EMPLEADO encontrada."
                : $"Conectó a {dbName} en {sw.ElapsedMilliseconds} ms. La BD responde, pero aún no tiene el esquema POS (EMPLEADO).";

            return new SqlProbeResult(true, msg, serverName, dbName, version, tieneEmpleado);
        }
        catch (Exception ex)
        {
            sw.Stop();
            // GetBaseException surfaces the innermost error's text. A cancellation through ct is
            // also caught here and becomes a failure result.
            return new SqlProbeResult(false, $"No conectó ({sw.ElapsedMilliseconds} ms): {ex.GetBaseException().Message}", null, null, null, false);
        }
    }
}
