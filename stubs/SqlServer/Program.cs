// Stand-in for Microsoft SQL Server, which no registry serves. It listens on 127.0.0.1 and speaks
// the part of TDS 7.4 that System.Data.SqlClient uses: PRELOGIN (no encryption), LOGIN7 (accepted
// as given: sign-in is not rebuilt), SQL batches, RPC sp_executesql, transaction begin, commit and
// rollback, and results with int, bit, uniqueidentifier, float and nvarchar columns. SQLite does
// all the SQL on one database file; only the T-SQL forms that Install.sql and the program use are
// rewritten (CREATE OR ALTER PROCEDURE/TRIGGER, IF OBJECT_ID ... CREATE TABLE, IDENTITY, TOP, EXEC).
// Usage: dotnet SqlServer.dll [port, default 1433] [database file, default erp.db]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
string databasePath = Path.GetFullPath(args.Length > 1 ? args[1] : "erp.db");
bool isNew = !File.Exists(databasePath);
using (var connection = Tds.Open(databasePath))
{
    Tds.Run(connection, "CREATE TABLE IF NOT EXISTS __procedures (Name TEXT PRIMARY KEY COLLATE NOCASE, Params TEXT, Body TEXT)");
    if (isNew)
    {
        string script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "erp-tables.sql"));
        foreach (var batch in Regex.Split(script, @"^GO\s*$", RegexOptions.Multiline))
            Tds.Run(connection, Tds.Translate(batch));
    }
}
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, database {databasePath}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new Tds(client, databasePath).Serve());
}

class Tds
{
    const byte Result = 0x04;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static long _transactions;
    readonly TcpClient _client;
    readonly Stream _stream;
    readonly string _databasePath;

    public Tds(TcpClient client, string databasePath)
    {
        _client = client;
        _stream = client.GetStream();
        _databasePath = databasePath;
    }

    public static SqliteConnection Open(string path)
    {
        var connection = new SqliteConnection($"Data Source={path};Default Timeout=30");
        connection.Open();
        connection.CreateFunction("NEWID", () => Guid.NewGuid().ToString(), isDeterministic: false);
        return connection;
    }

