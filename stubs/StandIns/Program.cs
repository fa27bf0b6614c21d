// Stand-ins for what Security talks to and that can't be had here, loaded from data.json (the first argument):
// - SQL Server: TDS on 127.0.0.1:1433. It accepts only the logins of data.json, each for its own database, and runs the
//   stored procedures that data.json describes over its tables (select rows by the arguments, insert a row, or stamp
//   matching rows); any other procedure gets an ERROR. Every call and every row inserted is printed.
// - The TPSSO sign-in service: HTTP on 127.0.0.1:8081, POST .../verifyToken succeeds only for a token that data.json
//   holds for that client (SessionId) and product (ProductId).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

JsonNode data = JsonNode.Parse(File.ReadAllText(args[0]));
_ = Task.Run(ServeTpsso);
TcpListener listener = new(IPAddress.Loopback, 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in on 127.0.0.1:1433, TPSSO stand-in on 127.0.0.1:8081");
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => ServeTds(client));
}

async Task ServeTpsso()
{
    HttpListener http = new();
    http.Prefixes.Add("http://127.0.0.1:8081/");
    http.Start();
    while (true)
    {
        HttpListenerContext context = await http.GetContextAsync();
        JsonNode request = JsonNode.Parse(context.Request.InputStream);
        bool valid = data["tokens"].AsArray().Any(t => new[] { "SessionId", "Token", "ProductId" }.All(k => (string)t[k] == (string)request[k]));
        Console.WriteLine($"TPSSO {context.Request.Url.AbsolutePath} SessionId={request["SessionId"]} ProductId={request["ProductId"]} -> {valid}");
        if (!context.Request.Url.AbsolutePath.EndsWith("/verifyToken"))
            context.Response.StatusCode = 404;
        byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { ResponseStatus = valid, ResponseCode = valid ? 10000 : 10001, ResponseMessage = valid ? "Token verified" : "Invalid token" }));
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }
}

void ServeTds(TcpClient client)
{
    using NetworkStream stream = client.GetStream();
    JsonNode database = null;
    try
    {
        while (true)
        {
            (byte type, byte[] message) = ReadMessage(stream);
            BinaryReader reader = new(new MemoryStream(message), Encoding.Unicode);
            MemoryStream reply = new();
            BinaryWriter writer = new(reply, Encoding.Unicode);
            // The PRELOGIN reply is fixed: SQL Server states its own version and may agree to
            // encrypt, while here no connection is encrypted. An attention (cancel) or any other
            // packet type not handled below ends the connection, where SQL Server acknowledges a
            // cancel and keeps the session.
            if (type == 0x12) // PRELOGIN: VERSION, ENCRYPTION not supported
                writer.Write(new byte[] { 0, 0, 7, 0, 6, 1, 0, 13, 0, 1, 0xFF, 0x0F, 0, 0x07, 0xD0, 0, 0, 2 });
            else if (type == 0x10) // LOGIN7
            {
                string user = LoginField(message, 40, false), password = LoginField(message, 44, true), name = LoginField(message, 68, false);
                database = data["databases"][name];
                if ((string)database?["logins"][user] != password)
                {
                    Console.WriteLine($"TDS login refused: {user} on {name}");
                    WriteError(writer, 18456, $"Login failed for user '{user}'.");
                    SendMessage(stream, reply.ToArray());
                    return;
                }
                // SQL Server's login reply also reports the database, language and packet size;
                // here only the collation is sent.
                writer.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); // ENVCHANGE: collation
                writer.Write((byte)0xAD); // LOGINACK
                writer.Write((ushort)(1 + 4 + 1 + 2 * "StandIn".Length + 4));
                writer.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                WriteBVarChar(writer, "StandIn");
                writer.Write(new byte[] { 0x0F, 0, 0x07, 0xD0 });
                WriteDone(writer, 0, 0);
            }
            else if (type == 0x01 || type == 0x03) // SQL batch, or RPC (sp_executesql)
            {
                reader.ReadBytes(reader.ReadInt32() - 4); // ALL_HEADERS
                Dictionary<string, object> parameters = new(StringComparer.OrdinalIgnoreCase);
                string sql;
                if (type == 0x01)
                    sql = Encoding.Unicode.GetString(message, (int)reader.BaseStream.Position, message.Length - (int)reader.BaseStream.Position);
                else
                {
                    reader.ReadBytes(6); // FFFF, ProcID, option flags
                    sql = (string)ReadParameter(reader).Value;
                    ReadParameter(reader); // @params
                    while (reader.BaseStream.Position < message.Length)
                    {
                        KeyValuePair<string, object> parameter = ReadParameter(reader);
                        parameters[parameter.Key] = parameter.Value;
                    }
                }
                // Calls from all connections run one at a time under a single lock, unlike SQL
                // Server, which runs sessions concurrently.
                lock (data)
                    Execute(writer, database, sql, parameters);
            }
            else
                throw new InvalidDataException($"TDS packet type {type} is not served");
            SendMessage(stream, reply.ToArray());
        }
    }
    catch (EndOfStreamException)
    {
    }
    catch (Exception ex)
    {
        Console.WriteLine($"TDS connection closed: {ex.Message}");
    }
}

