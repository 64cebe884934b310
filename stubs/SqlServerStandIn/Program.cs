// Stand-in for the practice's SQL Server, which cannot be had here. It speaks the part of TDS that
// Microsoft.Data.SqlClient uses for DatabaseService: pre-login without encryption (the connection
// string says Encrypt=False), login (any user and password), SQL batches, RPC sp_executesql with
// int parameters, and begin/commit/rollback transaction requests. Each statement runs on an
// in-memory SQLite database filled from a seed .sql file; GETDATE, YEAR and MONTH, the T-SQL
// functions the shipped queries use, are registered as SQLite functions.
// Start: SqlServerStandIn <port> <seed.sql>   (listens on 127.0.0.1)
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

var port = int.Parse(args[0], CultureInfo.InvariantCulture);
var databaseName = $"Data Source=sqlserverstandin{Environment.ProcessId};Mode=Memory;Cache=Shared";
// The in-memory database lives as long as one connection to it stays open.
using var keeper = TdsSession.OpenDatabase(databaseName);
using (var seed = keeper.CreateCommand())
{
    seed.CommandText = File.ReadAllText(args[1]);
    seed.ExecuteNonQuery();
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(client, TdsSession.OpenDatabase(databaseName)).Run());
}

internal sealed class TdsSession(TcpClient client, SqliteConnection db)
{
    private const int PacketSize = 4096;
    private readonly NetworkStream _stream = client.GetStream();
    private SqliteTransaction? _transaction;
    private long _transactionId;
    private byte _packetId;

    public static SqliteConnection OpenDatabase(string connectionString)
    {
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        // In this stub GETDATE returns text in local time, cut to whole seconds; SQL Server
        // returns a datetime value with fractional seconds.
        connection.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        connection.CreateFunction("YEAR", (string? date) => date == null ? (int?)null : ParseDate(date).Year);
        connection.CreateFunction("MONTH", (string? date) => date == null ? (int?)null : ParseDate(date).Month);
        return connection;
    }

    private static DateTime ParseDate(string value) => DateTime.Parse(value, CultureInfo.InvariantCulture);

    public void Run()
    {
        try
        {
            while (ReadMessage(out var type, out var status, out var payload))
            {
                if ((status & 0x08) != 0)
                {
                    // In this stub the reset-connection flag only rolls back the open transaction;
                    // SQL Server also resets other session state, such as SET options and
                    // temporary tables.
                    EndTransaction(commit: false); // reset of a pooled connection
                }

                var response = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                switch (type)
                {
                    case 0x12: PreLogin(response); break;
                    // Login is accepted without checking user name, password or database; SQL
                    // Server authenticates and rejects bad credentials.
                    case 0x10: Login(response); break;
                    case 0x01: Execute(response, Encoding.Unicode.GetString(payload, AllHeadersLength(payload), payload.Length - AllHeadersLength(payload)), [], false); break;
                    case 0x03: Rpc(response, payload); break;
                    case 0x0E: TransactionRequest(response, payload); break;
                    case 0x06: Done(response, 0xFD, 0x0020, 0, 0); break;
                    default: throw new InvalidDataException($"TDS packet type 0x{type:X2} is not supported");
                }

                Send(((MemoryStream)response.BaseStream).ToArray());
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or EndOfStreamException)
        {
            Console.Error.WriteLine($"Connection closed: {ex.Message}");
        }
        finally
        {
            _transaction?.Dispose();
            db.Dispose();
            client.Dispose();
        }
    }

    private bool ReadMessage(out byte type, out byte status, out byte[] payload)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = status = 0;
        do
        {
            if (!ReadExactly(header))
            {
                payload = [];
                return false;
            }

            type = header[0];
            status |= header[1];
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadExactly(body))
            {
                throw new EndOfStreamException("connection closed inside a packet");
            }

            message.Write(body);
        }
        while ((header[1] & 0x01) == 0);

