// Stand-in for SQL Server, which can't be had on these machines: it speaks the part of TDS 7.4
// that the handlers' SqlClient uses (PRELOGIN without TLS, LOGIN7 without a sign-in of its own,
// RPC) on 127.0.0.1, and hands each procedure call on to the PostgreSQL function of the same name.
// Settings: TDS_PORT (default 14330, as in Web.config) and PG_CONNECTION (Npgsql's connection string).
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;

// Listens on the loopback port and runs each accepted connection on its own task through
// TdsSession. TdsSession reads whole TDS messages and answers each one according to its type. For
// each RPC it opens a new Npgsql connection and runs SELECT * FROM the named function, passing the
// parameters by name. It streams the resulting rows back as TDS tokens.
var port = int.Parse(Environment.GetEnvironmentVariable("TDS_PORT") ?? "14330");
var pgConnection = Environment.GetEnvironmentVariable("PG_CONNECTION")
    ?? "Host=127.0.0.1;Username=maps;Password=maps;Database=maps";
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(client, pgConnection).Run());
}

class TdsSession(TcpClient client, string pgConnection)
{
    const byte PreLogin = 0x12, Login7 = 0x10, Rpc = 0x03, TabularResult = 0x04;
    // SQL_Latin1_General_CP1_CI_AS
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly NetworkStream stream = client.GetStream();

    public void Run()
    {
        using (client)
        {
            try
            {
                while (ReadMessage(out byte type, out byte[] payload))
                {
                    var response = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    switch (type)
                    {
                        case PreLogin: WritePreLoginResponse(response); break;
                        case Login7: WriteLoginAck(response); break;
                        case Rpc: WriteRpcResponse(response, payload); break;
                        // SQL Server runs SQL batches and other message types, but here any
                        // message other than PRELOGIN, LOGIN7 and RPC gets only an error reply.
                        default: WriteError(response, $"Only RPC requests are served, not TDS message type {type}"); break;
                    }
                    Send(((MemoryStream)response.BaseStream).ToArray());
                }
            }
            catch (IOException) { }
        }
    }