void Execute(BinaryWriter writer, JsonNode database, string sql, Dictionary<string, object> parameters)
{
    // Only text that executes one named procedure is run; any other T-SQL gets error 2812 here,
    // where SQL Server would run it.
    Match statement = Regex.Match(sql, @"^\s*exec(?:ute)?\s+(\w+)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    JsonNode procedure = statement.Success ? database["procedures"][statement.Groups[1].Value] : null;
    List<object> values = Regex.Matches(statement.Groups[2].Value, @"(@\w+)|N?'((?:[^']|'')*)'|(-?\d+)")
        .Select(m => m.Groups[1].Success ? parameters[m.Groups[1].Value] : m.Groups[2].Success ? m.Groups[2].Value.Replace("''", "'") : (object)int.Parse(m.Groups[3].Value)).ToList();
    Console.WriteLine($"TDS {statement.Groups[1].Value} {string.Join(", ", values)}");
    if (procedure == null)
    {
        WriteError(writer, 2812, $"Could not find stored procedure '{(statement.Success ? statement.Groups[1].Value : sql)}'.");
        return;
    }
    string[] where = procedure["where"]?.AsArray().Select(c => (string)c).ToArray() ?? [];
    JsonArray table = database["tables"][(string)(procedure["select"] ?? procedure["insert"] ?? procedure["update"])].AsArray();
    List<JsonObject> matching = table.Select(r => r.AsObject()).Where(r => where.Select((c, i) => r[c].ToString() == values[i]?.ToString()).All(b => b)).ToList();
    if (procedure["insert"] != null)
    {
        JsonObject row = new(procedure["columns"].AsArray().Select((c, i) => KeyValuePair.Create((string)c, values[i] is int n ? JsonValue.Create(n) : JsonValue.Create((string)values[i]) as JsonNode)));
        table.Add(row);
        Console.WriteLine($"TDS inserted into {procedure["insert"]}: {row.ToJsonString()}");
        WriteDone(writer, 0x10, 1);
    }
    else if (procedure["update"] != null)
    {
        matching.ForEach(r => r[(string)procedure["set"]] = DateTime.Now.ToString("s"));
        WriteDone(writer, 0x10, matching.Count);
    }
    else
    {
        JsonObject first = table[0].AsObject();
        string[] columns = procedure["columns"]?.AsArray().Select(c => (string)c).ToArray() ?? first.Select(p => p.Key).ToArray();
        writer.Write((byte)0x81); // COLMETADATA
        writer.Write((ushort)columns.Length);
        foreach (string column in columns)
        {
            writer.Write(0);
            writer.Write((ushort)1);
            if (first[column].GetValueKind() == JsonValueKind.Number)
                writer.Write(new byte[] { 0x26, 4 });
            else
                writer.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
            WriteBVarChar(writer, column);
        }
        foreach (JsonObject row in matching)
        {
            writer.Write((byte)0xD1); // ROW
            foreach (string column in columns)
            {
                if (row[column].GetValueKind() == JsonValueKind.Number)
                {
                    writer.Write((byte)4);
                    writer.Write((int)row[column]);
                }
                else
                {
                    writer.Write((ushort)(2 * row[column].ToString().Length));
                    writer.Write(Encoding.Unicode.GetBytes(row[column].ToString()));
                }
            }
        }
        WriteDone(writer, 0x10, matching.Count);
    }
}

static string LoginField(byte[] login, int at, bool password)
{
    int offset = BitConverter.ToUInt16(login, at), length = 2 * BitConverter.ToUInt16(login, at + 2);
    byte[] bytes = login[offset..(offset + length)];
    if (password)
        for (int i = 0; i < bytes.Length; i++)
        {
            int b = bytes[i] ^ 0xA5;
            bytes[i] = (byte)(b << 4 | b >> 4);
        }
    return Encoding.Unicode.GetString(bytes);
}

static KeyValuePair<string, object> ReadParameter(BinaryReader reader)
{
    string name = Encoding.Unicode.GetString(reader.ReadBytes(2 * reader.ReadByte()));
    reader.ReadByte(); // status flags
    byte type = reader.ReadByte();
    if (type == 0x26) // INTN
    {
        reader.ReadByte();
        return new(name, reader.ReadByte() == 0 ? null : reader.ReadInt32());
    }
    // Only intn and nvarchar parameters are read; any other parameter type ends the connection,
    // while SQL Server accepts it.
    if (type != 0xE7)
        throw new InvalidDataException($"TDS parameter type {type:X2} is not served");
    ushort maxLength = reader.ReadUInt16();
    reader.ReadBytes(5); // collation
    if (maxLength != 0xFFFF)
    {
        ushort length = reader.ReadUInt16();
        return new(name, length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length)));
    }
    if (reader.ReadUInt64() == ulong.MaxValue) // PLP
        return new(name, null);
    MemoryStream text = new();
    for (uint chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
        text.Write(reader.ReadBytes((int)chunk));
    return new(name, Encoding.Unicode.GetString(text.ToArray()));
}

