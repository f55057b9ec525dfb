// Stand-in for SQL Server, which can't run on these machines. It listens on 127.0.0.1 at the port
// it is given, speaks enough TDS 7.3 for the framework's System.Data.SqlClient to log in and run
// the program's commands unchanged (SQL batches, and parameterised commands sent as
// sp_executesql), and executes them on an in-memory SQLite database made from the schema file.
// The catalog query that cmStrInsert_app, cmInsertElement_app and cmParmObject send over
// sys.columns is answered from SQLite's own table_info. SQL errors go back as TDS errors, so the
// client raises SqlException.
//   dotnet SqlServerStandIn.dll PORT SCHEMA.sql
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// All connections share this one in-memory SQLite database, built from the schema file at start,
// so its data is gone when the process ends; SQL Server keeps its databases on disk.
var db = new SqliteConnection("Data Source=:memory:");
db.Open();
using (var create = db.CreateCommand())
{
    create.CommandText = File.ReadAllText(args[1]);
    create.ExecuteNonQuery();
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("SqlServerStandIn listening on 127.0.0.1:" + args[0]);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => new TdsSession(client, db).Run()) { IsBackground = true }.Start();
}

class TdsSession
{
    const int PacketSize = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly SqliteConnection db;

    public TdsSession(TcpClient client, SqliteConnection db)
    {
        this.client = client;
        stream = client.GetStream();
        this.db = db;
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte[] payload))
            {
                byte[] reply;
                try
                {
                    // An attention packet (0x06) only gets a DONE with the attention bit and
                    // cancels nothing, because each request is answered in full before the next
                    // packet is read; SQL Server stops the running batch.
                    reply = type switch
                    {
                        0x12 => Prelogin(),
                        0x10 => Login(),
                        0x01 => Batch(payload),
                        0x03 => Rpc(payload),
                        0x06 => Token.Done(0xFD, 0x0020, 0),
                        _ => throw new NotSupportedException("Tipo de paquete TDS no soportado: " + type)
                    };
                }
                catch (Exception ex) when (ex is NotSupportedException || ex is ArgumentException || ex is InvalidCastException || ex is InvalidOperationException)
                {
                    reply = Failure(50000, ex.Message, type == 0x03);
                }
                Send(reply);
            }
        }
        catch (IOException) { }
        finally { client.Close(); }
    }

    bool ReadMessage(out byte type, out byte[] payload)
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        while (true)
        {
            if (!ReadExactly(header)) { payload = null; return false; }
            type = header[0];
            byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(body)) { payload = null; return false; }
            message.Write(body);
            if ((header[1] & 0x01) != 0) break;
        }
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
        byte packetId = 1;
        for (int offset = 0; ; offset += PacketSize - 8)
        {
            int length = Math.Min(PacketSize - 8, data.Length - offset);
            bool last = offset + length >= data.Length;
            byte[] packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, length);
            stream.Write(packet);
            if (last) break;
        }
    }

    static byte[] Prelogin()
    {
        // VERSION, ENCRYPTION (0x02: not supported, so the login goes without TLS), INSTOPT, THREADID, MARS
        var w = new Token();
        (byte option, byte[] data)[] options =
        {
            (0x00, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (0x01, new byte[] { 0x02 }),
            (0x02, new byte[] { 0 }), (0x03, new byte[4]), (0x04, new byte[] { 0 })
        };
        int offset = options.Length * 5 + 1;
        foreach (var (option, data) in options)
        {
            w.Byte(option).UShortBE(offset).UShortBE(data.Length);
            offset += data.Length;
        }
        w.Byte(0xFF);
        foreach (var (_, data) in options) w.Bytes(data);
        return w.ToArray();
    }

    /// <summary>
    /// The login packet is never read, so any user name and password is accepted, where SQL Server
    /// authenticates them; the reply always moves the session to the database cynovo with a fixed
    /// collation and packet size, whatever the client asked for.
    /// </summary>
    static byte[] Login()
    {
        var w = new Token();
        w.EnvChange(1, Token.BVarChar("cynovo"), Token.BVarChar("master"));
        w.EnvChange(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        w.EnvChange(4, Token.BVarChar(PacketSize.ToString()), Token.BVarChar(PacketSize.ToString()));
        var ack = new Token().Byte(0x01).Bytes(new byte[] { 0x73, 0x0B, 0x00, 0x03 })
            .Bytes(Token.BVarChar("SqlServerStandIn")).Bytes(new byte[] { 15, 0, 0x07, 0xD0 }).ToArray();
        w.Byte(0xAD).UShort(ack.Length).Bytes(ack);
        w.Bytes(Token.Done(0xFD, 0, 0));
        return w.ToArray();
    }

    byte[] Batch(byte[] payload)
    {
        int start = BitConverter.ToInt32(payload, 0);
        string sql = Encoding.Unicode.GetString(payload, start, payload.Length - start);
        return Execute(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), false);
    }

    byte[] Rpc(byte[] payload)
    {
        var r = new Reader(payload, BitConverter.ToInt32(payload, 0));
        int nameLength = r.UShort();
        if (nameLength == 0xFFFF) r.UShort(); else r.Chars(nameLength);
        r.UShort();
        var values = new List<(string name, byte status, object value)>();
        while (!r.End)
        {
            string name = r.Chars(r.Byte());
            byte status = r.Byte();
            values.Add((name, status, r.Value()));
        }
        string sql = (string)values[0].value;
        string declared = values.Count > 1 ? (string)values[1].value : "";
        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, status, value) in values.Skip(2))
        {
            string key = name.StartsWith('@') ? name : "@" + name;
            if ((status & 0x02) != 0)
            {
                return Failure(8178, "The parameterized query '(" + declared + ")" + sql + "' expects the parameter '" + key + "', which was not supplied.", true);
            }
            parameters[key] = value;
        }
        return Execute(sql, parameters, true);
    }

    byte[] Execute(string sql, Dictionary<string, object> parameters, bool rpc)
    {
        string bare = Regex.Replace(sql, @"'(?:[^']|'')*'|\[[^\]]*\]|""[^""]*""|--[^\n]*", " ");
        foreach (Match variable in Regex.Matches(bare, @"(?<!@)@\w+"))
        {
            if (!parameters.ContainsKey(variable.Value))
            {
                return Failure(137, "Must declare the scalar variable \"" + variable.Value + "\".", rpc);
            }
        }

        if (Regex.IsMatch(bare, @"\bsys\.columns\b", RegexOptions.IgnoreCase))
        {
            Match table = Regex.Match(sql, @"OBJECT_NAME\s*\(\s*c\.object_id\s*\)\s*=\s*(?:(@\w+)|N?'((?:[^']|'')*)')", RegexOptions.IgnoreCase);
            object tableName = table.Groups[1].Success ? parameters[table.Groups[1].Value] : table.Groups[2].Value.Replace("''", "'");
            sql = "SELECT @table AS [Table Name], name AS [Column Name], NULL AS [Description], " +
                  "CASE WHEN type LIKE 'nvarchar%' THEN 231 WHEN type LIKE 'varchar%' THEN 167 WHEN type LIKE 'nchar%' THEN 239 " +
                  "WHEN type LIKE 'char%' THEN 175 WHEN type LIKE 'decimal%' THEN 106 WHEN type LIKE 'numeric%' THEN 108 " +
                  "WHEN type LIKE 'bigint%' THEN 127 WHEN type LIKE 'int%' THEN 56 WHEN type LIKE 'datetime%' THEN 61 ELSE 0 END AS [tipoDato] " +
                  "FROM pragma_table_info(@table) ORDER BY cid";
            parameters = new Dictionary<string, object> { ["@table"] = tableName };
        }

        byte inner = rpc ? (byte)0xFF : (byte)0xFD;
        var w = new Token();
        // The lock makes all sessions take turns on the single connection, so commands never run
        // concurrently as they can on SQL Server.
        lock (db)
        {
            try
            {
                using var command = db.CreateCommand();
                command.CommandText = sql;
                foreach (var parameter in parameters)
                {
                    // Decimals are bound as double, so a decimal with more digits than a double
                    // holds comes back rounded, unlike SQL Server's exact decimal.
                    object value = parameter.Value switch
                    {
                        null => DBNull.Value,
                        decimal d => (double)d,
                        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        _ => parameter.Value
                    };
                    command.Parameters.AddWithValue(parameter.Key, value);
                }
                using var reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount > 0)
                    {
                        int rows = w.ResultSet(reader);
                        w.Bytes(Token.Done(inner, 0x0011, rows));
                    }
                } while (reader.NextResult());
                int affected = reader.RecordsAffected;
                w.Bytes(Token.Done(inner, (ushort)(affected >= 0 ? 0x0010 : 0), Math.Max(affected, 0)));
            }
            catch (SqliteException ex)
            {
                // Only missing tables and columns get SQL Server's numbers 208 and 207; any other
                // SQLite error goes out as 50000 with SQLite's own message, where SQL Server gives
                // its own number and text.
                Match missing = Regex.Match(ex.Message, @"no such (table|column): (\S+)");
                if (missing.Success && missing.Groups[1].Value == "table")
                    return Failure(208, "Invalid object name '" + missing.Groups[2].Value + "'.", rpc);
                if (missing.Success)
                    return Failure(207, "Invalid column name '" + missing.Groups[2].Value + "'.", rpc);
                return Failure(50000, ex.Message, rpc);
            }
        }
        // The RPC return status is always 0 and no output parameter values are sent back, where
        // SQL Server reports both for sp_executesql.
        if (rpc) w.Byte(0x79).Int(0).Bytes(Token.Done(0xFE, 0, 0));
        return w.ToArray();
    }

    static byte[] Failure(int number, string message, bool rpc)
    {
        return Token.Error(number, message).Concat(Token.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x0002, 0)).ToArray();
    }

    // Writes TDS tokens, little-endian unless named otherwise.
    class Token
    {
        readonly MemoryStream buffer = new MemoryStream();

        public Token Byte(int value) { buffer.WriteByte((byte)value); return this; }
        public Token Bytes(byte[] value) { buffer.Write(value); return this; }
        public Token UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));
        public Token UShortBE(int value) => Byte(value >> 8).Byte(value);
        public Token Int(int value) => Bytes(BitConverter.GetBytes(value));
        public Token Long(long value) => Bytes(BitConverter.GetBytes(value));
        public byte[] ToArray() => buffer.ToArray();

        public static byte[] BVarChar(string value) => new byte[] { (byte)value.Length }.Concat(Encoding.Unicode.GetBytes(value)).ToArray();

        public void EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3).UShort(1 + newValue.Length + oldValue.Length).Byte(type).Bytes(newValue).Bytes(oldValue);
        }

        public static byte[] Done(byte token, ushort status, long count)
        {
            return new Token().Byte(token).UShort(status).UShort(0xC1).Long(count).ToArray();
        }

        public static byte[] Error(int number, string message)
        {
            var body = new Token().Int(number).Byte(1).Byte(16).UShort(message.Length).Bytes(Encoding.Unicode.GetBytes(message))
                .Bytes(BVarChar("SqlServerStandIn")).Bytes(BVarChar("")).Int(1).ToArray();
            return new Token().Byte(0xAA).UShort(body.Length).Bytes(body).ToArray();
        }

        // COLMETADATA and one ROW a row: whole numbers as bigint, other numbers as float,
        // blobs as varbinary and the rest as nvarchar (nvarchar(max) past 4000 characters).
        public int ResultSet(SqliteDataReader reader)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            byte[] types = new byte[reader.FieldCount];
            bool[] plp = new bool[reader.FieldCount];
            Byte(0x81).UShort(reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var present = rows.Select(r => r[i]).Where(v => v is not DBNull).ToList();
                // Types follow the returned values, not the schema, so an int column arrives as
                // long, a decimal as double and an empty or all-null column as nvarchar; SQL
                // Server sends each column's declared type.
                types[i] = present.Count > 0 && present.All(v => v is long) ? (byte)0x26
                    : present.Count > 0 && present.All(v => v is long || v is double) ? (byte)0x6D
                    : present.Count > 0 && present.All(v => v is byte[]) ? (byte)0xA5 : (byte)0xE7;
                plp[i] = types[i] == 0xE7 && present.Any(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture).Length > 4000);
                Int(0).UShort(0x0001).Byte(types[i]);
                if (types[i] == 0x26 || types[i] == 0x6D) Byte(8);
                else if (types[i] == 0xA5) UShort(8000);
                else UShort(plp[i] ? 0xFFFF : 8000).Bytes(Collation);
                Bytes(BVarChar(reader.GetName(i)));
            }
            foreach (object[] row in rows)
            {
                Byte(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    object value = row[i];
                    if (types[i] == 0x26) { if (value is DBNull) Byte(0); else Byte(8).Long((long)value); }
                    else if (types[i] == 0x6D) { if (value is DBNull) Byte(0); else Byte(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(value))); }
                    else if (value is DBNull) { if (plp[i]) Long(-1); else UShort(0xFFFF); }
                    else
                    {
                        byte[] data = types[i] == 0xA5 ? (byte[])value
                            : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                        if (plp[i]) Long(data.Length).Int(data.Length).Bytes(data).Int(0);
                        else UShort(data.Length).Bytes(data);
                    }
                }
            }
            return rows.Count;
        }
    }

    // Reads an RPC request's parameters: TYPE_INFO and value of the types SqlClient sends.
    class Reader
    {
        readonly byte[] data;
        int position;

        public Reader(byte[] data, int position)
        {
            this.data = data;
            this.position = position;
        }

        public bool End => position >= data.Length;
        public byte Byte() => data[position++];
        public int UShort() { position += 2; return BitConverter.ToUInt16(data, position - 2); }
        public byte[] Take(int count) { position += count; return data[(position - count)..position]; }
        public string Chars(int count) => Encoding.Unicode.GetString(Take(count * 2));

        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x1F: return null;
                case 0x30: case 0x32: return (long)Byte();
                case 0x34: return (long)BitConverter.ToInt16(Take(2));
                case 0x38: return (long)BitConverter.ToInt32(Take(4));
                case 0x7F: return BitConverter.ToInt64(Take(8));
                case 0x3B: return (double)BitConverter.ToSingle(Take(4));
                case 0x3E: return BitConverter.ToDouble(Take(8));
                case 0x26: case 0x68: case 0x6D: case 0x6F:
                {
                    Byte();
                    byte length = Byte();
                    byte[] bytes = Take(length);
                    if (length == 0) return null;
                    if (type == 0x6F) return length == 8
                        ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes)).AddMilliseconds(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0)
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(bytes)).AddMinutes(BitConverter.ToUInt16(bytes, 2));
                    if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(bytes) : BitConverter.ToDouble(bytes);
                    return length switch { 1 => (long)bytes[0], 2 => BitConverter.ToInt16(bytes), 4 => BitConverter.ToInt32(bytes), _ => BitConverter.ToInt64(bytes) };
                }
                case 0x6A: case 0x6C:
                {
                    Byte(); Byte();
                    byte scale = Byte();
                    byte length = Byte();
                    if (length == 0) return null;
                    bool positive = Byte() == 1;
                    byte[] magnitude = Take(length - 1).Concat(new byte[12]).ToArray();
                    return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), !positive, scale);
                }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                {
                    int max = UShort();
                    bool text = type != 0xA5 && type != 0xAD;
                    if (text) Take(5);
                    byte[] bytes;
                    if (max == 0xFFFF)
                    {
                        long total = BitConverter.ToInt64(Take(8));
                        if (total == -1) return null;
                        var parts = new MemoryStream();
                        for (int chunk = BitConverter.ToInt32(Take(4)); chunk > 0; chunk = BitConverter.ToInt32(Take(4))) parts.Write(Take(chunk));
                        bytes = parts.ToArray();
                    }
                    else
                    {
                        int length = UShort();
                        if (length == 0xFFFF) return null;
                        bytes = Take(length);
                    }
                    if (!text) return bytes;
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
                case 0x63: case 0x23: case 0x22:
                {
                    Take(4);
                    if (type != 0x22) Take(5);
                    int length = BitConverter.ToInt32(Take(4));
                    if (length == -1) return null;
                    byte[] bytes = Take(length);
                    return type == 0x22 ? bytes : type == 0x63 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
                default: throw new NotSupportedException("Tipo TDS no soportado: 0x" + type.ToString("X2"));
            }
        }
    }
}