    // A message is one or more packets; the last has status bit 0x01 (end of message).
    bool ReadMessage(out byte type, out byte[] payload)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = 0;
        do
        {
            if (!ReadExactly(header)) { payload = null; return false; }
            type = header[0];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(body)) { payload = null; return false; }
            message.Write(body);
        } while ((header[1] & 0x01) == 0);
        payload = message.ToArray();
        return true;
    }

    bool ReadExactly(byte[] buffer)
    {
        try { stream.ReadExactly(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    void Send(byte[] data)
    {
        const int packetSize = 4096;
        byte packetId = 1;
        int offset = 0;
        do
        {
            int length = Math.Min(packetSize - 8, data.Length - offset);
            bool last = offset + length == data.Length;
            stream.Write(new byte[] { TabularResult, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
            stream.Write(data, offset, length);
            offset += length;
        } while (offset < data.Length);
    }

    static void WritePreLoginResponse(BinaryWriter w)
    {
        // Options VERSION and ENCRYPTION, then the terminator; ENCRYPT_NOT_SUP keeps TLS off.
        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF });
        w.Write(new byte[] { 16, 0, 0, 0, 0, 0, 0x02 });
    }

    static void WriteLoginAck(BinaryWriter w)
    {
        WriteEnvChange(w, 1, "maps", "master");
        WriteEnvChange(w, 2, "us_english", "");
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + Collation.Length));
        w.Write((byte)7);
        w.Write((byte)Collation.Length);
        w.Write(Collation);
        w.Write((byte)0);
        const string program = "Microsoft SQL Server";
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        WriteBVarChar(w, program);
        w.Write(new byte[] { 16, 0, 0, 0 });
        WriteDone(w, 0xFD, 0, 0);
    }

    static void WriteEnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
        w.Write(type);
        WriteBVarChar(w, newValue);
        WriteBVarChar(w, oldValue);
    }

    static void WriteBVarChar(BinaryWriter w, string value)
    {
        w.Write((byte)value.Length);
        w.Write(Encoding.Unicode.GetBytes(value));
    }

    static void WriteDone(BinaryWriter w, byte token, ushort status, long rowCount)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(rowCount);
    }

    static void WriteError(BinaryWriter w, string message)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
        // Every error goes out as number 50000, state 1, class 16, whereas SQL Server sends the
        // failing statement's own number, state and severity.
        w.Write(50000);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        w.Write((byte)0);
        w.Write((byte)0);
        w.Write(0);
        WriteDone(w, 0xFE, 0x0002, 0);
    }

    void WriteRpcResponse(BinaryWriter w, byte[] payload)
    {
        var result = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        try
        {
            using var connection = new NpgsqlConnection(pgConnection);
            connection.Open();
            using var command = ReadRpcCall(payload, connection);
            using var reader = command.ExecuteReader();
            WriteColumns(result, reader);
            long rows = 0;
            while (reader.Read())
            {
                result.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                    WriteValue(result, reader.GetFieldType(i), reader.IsDBNull(i) ? null : reader.GetValue(i));
                rows++;
            }
            WriteDone(result, 0xFE, 0x0010, rows);
            result.Flush();
            w.Write(((MemoryStream)result.BaseStream).ToArray());
        }
        catch (Exception ex)
        {
            WriteError(w, ex is PostgresException pg ? pg.MessageText : ex.Message);
        }
    }

    // ALL_HEADERS, the procedure's name, option flags, then each parameter: name, status, TYPE_INFO
    // and value. A parameter flagged "use the default" (status bit 0x02) is left out of the call.
    static NpgsqlCommand ReadRpcCall(byte[] payload, NpgsqlConnection connection)
    {
        var r = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
        r.BaseStream.Position = r.ReadInt32();
        var quote = new NpgsqlCommandBuilder();
        var procedure = string.Join(".", ReadUnicode(r, r.ReadUInt16()).Split('.').Select(quote.QuoteIdentifier));
        r.ReadUInt16();
        var command = new NpgsqlCommand { Connection = connection };
        var arguments = new List<string>();
        while (r.BaseStream.Position < payload.Length)
        {
            var name = ReadUnicode(r, r.ReadByte()).TrimStart('@');
            byte status = r.ReadByte();
            object value = ReadValue(r);
            if ((status & 0x02) != 0)
                continue;
            arguments.Add($"{quote.QuoteIdentifier(name)} => @p{arguments.Count}");
            command.Parameters.AddWithValue("p" + (arguments.Count - 1), value ?? DBNull.Value);
        }
        command.CommandText = $"SELECT * FROM {procedure}({string.Join(", ", arguments)})";
        return command;
    }

    static string ReadUnicode(BinaryReader r, int chars) => Encoding.Unicode.GetString(r.ReadBytes(chars * 2));

    // The handlers send INTN 4 and VARCHAR of at most 8000 bytes (nginx takes no longer query string).
    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0x26: // INTN
                r.ReadByte();
                return r.ReadByte() == 0 ? null : r.ReadInt32();
            case 0xA7: // BIGVARCHAR
                r.ReadUInt16();
                r.ReadBytes(Collation.Length);
                int length = r.ReadUInt16();
                // In the collation's code page, 1252 here; Latin-1 decodes it but for 0x80-0x9F.
                return length == 0xFFFF ? null : Encoding.Latin1.GetString(r.ReadBytes(length));
            default:
                // SQL Server accepts any TDS parameter type, but here only INTN and BIGVARCHAR are
                // read, and any other type fails the whole call.
                throw new NotSupportedException($"Parameters of TDS type 0x{type:X2} are not served");
        }
    }

    // Integers go out as INTN 4, doubles as FLTN 8, everything else as NVARCHAR(4000).
    static void WriteColumns(BinaryWriter w, IDataReader reader)
    {
        w.Write((byte)0x81);
        w.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            w.Write(0);
            w.Write((ushort)0x0001);
            var type = reader.GetFieldType(i);
            // SQL Server describes each column by its own SQL type, but here only int and double
            // keep a numeric type, and every other column, such as bigint or dates, becomes
            // NVARCHAR text.
            if (type == typeof(int))
                w.Write(new byte[] { 0x26, 4 });
            else if (type == typeof(double))
                w.Write(new byte[] { 0x6D, 8 });
            else
            {
                w.Write((byte)0xE7);
                w.Write((ushort)8000);
                w.Write(Collation);
            }
            WriteBVarChar(w, reader.GetName(i));
        }
    }

    static void WriteValue(BinaryWriter w, Type type, object value)
    {
        if (type == typeof(int) || type == typeof(double))
        {
            w.Write((byte)(value == null ? 0 : type == typeof(int) ? 4 : 8));
            if (value is int number) w.Write(number);
            if (value is double real) w.Write(real);
        }
        else if (value == null)
            w.Write((ushort)0xFFFF);
        else
        {
            var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }
    }
}
