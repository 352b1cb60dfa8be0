// Stand-in for SQL Server, which can't be had here: a small TDS 7.4 server on 127.0.0.1 that speaks
// enough of the protocol for SqlClient with Encrypt=False (PRELOGIN without encryption, LOGIN7, SQL
// batches, sp_executesql RPC calls, attention) and hands each statement to SQLite.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn;

public sealed class TdsServer : IDisposable
{
    private const int PacketSize = 4096;
    private const byte ColMetadata = 0x81, Row = 0xD1, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly TcpListener _listener;
    private readonly string _connectionString;

    /// <summary>
    /// Creates the SQLite database from the seed file when it does not exist yet.
    /// </summary>
    public TdsServer(int port, string databasePath, string seedPath)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
        if (!File.Exists(databasePath))
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var seed = new SqliteCommand(File.ReadAllText(seedPath), connection);
            seed.ExecuteNonQuery();
        }

        // Listens on loopback only, so unlike SQL Server it takes no connections from other
        // machines.
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    public void Dispose() => _listener.Stop();

    private void Serve(TcpClient client)
    {
        using var _ = client;
        using var stream = client.GetStream();
        using var sqlite = new SqliteConnection(_connectionString);
        sqlite.Open();
        try
        {
            while (ReadMessage(stream) is { } message)
            {
                var (type, payload) = message;
                var reply = new Tokens();
                switch (type)
                {
                    case 0x12:
                        reply.PreLogin();
                        break;
                    // The LOGIN7 payload is never read, so any login, password or database name is
                    // accepted and the reply always names the lordanex database, whereas SQL
                    // Server checks the credentials and opens the requested database.
                    case 0x10:
                        reply.LoginAck();
                        break;
                    case 0x01:
                        Execute(sqlite, Encoding.Unicode.GetString(payload.AsSpan(Headers(payload))), [], reply, Done);
                        break;
                    case 0x03:
                        ExecuteRpc(sqlite, payload, reply);
                        break;
                    // The attention is acknowledged at once; SQL Server would also stop a running
                    // batch, but here each request has finished before the next message is read.
                    case 0x06:
                        reply.Done(Done, DoneAttention, 0, 0);
                        break;
                    default:
                        reply.Error(50000, $"Stand-in SQL Server nie obsługuje pakietu typu 0x{type:X2}.");
                        reply.Done(Done, DoneError, 0, 0);
                        break;
                }

                WriteMessage(stream, reply.ToArray());
            }
        }
        catch (IOException)
        {
            // The client went away.
        }
    }

    private static int Headers(byte[] payload) => BinaryPrimitives.ReadInt32LittleEndian(payload);

    /// <summary>
    /// sp_executesql: @stmt is the text and @params the declarations; @1..@n are bound by name.
    /// </summary>
    private static void ExecuteRpc(SqliteConnection sqlite, byte[] payload, Tokens reply)
    {
        var reader = new BinaryReader(new MemoryStream(payload));
        reader.ReadBytes(Headers(payload));
        var nameLength = reader.ReadUInt16();
        var procedure = nameLength == 0xFFFF ? reader.ReadUInt16().ToString(CultureInfo.InvariantCulture) : Utf16(reader, nameLength);
        reader.ReadUInt16();
        var parameters = new List<SqliteParameter>();
        try
        {
            if (procedure is not ("10" or "sp_executesql"))
            {
                throw new NotSupportedException($"Stand-in SQL Server wykonuje tylko sp_executesql, nie '{procedure}'.");
            }

            while (reader.BaseStream.Position < payload.Length)
            {
                var name = Utf16(reader, reader.ReadByte());
                reader.ReadByte();
                parameters.Add(new SqliteParameter(name, ReadValue(reader)));
            }
        }
        catch (Exception exception)
        {
            reply.Error(50000, exception.Message);
            reply.Done(DoneProc, DoneError, 0, 0);
            return;
        }

        var text = (string)parameters[0].Value!;
        // The second parameter, the @params declarations, is skipped and the rest are bound to
        // SQLite by name, so the declared types are never checked as SQL Server would check them.
        Execute(sqlite, text, parameters.Skip(2).ToList(), reply, DoneInProc);
        // The return status is always 0.
        reply.ReturnStatus();
        reply.Done(DoneProc, 0, 0, 0);
    }

    /// <summary>
    /// Runs the statements one at a time, as SQLite splits them, each answered with its rows or its
    /// count; the first failing statement ends the batch with an ERROR token.
    /// </summary>
    private static void Execute(SqliteConnection sqlite, string sql, List<SqliteParameter> parameters, Tokens reply, byte done)
    {
        try
        {
            foreach (var statement in Split(sqlite, sql))
            {
                // The text reaches SQLite unchanged, so only SQL that SQLite understands runs;
                // T-SQL-only syntax fails here.
                using var command = new SqliteCommand(statement, sqlite);
                foreach (var parameter in parameters)
                {
                    command.Parameters.Add(new SqliteParameter(parameter.ParameterName, parameter.Value));
                }

                var changesBefore = raw.sqlite3_total_changes(sqlite.Handle);
                using var reader = command.ExecuteReader();
                if (reader.FieldCount > 0)
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(values);
                    }

                    reply.ResultSet(reader, rows);
                    reply.Done(done, DoneMore | DoneCount, 0xC1, rows.Count);
                }
                else if (Regex.IsMatch(statement, @"^\s*(INSERT|UPDATE|DELETE|REPLACE)\b", RegexOptions.IgnoreCase))
                {
                    reader.Close();
                    reply.Done(done, DoneMore | DoneCount, 0xC3, raw.sqlite3_total_changes(sqlite.Handle) - changesBefore);
                }
            }

            if (done == Done)
            {
                reply.Done(Done, 0, 0, 0);
            }
        }
        catch (Exception exception)
        {
            reply.Error((exception as SqliteException)?.SqliteErrorCode ?? 50000, exception.Message);
            reply.Done(done, (ushort)(done == Done ? DoneError : DoneError | DoneMore), 0, 0);
        }
    }

    private static IEnumerable<string> Split(SqliteConnection sqlite, string sql)
    {
        while (!string.IsNullOrWhiteSpace(sql))
        {
            var result = raw.sqlite3_prepare_v2(sqlite.Handle, sql, out sqlite3_stmt statement, out string tail);
            if (result != raw.SQLITE_OK)
            {
                throw new SqliteException(raw.sqlite3_errmsg(sqlite.Handle).utf8_to_string(), result);
            }

            var text = statement is null || statement.IsInvalid ? null : raw.sqlite3_sql(statement).utf8_to_string();
            statement?.Dispose();
            if (text is null)
            {
                yield break;
            }

            yield return text;
            sql = tail;
        }
    }

    /// <summary>
    /// The parameter types SqlClient sends for the values a JSON call carries: nvarchar, int, bigint,
    /// float, bit, varbinary and null.
    /// </summary>
    private static object ReadValue(BinaryReader reader)
    {
        var type = reader.ReadByte();
        switch (type)
        {
            case 0x26 or 0x68 or 0x6D:
                reader.ReadByte();
                var length = reader.ReadByte();
                var bytes = reader.ReadBytes(length);
                return length == 0 ? DBNull.Value : type switch
                {
                    0x68 => bytes[0] != 0,
                    0x6D => length == 4 ? BitConverter.ToSingle(bytes) : BitConverter.ToDouble(bytes),
                    _ => length switch { 1 => bytes[0], 2 => BitConverter.ToInt16(bytes), 4 => BitConverter.ToInt32(bytes), _ => BitConverter.ToInt64(bytes) },
                };
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD:
                var text = type is 0xE7 or 0xEF or 0xA7 or 0xAF;
                var maxLength = reader.ReadUInt16();
                if (text)
                {
                    reader.ReadBytes(Collation.Length);
                }

                var data = maxLength == 0xFFFF ? ReadPlp(reader) : ReadShortData(reader);
                return data is null ? DBNull.Value
                    : type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(data)
                    : text ? Encoding.Latin1.GetString(data) : data;
            case 0x63:
                reader.ReadInt32();
                reader.ReadBytes(Collation.Length);
                var size = reader.ReadInt32();
                return size == -1 ? DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(size));
            default:
                throw new NotSupportedException($"Stand-in SQL Server nie obsługuje parametrów typu 0x{type:X2}.");
        }
    }

    private static byte[]? ReadShortData(BinaryReader reader)
    {
        var length = reader.ReadUInt16();
        return length == 0xFFFF ? null : reader.ReadBytes(length);
    }

    private static byte[]? ReadPlp(BinaryReader reader)
    {
        if (reader.ReadUInt64() == ulong.MaxValue)
        {
            return null;
        }

        var data = new MemoryStream();
        for (var chunk = reader.ReadInt32(); chunk > 0; chunk = reader.ReadInt32())
        {
            data.Write(reader.ReadBytes(chunk));
        }

        return data.ToArray();
    }

    private static string Utf16(BinaryReader reader, int characters) => Encoding.Unicode.GetString(reader.ReadBytes(characters * 2));

    /// <summary>
    /// One message: packets up to the end-of-message status bit; null when the client has closed.
    /// </summary>
    private static (byte Type, byte[] Payload)? ReadMessage(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8)
            {
                return null;
            }

            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        }
        while ((header[1] & 0x01) == 0);

        return (header[0], message.ToArray());
    }

    private static void WriteMessage(Stream stream, byte[] payload)
    {
        byte packet = 1;
        for (var offset = 0; offset < payload.Length || offset == 0; packet++)
        {
            var length = Math.Min(PacketSize - 8, payload.Length - offset);
            var header = new byte[8];
            header[0] = 0x04;
            header[1] = (byte)(offset + length == payload.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(length + 8));
            header[6] = packet;
            stream.Write(header);
            stream.Write(payload, offset, length);
            offset += Math.Max(length, 1);
        }

        stream.Flush();
    }

    private enum Kind
    {
        Integer,
        Real,
        Text,
        Blob,
    }

    private sealed class Tokens : BinaryWriter
    {
        public Tokens()
            : base(new MemoryStream(), Encoding.Unicode)
        {
        }

        public byte[] ToArray() => ((MemoryStream)OutStream).ToArray();

        /// <summary>
        /// VERSION, ENCRYPTION (not supported, so nothing is encrypted), INSTOPT, THREADID, MARS.
        /// </summary>
        public void PreLogin()
        {
            byte[][] options = [[16, 0, 0x07, 0xD0, 0, 0], [0x02], [0x00], [0, 0, 0, 0], [0x00]];
            var offset = (options.Length * 5) + 1;
            for (var index = 0; index < options.Length; index++)
            {
                Write((byte)index);
                WriteBigEndian((ushort)offset);
                WriteBigEndian((ushort)options[index].Length);
                offset += options[index].Length;
            }

            Write((byte)0xFF);
            foreach (var option in options)
            {
                Write(option);
            }
        }

        /// <summary>
        /// Database, collation and packet size as ENVCHANGE tokens, then LOGINACK for TDS 7.4.
        /// </summary>
        public void LoginAck()
        {
            EnvChange(1, BVarChar("lordanex"), BVarChar("master"));
            EnvChange(7, [(byte)Collation.Length, .. Collation], [0]);
            EnvChange(4, BVarChar(PacketSize.ToString(CultureInfo.InvariantCulture)), BVarChar(PacketSize.ToString(CultureInfo.InvariantCulture)));
            byte[] name = BVarChar("Microsoft SQL Server");
            Write((byte)0xAD);
            Write((ushort)(1 + 4 + name.Length + 4));
            Write((byte)1);
            Write([0x74, 0x00, 0x00, 0x04]);
            Write(name);
            Write([16, 0, 0x07, 0xD0]);
            Done(TdsServer.Done, 0, 0, 0);
        }

        public void ResultSet(SqliteDataReader reader, List<object[]> rows)
        {
            var kinds = new Kind[reader.FieldCount];
            Write(ColMetadata);
            Write((ushort)reader.FieldCount);
            for (var column = 0; column < reader.FieldCount; column++)
            {
                var values = rows.Select(row => row[column]).Where(value => value is not DBNull).ToList();
                // Column types come from the returned values, not from a schema. All integers give
                // bigint, integers mixed with reals give float, and all blobs give varbinary(max).
                // Anything else, or a column that is null or empty, gives nvarchar(max). SQL
                // Server reports the declared types instead.
                kinds[column] = values.Count == 0 ? Kind.Text
                    : values.All(value => value is long) ? Kind.Integer
                    : values.All(value => value is long or double) ? Kind.Real
                    : values.All(value => value is byte[]) ? Kind.Blob
                    : Kind.Text;
                Write(0);
                // Every column is flagged nullable, whatever the SQLite schema says.
                Write((ushort)0x0001);
                switch (kinds[column])
                {
                    case Kind.Integer:
                        Write([0x26, 8]);
                        break;
                    case Kind.Real:
                        Write([0x6D, 8]);
                        break;
                    case Kind.Text:
                        Write((byte)0xE7);
                        Write((ushort)0xFFFF);
                        Write(Collation);
                        break;
                    default:
                        Write((byte)0xA5);
                        Write((ushort)0xFFFF);
                        break;
                }

                Write(BVarChar(reader.GetName(column)));
            }

            foreach (var row in rows)
            {
                Write(Row);
                for (var column = 0; column < row.Length; column++)
                {
                    WriteValue(kinds[column], row[column]);
                }
            }
        }

        public void Done(byte token, ushort status, ushort command, long count)
        {
            Write(token);
            Write(status);
            Write(command);
            Write(count);
        }

        public void ReturnStatus()
        {
            Write((byte)0x79);
            Write(0);
        }

        public void Error(int number, string message)
        {
            byte[] server = BVarChar("lordanex-stand-in");
            Write((byte)0xAA);
            Write((ushort)(4 + 1 + 1 + 2 + (message.Length * 2) + server.Length + 1 + 4));
            Write(number);
            Write((byte)1);
            Write((byte)16);
            Write((ushort)message.Length);
            Write(Encoding.Unicode.GetBytes(message));
            Write(server);
            Write((byte)0);
            Write(1);
        }

        private static byte[] BVarChar(string value) => [(byte)value.Length, .. Encoding.Unicode.GetBytes(value)];

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Write((byte)0xE3);
            Write((ushort)(1 + newValue.Length + oldValue.Length));
            Write(type);
            Write(newValue);
            Write(oldValue);
        }

        private void WriteBigEndian(ushort value)
        {
            Write((byte)(value >> 8));
            Write((byte)value);
        }

        private void WriteValue(Kind kind, object value)
        {
            if (kind is Kind.Integer or Kind.Real)
            {
                if (value is DBNull)
                {
                    Write((byte)0);
                }
                else
                {
                    Write((byte)8);
                    if (kind == Kind.Integer)
                    {
                        Write((long)value);
                    }
                    else
                    {
                        Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    }
                }

                return;
            }

            if (value is DBNull)
            {
                Write(ulong.MaxValue);
                return;
            }

            var data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!);
            // SqlClient reads a chunk only within one packet, so every chunk ends where a packet ends.
            Write((ulong)data.Length);
            for (var offset = 0; offset < data.Length;)
            {
                var room = (PacketSize - 8) - ((OutStream.Position + 4) % (PacketSize - 8));
                var chunk = (int)Math.Min(data.Length - offset, room);
                Write(chunk);
                Write(data, offset, chunk);
                offset += chunk;
            }

            Write(0);
        }
    }
}