static (byte, byte[]) ReadMessage(Stream stream)
{
    MemoryStream message = new();
    byte[] header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(body);
        message.Write(body);
    } while ((header[1] & 1) == 0);
    return (header[0], message.ToArray());
}

static void SendMessage(Stream stream, byte[] message)
{
    int offset = 0;
    do
    {
        int length = Math.Min(4096 - 8, message.Length - offset);
        bool last = offset + length == message.Length;
        stream.Write([4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0]);
        stream.Write(message, offset, length);
        offset += length;
    } while (offset < message.Length);
}

static void WriteBVarChar(BinaryWriter writer, string text)
{
    writer.Write((byte)text.Length);
    writer.Write(Encoding.Unicode.GetBytes(text));
}

static void WriteDone(BinaryWriter writer, ushort status, long count)
{
    writer.Write((byte)0xFD);
    writer.Write(status);
    writer.Write((ushort)0);
    writer.Write(count);
}

static void WriteError(BinaryWriter writer, int number, string text)
{
    writer.Write((byte)0xAA);
    writer.Write((ushort)(4 + 1 + 1 + 2 + 2 * text.Length + 1 + 2 * "StandIn".Length + 1 + 4));
    writer.Write(number);
    writer.Write(new byte[] { 1, 16 });
    writer.Write((ushort)text.Length);
    writer.Write(Encoding.Unicode.GetBytes(text));
    WriteBVarChar(writer, "StandIn");
    writer.Write((byte)0);
    writer.Write(0);
    WriteDone(writer, 2, 0);
}