    public static void Run(SqliteConnection connection, string sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return;
        using var command = new SqliteCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    /// <summary>Rewrites the T-SQL forms that SQLite does not know.</summary>
    public static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"^\s*--.*$", "", RegexOptions.Multiline);
        sql = Regex.Replace(sql, @"\bN'", "'");
        sql = Regex.Replace(sql, @"IF OBJECT_ID\('\w+', 'U'\) IS NULL\s+CREATE TABLE", "CREATE TABLE IF NOT EXISTS", RegexOptions.IgnoreCase);
        if (Regex.IsMatch(sql, @"^\s*CREATE TABLE", RegexOptions.IgnoreCase))
        {
            sql = Regex.Replace(sql, @"\bint IDENTITY\(1,\s*1\)", "INTEGER", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\buniqueidentifier\b", "uniqueidentifier COLLATE NOCASE", RegexOptions.IgnoreCase);
        }
        var trigger = Regex.Match(sql, @"^\s*CREATE OR ALTER TRIGGER (\w+) ON (\w+) AFTER INSERT\s+AS\s+(.*?)[\s;]*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (trigger.Success)
        {
            string name = trigger.Groups[1].Value, table = trigger.Groups[2].Value;
            string body = Regex.Replace(trigger.Groups[3].Value, @"\binserted\b", $"(SELECT * FROM {table} WHERE rowid = NEW.rowid)", RegexOptions.IgnoreCase);
            return $"DROP TRIGGER IF EXISTS {name}; CREATE TRIGGER {name} AFTER INSERT ON {table} BEGIN {body}; END";
        }
        return Regex.Replace(sql, @"^(\s*SELECT)\s+TOP\s*\(\s*(@?\w+)\s*\)(.*?)[\s;]*$", "$1$3 LIMIT $2", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    }

    public async Task Serve()
    {
        using var connection = Open(_databasePath);
        try
        {
            while (await ReadMessage() is (byte type, byte[] data))
            {
                byte[] reply = type switch
                {
                    0x12 => PreLogin(),
                    0x10 => LoginAck(),
                    0x01 => Execute(connection, Encoding.Unicode.GetString(data, HeadersLength(data), data.Length - HeadersLength(data)), new()),
                    0x03 => Rpc(connection, data),
                    0x0E => Transaction(connection, data),
                    _ => Done(0x20, 0, 0)
                };
                await Send(Result, reply);
            }
        }
        catch (IOException) { }
        finally { _client.Dispose(); }
    }

    async Task<(byte, byte[])?> ReadMessage()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (!await ReadExactly(header)) return null;
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!await ReadExactly(body)) return null;
            message.Write(body);
            if ((header[1] & 0x01) != 0) return (header[0], message.ToArray());
        }
    }

    async Task<bool> ReadExactly(byte[] buffer)
    {
        try { await _stream.ReadExactlyAsync(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    async Task Send(byte type, byte[] data)
    {
        int offset = 0;
        byte packet = 1;
        do
        {
            int length = Math.Min(4088, data.Length - offset);
            bool last = offset + length >= data.Length;
            await _stream.WriteAsync(new byte[] { type, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 });
            await _stream.WriteAsync(data.AsMemory(offset, length));
            offset += length;
        } while (offset < data.Length);
    }

    static byte[] PreLogin()
    {
        // VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte: not supported), terminator.
        return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 };
    }

    static byte[] LoginAck()
    {
        var tokens = new Tokens();
        tokens.Token(0xE3, w => { w.Write((byte)1); BVarChar(w, "ERP"); BVarChar(w, "master"); });
        tokens.Token(0xE3, w => { w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0); });
        tokens.Token(0xE3, w => { w.Write((byte)4); BVarChar(w, "4096"); BVarChar(w, "4096"); });
        tokens.Token(0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(w, "SQL Server stand-in"); w.Write(new byte[] { 16, 0, 0, 0 }); });
        tokens.W.Write(Done(0, 0, 0));
        return tokens.ToArray();
    }

    byte[] Transaction(SqliteConnection connection, byte[] data)
    {
        int request = BitConverter.ToUInt16(data, HeadersLength(data));
        var tokens = new Tokens();
        try
        {
            if (request == 5)
            {
                Run(connection, "BEGIN");
                long descriptor = Interlocked.Increment(ref _transactions);
                tokens.Token(0xE3, w => { w.Write((byte)8); w.Write((byte)8); w.Write(descriptor); w.Write((byte)0); });
            }
            else
            {
                bool commit = request == 7;
                if (commit) Run(connection, "COMMIT"); else TryRun(connection, "ROLLBACK");
                tokens.Token(0xE3, w => { w.Write((byte)(commit ? 9 : 10)); w.Write((byte)0); w.Write((byte)8); w.Write(0L); });
            }
            tokens.W.Write(Done(0, 0, 0));
        }
        catch (SqliteException ex)
        {
            Error(tokens, ex.Message);
        }
        return Last(tokens.ToArray());
    }

    /// <summary>Every DONE says that more follows but the last of a reply.</summary>
    static byte[] Last(byte[] reply)
    {
        reply[^12] &= 0xFE;
        return reply;
    }

    static void TryRun(SqliteConnection connection, string sql)
    {
        try { Run(connection, sql); } catch (SqliteException) { }
    }

    byte[] Rpc(SqliteConnection connection, byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(data));
        r.BaseStream.Position = HeadersLength(data);
        int nameLength = r.ReadUInt16();
        if (nameLength == 0xFFFF) r.ReadUInt16(); else r.ReadBytes(nameLength * 2);
        r.ReadUInt16();
        var values = new List<(string Name, object Value)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            values.Add((name, ReadValue(r)));
        }
        var parameters = values.Skip(2).ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);
        var reply = new MemoryStream();
        reply.Write(Execute(connection, (string)values[0].Value, parameters, inProcedure: true));
        reply.Write(new byte[] { 0x79, 0, 0, 0, 0 });
        reply.Write(Done(0, 0, 0, 0xFE));
        return reply.ToArray();
    }

    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x24: case 0x6D:
                r.ReadByte();
                int length = r.ReadByte();
                if (length == 0) return DBNull.Value;
                var bytes = r.ReadBytes(length);
                return type switch
                {
                    0x24 => new Guid(bytes).ToString(),
                    0x6D => length == 8 ? BitConverter.ToDouble(bytes) : BitConverter.ToSingle(bytes),
                    _ => length switch { 1 => bytes[0], 2 => BitConverter.ToInt16(bytes), 4 => BitConverter.ToInt32(bytes), _ => BitConverter.ToInt64(bytes) }
                };
            case 0xE7: case 0xA7: case 0xEF: case 0xAF:
                int maxLength = r.ReadUInt16();
                r.ReadBytes(5);
                var encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1;
                if (maxLength != 0xFFFF)
                {
                    int size = r.ReadUInt16();
                    return size == 0xFFFF ? DBNull.Value : encoding.GetString(r.ReadBytes(size));
                }
                if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                var text = new MemoryStream();
                for (int chunk; (chunk = r.ReadInt32()) > 0;) text.Write(r.ReadBytes(chunk));
                return encoding.GetString(text.ToArray());
            default:
                throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the stand-in.");
        }
    }

    byte[] Execute(SqliteConnection connection, string sql, Dictionary<string, object> parameters, bool inProcedure = false)
    {
        var tokens = new Tokens();
        byte done = inProcedure ? (byte)0xFF : (byte)0xFD;
        try
        {
            sql = Procedure(connection, sql, parameters);
            using var command = new SqliteCommand(Translate(sql), connection);
            foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
            using var reader = command.ExecuteReader();
            bool results = false;
            do
            {
                if (reader.FieldCount == 0) continue;
                results = true;
                int rows = WriteResult(tokens, reader);
                tokens.W.Write(Done(0x11, 0xC1, rows, done));
            } while (reader.NextResult());
            if (!results) tokens.W.Write(Done(0x11, 0xC5, Math.Max(0, reader.RecordsAffected), done));
        }
        catch (Exception ex) when (ex is SqliteException || ex is InvalidOperationException || ex is NotSupportedException)
        {
            Error(tokens, ex.Message, done);
        }
        return inProcedure ? tokens.ToArray() : Last(tokens.ToArray());
    }

    /// <summary>Stores CREATE OR ALTER PROCEDURE; turns EXEC into the procedure's body.</summary>
    static string Procedure(SqliteConnection connection, string sql, Dictionary<string, object> parameters)
    {
        var create = Regex.Match(sql, @"^\s*CREATE OR ALTER PROCEDURE (\w+)(.*?)\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (create.Success)
        {
            parameters.Clear();
            parameters["@name"] = create.Groups[1].Value;
            parameters["@params"] = string.Join(",", Regex.Matches(create.Groups[2].Value, @"@\w+").Select(m => m.Value));
            parameters["@body"] = Translate(create.Groups[3].Value);
            return "INSERT OR REPLACE INTO __procedures (Name, Params, Body) VALUES (@name, @params, @body)";
        }
        var exec = Regex.Match(sql, @"^\s*EXEC(?:UTE)?\s+(\w+)(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (!exec.Success) return sql;
        using var find = new SqliteCommand("SELECT Params, Body FROM __procedures WHERE Name = @name", connection);
        find.Parameters.AddWithValue("@name", exec.Groups[1].Value);
        using var reader = find.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException($"Could not find stored procedure '{exec.Groups[1].Value}'.");
        var names = reader.GetString(0).Split(',', StringSplitOptions.RemoveEmptyEntries);
        var arguments = exec.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var values = arguments.Select(a => a.StartsWith('@') ? parameters[a] : Scalar(connection, "SELECT " + a)).ToList();
        parameters.Clear();
        for (int i = 0; i < names.Length; i++) parameters[names[i]] = i < values.Count ? values[i] : DBNull.Value;
        return reader.GetString(1);
    }

    static object Scalar(SqliteConnection connection, string sql)
    {
        using var command = new SqliteCommand(Translate(sql), connection);
        return command.ExecuteScalar();
    }

    static int WriteResult(Tokens tokens, SqliteDataReader reader)
    {
        var rows = new List<object[]>();
        var types = new byte[reader.FieldCount];
        while (reader.Read())
        {
            if (rows.Count == 0) for (int i = 0; i < types.Length; i++) types[i] = TypeOf(reader.GetDataTypeName(i));
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        if (rows.Count == 0) for (int i = 0; i < types.Length; i++) types[i] = TypeOf(reader.GetDataTypeName(i));
        var w = tokens.W;
        w.Write((byte)0x81);
        w.Write((ushort)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            w.Write(0u);
            w.Write((ushort)0x0001);
            w.Write(types[i]);
            if (types[i] == 0xE7) { w.Write((ushort)8000); w.Write(Collation); }
            else w.Write((byte)(types[i] switch { 0x26 => 4, 0x68 => 1, 0x24 => 16, _ => 8 }));
            BVarChar(w, reader.GetName(i));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                object value = row[i];
                if (value is DBNull) { if (types[i] == 0xE7) w.Write((ushort)0xFFFF); else w.Write((byte)0); continue; }
                switch (types[i])
                {
                    case 0x26: w.Write((byte)4); w.Write(Convert.ToInt32(value)); break;
                    case 0x68: w.Write((byte)1); w.Write((byte)(Convert.ToInt64(value) != 0 ? 1 : 0)); break;
                    case 0x24: w.Write((byte)16); w.Write(Guid.Parse(Convert.ToString(value)).ToByteArray()); break;
                    case 0x6D: w.Write((byte)8); w.Write(Convert.ToDouble(value)); break;
                    default:
                        var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                        w.Write((ushort)bytes.Length);
                        w.Write(bytes);
                        break;
                }
            }
        }
        return rows.Count;
    }

    static byte TypeOf(string declared)
    {
        declared = declared.ToLowerInvariant();
        if (declared.Contains("uniqueidentifier")) return 0x24;
        if (declared == "bit") return 0x68;
        if (declared.Contains("int")) return 0x26;
        if (declared.Contains("real") || declared.Contains("decimal") || declared.Contains("float") || declared.Contains("numeric")) return 0x6D;
        return 0xE7;
    }

    static void Error(Tokens tokens, string message, byte done = 0xFD)
    {
        tokens.Token(0xAA, w =>
        {
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(w, "SQL Server stand-in");
            BVarChar(w, "");
            w.Write(1);
        });
        tokens.W.Write(Done(0x03, 0, 0, done));
    }

    static byte[] Done(ushort status, ushort command, long rows, byte token = 0xFD)
    {
        var done = new byte[13];
        done[0] = token;
        BitConverter.GetBytes(status).CopyTo(done, 1);
        BitConverter.GetBytes(command).CopyTo(done, 3);
        BitConverter.GetBytes(rows).CopyTo(done, 5);
        return done;
    }

    static int HeadersLength(byte[] data) => BitConverter.ToInt32(data, 0);

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    class Tokens
    {
        readonly MemoryStream _stream = new();
        public BinaryWriter W { get; }
        public Tokens() { W = new BinaryWriter(_stream); }

        public void Token(byte type, Action<BinaryWriter> body)
        {
            var content = new MemoryStream();
            body(new BinaryWriter(content));
            W.Write(type);
            W.Write((ushort)content.Length);
            W.Write(content.ToArray());
        }

        public byte[] ToArray() { W.Flush(); return _stream.ToArray(); }
    }
}
