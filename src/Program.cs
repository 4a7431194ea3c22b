/*
 * Runs a local web service bound to 127.0.0.1. A browser page uses it to read and change the
 * station settings, test the SQL connection and open the POS page. The port is read once at
 * startup. Every endpoint reloads the settings from disk, so saved changes apply to later
 * requests. The exception is a port change, which needs a restart.
 */
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Http.Features;
using NordaVan.Station;

var port = StationConfigStore.Load().ListenPort;
string listenUrl = $"http://127.0.0.1:{port}";

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddCors(options =>
{
    options.AddDefaultPolicy(policy => policy
        .WithOrigins(
            "https://posweb.dalnerix.dev",
            "http://127.0.0.1:3000",
            "http://localhost:3000")
        .AllowAnyHeader()
        .AllowAnyMethod());
});

var app = builder.Build();

// Runs before UseCors so that a preflight carrying Access-Control-Request-Private-Network also
// gets the private-network allow header when the CORS middleware answers it.
app.Use(async (ctx, next) =>
{
    if (HttpMethods.IsOptions(ctx.Request.Method) && ctx.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
        ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
    await next();
});
app.UseCors();
app.UseDefaultFiles();
app.UseStaticFiles();

app.MapGet("/health", () =>
{
    var c = StationConfigStore.Load();
    return Results.Json(new
    {
        ok = true,
        name = "NordaVan.Station",
        version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.1.2",
        puerto = listenUrl,
        sql = c.TieneSql,
        token = c.TieneToken,
        ambiente = "prueba"
    });
});

app.MapGet("/config", () =>
{
    var c = StationConfigStore.Load();
    // The password is reported only as set or not set, and the token only in masked form.
    return Results.Json(new
    {
        sqlInstance = c.SqlInstance,
        databaseName = c.DatabaseName,
        useWindowsAuth = c.UseWindowsAuth,
        sqlUser = c.SqlUser,
        sqlPasswordSet = !string.IsNullOrEmpty(c.SqlPassword),
        codigoInstalacion = c.CodigoInstalacion,
        syncToken = MaskToken(c.SyncToken),
        tieneToken = c.TieneToken,
        impresoraTickets = c.ImpresoraTickets,
        posUrl = c.PosUrl,
        listenPort = c.ListenPort
    });
});

app.MapPost("/config", async (HttpRequest request) =>
{
    StationConfigDto? dto = await request.ReadFromJsonAsync<StationConfigDto>();

    if (dto is null)
        return Results.BadRequest(new { ok = false, message = "Cuerpo inválido." });

    var current = StationConfigStore.Load();
    // Merge rules differ by field. For SqlInstance and ImpresoraTickets, null keeps the stored
    // value but an empty string clears it. For the other text fields, blank keeps the stored
    // value. A null password keeps it, while an empty password clears it.
    current.SqlInstance = (dto.SqlInstance ?? current.SqlInstance).Trim();
    current.DatabaseName = string.IsNullOrWhiteSpace(dto.DatabaseName) ? current.DatabaseName : dto.DatabaseName!.Trim();
    if (dto.UseWindowsAuth is not null) current.UseWindowsAuth = dto.UseWindowsAuth.Value;
    if (!string.IsNullOrWhiteSpace(dto.SqlUser)) current.SqlUser = dto.SqlUser!.Trim();
    if (dto.SqlPassword is not null) current.SqlPassword = dto.SqlPassword;
    current.CodigoInstalacion = string.IsNullOrWhiteSpace(dto.CodigoInstalacion) ? current.CodigoInstalacion : dto.CodigoInstalacion!.Trim().ToUpperInvariant();
    if (!string.IsNullOrWhiteSpace(dto.SyncToken)) current.SyncToken = dto.SyncToken!.Trim();
    current.ImpresoraTickets = (dto.ImpresoraTickets ?? current.ImpresoraTickets).Trim();
    if (!string.IsNullOrWhiteSpace(dto.PosUrl)) current.PosUrl = dto.PosUrl!.Trim();
    // A missing port or one outside 1 to 65535 keeps the stored value. Comparing the result with
    // the startup port tells the caller whether a restart is needed.
    if (dto.ListenPort is > 0 and <= 65535) current.ListenPort = dto.ListenPort.Value;
    StationConfigStore.Save(current);

    return Results.Json(new
    {
        ok = true,
        message = "Configuración guardada.",
        needsRestart = current.ListenPort != port
    });
});

app.MapPost("/sql/probar", async (CancellationToken ct) =>
{
    var c = StationConfigStore.Load();
    var result = await SqlProbe.ProbarAsync(c, ct);
    return Results.Json(new
    {
        result.Ok,
        result.Message,
        result.ServerName,
        result.DatabaseName,
        result.ProductVersion,
        result.TieneEsquemaPos
    });
});

app.MapPost("/pos/abrir", () =>
{
    var c = StationConfigStore.Load();
    var url = string.IsNullOrWhiteSpace(c.PosUrl) ? "https://posweb.dalnerix.dev/caja" : c.PosUrl.Trim();
    var ok = Abrir(url);
    return Results.Json(new
    {
        ok,
        url,
        message = ok ? "Navegador abierto con el POS de prueba." : $"No se pudo abrir el navegador automáticamente. Abre manualmente: {url}"
    });
});

app.Urls.Add(listenUrl);
// The delay gives app.Run time to start listening before the browser asks for the page. The task
// is not awaited.
_ = Task.Run(async () => { await Task.Delay(700); Abrir(listenUrl + "/"); });

Console.WriteLine($"NordaVan.Station escuchando en {listenUrl}");
Console.WriteLine($"Config: {StationConfigStore.ConfigPath}");
app.Run();

// Keeps the first and last four characters and replaces the middle with at most twelve stars. A
// 20-character token gives 4+12+4 characters and a 10-character one gives 4+2+4.
static string MaskToken(string token)
{
    if (string.IsNullOrWhiteSpace(token)) return "";
    if (token.Length <= 8) return "********";
    return token[..4] + new string('*', Math.Min(12, token.Length - 8)) + token[^4..];
}

// Accepts only absolute http or https URLs. It returns true once a launcher process starts,
// whether or not a browser opens. Unknown platforms fall through to false.
static bool Abrir(string url)
{
    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
        || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
    {
        Console.Error.WriteLine("No se pudo abrir el navegador: la dirección no es http(s).");
        return false;
    }
    try
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            System.Diagnostics.Process.Start("xdg-open", url);
            return true;
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            System.Diagnostics.Process.Start("open", url);
            return true;
        }
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine("No se pudo abrir el navegador: " + ex.Message);
    }
    return false;
}

/// <summary>
/// Body of POST /config. Every property is nullable, so an omitted field can be told apart from a
/// supplied one during the merge.
/// </summary>
internal sealed class StationConfigDto
{
    public string? SqlInstance { get; set; }
    public string? DatabaseName { get; set; }
    public bool? UseWindowsAuth { get; set; }
    public string? SqlUser { get; set; }
    public string? SqlPassword { get; set; }
    public string? CodigoInstalacion { get; set; }
    public string? SyncToken { get; set; }
    public string? ImpresoraTickets { get; set; }
    public string? PosUrl { get; set; }
    public int? ListenPort { get; set; }
}