        payload = message.ToArray();
        return true;
    }

    private bool ReadExactly(byte[] buffer) =>
        _stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false) == buffer.Length;

    private void Send(byte[] data)
    {
        var offset = 0;
        do
        {
            var length = Math.Min(PacketSize - 8, data.Length - offset);
            var header = new byte[8];
            header[0] = 0x04;
            header[1] = (byte)(offset + length == data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(length + 8));
            header[6] = ++_packetId;
            _stream.Write(header);
            _stream.Write(data, offset, length);
            offset += length;
        }
        while (offset < data.Length);
    }

    private static int AllHeadersLength(byte[] payload) => BitConverter.ToInt32(payload, 0);

    private static void PreLogin(BinaryWriter w)
    {
        // Options VERSION, ENCRYPTION (not supported), INSTOPT, MARS; offsets count from the start.
        byte[][] options = [[15, 0, 0x07, 0xD0, 0, 0], [0x02], [0x00], [0x00]];
        // The reply always declines encryption, whatever the client asks; SQL Server can negotiate
        // TLS.
        var offset = options.Length * 5 + 1;
        for (var i = 0; i < options.Length; i++)
        {
            w.Write(i == 3 ? (byte)0x04 : (byte)i);
            w.Write(BinaryPrimitives.ReverseEndianness((ushort)offset));
            w.Write(BinaryPrimitives.ReverseEndianness((ushort)options[i].Length));
            offset += options[i].Length;
        }

        w.Write((byte)0xFF);
        foreach (var option in options)
        {
            w.Write(option);
        }
    }

    private static void Login(BinaryWriter w)
    {
        EnvChange(w, 1, BVarChar("master"), BVarChar("master"));
        EnvChange(w, 7, [5, 0x09, 0x04, 0xD0, 0x00, 0x34], [0]); // Latin1_General_CI_AS
        EnvChange(w, 4, BVarChar(PacketSize.ToString(CultureInfo.InvariantCulture)), BVarChar("4096"));
        var name = BVarChar("Microsoft SQL Server");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + name.Length + 4));
        w.Write((byte)0x01);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
        w.Write(name);
        w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        Done(w, 0xFD, 0, 0, 0);
    }

    private void Rpc(BinaryWriter w, byte[] payload)
    {
        var r = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
        r.BaseStream.Position = AllHeadersLength(payload);
        var nameLength = r.ReadUInt16();
        var procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : ReadUnicode(r, nameLength);
        // Only sp_executesql is accepted in this stub; SQL Server runs any stored procedure named
        // in an RPC request.
        if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"RPC {procedure} is not supported");
        }

        r.ReadUInt16(); // option flags
        var parameters = new List<(string Name, object? Value)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            var name = ReadUnicode(r, r.ReadByte());
            r.ReadByte(); // status flags
            parameters.Add((name, ReadParameterValue(r)));
        }

        Execute(w, (string)parameters[0].Value!, parameters.Skip(2).ToList(), true);
    }

    private static object? ReadParameterValue(BinaryReader r)
    {
        var type = r.ReadByte();
        // Only integer and nvarchar parameters are read here; SQL Server accepts parameters of
        // every type it defines.
        switch (type)
        {
            case 0x26: // INTN
                r.ReadByte();
                return r.ReadByte() switch
                {
                    0 => null,
                    1 => r.ReadByte(),
                    2 => r.ReadInt16(),
                    4 => r.ReadInt32(),
                    _ => r.ReadInt64()
                };
            case 0xE7: // NVARCHAR
                r.ReadUInt16();
                r.ReadBytes(5); // collation
                var length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            default:
                throw new InvalidDataException($"Parameter type 0x{type:X2} is not supported");
        }
    }

    private static string ReadUnicode(BinaryReader r, int characters) => Encoding.Unicode.GetString(r.ReadBytes(characters * 2));

    private void TransactionRequest(BinaryWriter w, byte[] payload)
    {
        var requestType = BitConverter.ToUInt16(payload, AllHeadersLength(payload));
        var descriptor = new byte[9];
        descriptor[0] = 8;
        switch (requestType)
        {
            case 5: // begin
                EndTransaction(commit: false);
                _transaction = db.BeginTransaction(deferred: true);
                BitConverter.TryWriteBytes(descriptor.AsSpan(1), ++_transactionId);
                EnvChange(w, 8, descriptor, [0]);
                break;
            case 7: // commit
            case 8: // rollback
                BitConverter.TryWriteBytes(descriptor.AsSpan(1), _transactionId);
                EndTransaction(commit: requestType == 7);
                EnvChange(w, (byte)(requestType == 7 ? 9 : 10), [0], descriptor);
                break;
            default:
                throw new InvalidDataException($"Transaction request {requestType} is not supported");
        }

        Done(w, 0xFD, 0, 0, 0);
    }

    private void EndTransaction(bool commit)
    {
        if (commit)
        {
            _transaction?.Commit();
        }
        else
        {
            _transaction?.Rollback();
        }

        _transaction?.Dispose();
        _transaction = null;
    }

    private void Execute(BinaryWriter w, string sql, List<(string Name, object? Value)> parameters, bool rpc)
    {
        var rows = new List<object?[]>();
        try
        {
            using var command = db.CreateCommand();
            command.CommandText = sql;
            command.Transaction = _transaction;
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var row = new object?[reader.FieldCount];
                for (var i = 0; i < row.Length; i++)
                {
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }

                rows.Add(row);
            }

            if (reader.FieldCount > 0)
            {
                WriteResult(w, reader, rows);
            }
        }
        catch (SqliteException ex)
        {
            // Every SQLite error is sent with number 50000, state 1 and class 16; SQL Server sends
            // the number and severity of the actual error.
            Error(w, ex.Message);
            Done(w, 0xFD, 0x0002, 0, 0);
            return;
        }

        if (rpc)
        {
            Done(w, 0xFF, 0x0010, 0xC1, rows.Count);
            w.Write((byte)0x79);
            w.Write(0);
            Done(w, 0xFE, 0, 0xE0, 0);
        }
        else
        {
            Done(w, 0xFD, 0x0010, 0xC1, rows.Count);
        }
    }

    private enum ColumnKind { Int, BigInt, Float, DateTime, NVarChar }

    /// <summary>COLMETADATA and ROW tokens; a column's TDS type follows its declared type and values.</summary>
    private static void WriteResult(BinaryWriter w, SqliteDataReader reader, List<object?[]> rows)
    {
        var kinds = new ColumnKind[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)kinds.Length);
        for (var i = 0; i < kinds.Length; i++)
        {
            var declared = string.Empty;
            try
            {
                declared = reader.GetDataTypeName(i).ToUpperInvariant();
            }
            catch (InvalidOperationException)
            {
                // an expression without rows has no type
            }

            var values = rows.Select(row => row[i]).Where(v => v != null).ToList();
            // The column type is inferred from the declared type name and the returned values, and
            // a column without non-null values goes out as nvarchar. SQL Server reports each
            // column's own declared type.
            kinds[i] = declared.Contains("DATE") || declared.Contains("TIME") ? ColumnKind.DateTime
                : values.Count > 0 && values.All(v => v is long l && l is >= int.MinValue and <= int.MaxValue) ? ColumnKind.Int
                : values.Count > 0 && values.All(v => v is long) ? ColumnKind.BigInt
                : values.Count > 0 && values.All(v => v is long or double) ? ColumnKind.Float
                : ColumnKind.NVarChar;
            w.Write(0u); // user type
            w.Write((ushort)0x0001); // nullable
            switch (kinds[i])
            {
                case ColumnKind.Int: w.Write(new byte[] { 0x26, 4 }); break;
                case ColumnKind.BigInt: w.Write(new byte[] { 0x26, 8 }); break;
                case ColumnKind.Float: w.Write(new byte[] { 0x6D, 8 }); break;
                case ColumnKind.DateTime: w.Write(new byte[] { 0x6F, 8 }); break;
                default: w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 }); break; // nvarchar(4000)
            }

            w.Write(BVarChar(reader.GetName(i)));
        }

        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (var i = 0; i < kinds.Length; i++)
            {
                WriteValue(w, kinds[i], row[i]);
            }
        }
    }

    private static void WriteValue(BinaryWriter w, ColumnKind kind, object? value)
    {
        if (value == null)
        {
            if (kind == ColumnKind.NVarChar)
            {
                w.Write((ushort)0xFFFF);
            }
            else
            {
                w.Write((byte)0);
            }

            return;
        }

        switch (kind)
        {
            case ColumnKind.Int:
                w.Write((byte)4);
                w.Write((int)(long)value);
                break;
            case ColumnKind.BigInt:
                w.Write((byte)8);
                w.Write((long)value);
                break;
            case ColumnKind.Float:
                w.Write((byte)8);
                w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                break;
            case ColumnKind.DateTime:
                var date = ParseDate(Convert.ToString(value, CultureInfo.InvariantCulture)!);
                w.Write((byte)8);
                w.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            default:
                var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!);
                w.Write((ushort)bytes.Length);
                w.Write(bytes);
                break;
        }
    }

    private static byte[] BVarChar(string value) => [(byte)value.Length, .. Encoding.Unicode.GetBytes(value)];

    private static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write(newValue);
        w.Write(oldValue);
    }

    private static void Done(BinaryWriter w, byte token, ushort status, ushort command, long rowCount)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(rowCount);
    }

    private static void Error(BinaryWriter w, string message)
    {
        var server = BVarChar("SqlServerStandIn");
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4));
        w.Write(50000);
        w.Write((byte)1); // state
        w.Write((byte)16); // class
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        w.Write(server);
        w.Write((byte)0); // procedure name
        w.Write(1); // line number
    }
}
