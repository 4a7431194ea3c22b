// Stand-in for SQL Server, so that the station's SQL test (SqlProbe, POST /sql/probar) can run here: a small TDS
// listener on 127.0.0.1 that knows only the probe's login and its two queries, answered from its command line.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>
/// Accepts each TCP connection on its own task and reads TDS messages from it one at a time,
/// answering PRELOGIN, then LOGIN7 checked against the --user, --password and --database options,
/// then SQL batches only after a login has named a known database. Each reply is built in memory
/// and sent as a single response packet, and an unknown message type, a batch before login or a
/// failed login ends the connection.
/// </summary>
public sealed class StandIn
{
    private const string ServerInfoQuery = "SELECT @@SERVERNAME, DB_NAME(), CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(32))";
    private static readonly Regex TableQuery = new(@"^SELECT CASE WHEN OBJECT_ID\(N'(?:dbo\.)?([^']+)', N'U'\) IS NULL THEN 0 ELSE 1 END$", RegexOptions.IgnoreCase);

    private readonly string name, version, user, password;
    private readonly Version programVersion;
    private readonly Dictionary<string, HashSet<string>> databases = new(StringComparer.OrdinalIgnoreCase);
    private readonly TcpListener listener;

    public StandIn(string[] args)
    {
        var options = args.Chunk(2).ToLookup(pair => pair[0], pair => pair[^1]);
        string Option(string key) => options[key].LastOrDefault() ?? "";
        (name, version, user, password) = (Option("--name"), Option("--version"), Option("--user"), Option("--password"));
        programVersion = Version.Parse(version);
        foreach (var database in options["--database"].Select(d => d.Split('=', 2)))
            databases[database[0]] = new(database[^1].Split(',', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
        listener = new TcpListener(IPAddress.Loopback, int.Parse(Option("--port")));
        listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public static Task Main(string[] args)
    {
        var standIn = new StandIn(args);
        Console.WriteLine($"SQL Server de prueba {standIn.name} escuchando en 127.0.0.1,{standIn.Port}");
        return Task.Delay(Timeout.Infinite);
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        string? database = null;
        try
        {
            while (true)
            {
                var (type, data) = await ReadMessageAsync(stream);
                var reply = new BinaryWriter(new MemoryStream());
                if (type == 0x12) PreLogin(reply);
                else if (type == 0x10) database = Login(data, reply);
                else if (type == 0x01 && database is not null) Batch(data, database, reply);
                else return;
                var tokens = ((MemoryStream)reply.BaseStream).ToArray();
                var length = tokens.Length + 8;
                await stream.WriteAsync(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }.Concat(tokens).ToArray());
                if (database is null && type == 0x10) return;
            }
        }
        catch (IOException) { }
    }

    // A message: packets with the 8-byte header, the last with the EOM bit.
    private static async Task<(byte Type, byte[] Data)> ReadMessageAsync(Stream stream)
    {
        var header = new byte[8];
        var data = new MemoryStream();
        do
        {
            await stream.ReadExactlyAsync(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            await stream.ReadExactlyAsync(body);
            data.Write(body);
        } while ((header[1] & 0x01) == 0);
        return (header[0], data.ToArray());
    }

    // VERSION, then ENCRYPTION = ENCRYPT_NOT_SUP: the login and all after it go without TLS.
    private void PreLogin(BinaryWriter w) =>
        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, (byte)programVersion.Major, (byte)programVersion.Minor, 0, 0, 0, 0, 0x02 });

    private string? Login(byte[] data, BinaryWriter w)
    {
        // LOGIN7: each string's offset and length in characters; the password is nibble-swapped and XORed with 0xA5.
        string Field(int at, bool password = false) => Encoding.Unicode.GetString(data
            .AsSpan(BitConverter.ToUInt16(data, at), 2 * BitConverter.ToUInt16(data, at + 2)).ToArray()
            .Select(b => password ? (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) : b).ToArray());
        string login = Field(40), database = Field(68);
        if (!login.Equals(user, StringComparison.OrdinalIgnoreCase) || Field(44, true) != password)
            return Fail(w, 18456, 14, $"Login failed for user '{login}'.");
        if (!databases.ContainsKey(database))
            return Fail(w, 4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");

        w.Write((byte)0xE3); // ENVCHANGE: database
        w.Write((ushort)(3 + 2 * database.Length));
        w.Write((byte)1);
        BVarChar(w, database);
        BVarChar(w, "");
        w.Write((byte)0xAD); // LOGINACK: T-SQL, TDS 7.4, program name and version
        w.Write((ushort)(10 + 2 * name.Length));
        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
        BVarChar(w, name);
        w.Write(new[] { (byte)programVersion.Major, (byte)programVersion.Minor, (byte)(programVersion.Build >> 8), (byte)programVersion.Build });
        Done(w, 0x00, 0);
        return database;
    }

    private void Batch(byte[] data, string database, BinaryWriter w)
    {
        var headers = BitConverter.ToInt32(data, 0); // ALL_HEADERS, then the text in UCS-2
        var text = Encoding.Unicode.GetString(data, headers, data.Length - headers).Trim().TrimEnd(';');
        var table = TableQuery.Match(text);
        if (text.Equals(ServerInfoQuery, StringComparison.OrdinalIgnoreCase))
        {
            string[] row = [name, database, version];
            w.Write((byte)0x81);
            w.Write((ushort)row.Length);
            foreach (var _ in row) // user type, nullable, NVARCHAR(128) with a collation, no name
                w.Write(new byte[] { 0, 0, 0, 0, 0x01, 0, 0xE7, 0, 1, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            w.Write((byte)0xD1);
            foreach (var value in row)
            {
                w.Write((ushort)(2 * value.Length));
                w.Write(Encoding.Unicode.GetBytes(value));
            }
        }
        else if (table.Success)
        {
            w.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 0, 0, 0x38, 0, 0xD1 }); // one INT column with no name, then its row
            w.Write(databases[database].Contains(table.Groups[1].Value) ? 1 : 0);
        }
        else
        {
            // Any other text is refused with error 50000 at severity 16, where SQL Server would
            // run it.
            Fail(w, 50000, 16, $"El SQL Server de prueba no ejecuta: {text}");
            return;
        }
        Done(w, 0x10, 1);
    }

    private string? Fail(BinaryWriter w, int number, byte severity, string message)
    {
        w.Write((byte)0xAA); // ERROR: number, state, class, message, server, procedure, line
        w.Write((ushort)(14 + 2 * message.Length + 2 * name.Length));
        w.Write(number);
        w.Write((byte)1);
        w.Write(severity);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(w, name);
        BVarChar(w, "");
        w.Write(1);
        Done(w, 0x02, 0);
        return null;
    }

    private static void Done(BinaryWriter w, ushort status, long rows)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0xC1);
        w.Write(rows);
    }

    private static void BVarChar(BinaryWriter w, string value)
    {
        w.Write((byte)value.Length);
        w.Write(Encoding.Unicode.GetBytes(value));
    }
}
