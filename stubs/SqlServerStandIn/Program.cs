// A stand-in for SQL Server, for the library's tests and example only; it is not SQL Server.
// It listens on 127.0.0.1, speaks the part of SQL Server's wire protocol (TDS 7.4) that
// System.Data.SqlClient uses for the library's calls, and hands the SQL on to SQLite unchanged.
// Each Initial Catalog is one SQLite file in the given folder.
// Usage: dotnet SqlServerStandIn.dll <port> <folder> <user> <password>
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Microsoft.Data.Sqlite;

Directory.CreateDirectory(args[1]);
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[0]);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(new Session(client.GetStream(), args[1], args[2], args[3]).Run) { IsBackground = true }.Start();
}

class Session
{
    // Packet types the client sends.
    const byte PreLogin = 0x12, Login = 0x10, Batch = 0x01, Rpc = 0x03, Attention = 0x06, TransactionManager = 0x0E;
    // Tokens and DONE status bits sent back.
    const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    const ushort More = 0x01, Failed = 0x02, Count = 0x10, Attended = 0x20;
    // LCID 1033, SQL_Latin1_General_CP1_CI_AS.
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    static readonly DateTime Epoch = new(1900, 1, 1);

    readonly Stream stream;
    readonly string folder, user, password;
    readonly MemoryStream output = new();
    readonly BinaryWriter w;
    SqliteConnection? db;
    bool inTransaction;
    long transactionId;
    byte packetId;

    public Session(Stream stream, string folder, string user, string password)
    {
        (this.stream, this.folder, this.user, this.password) = (stream, folder, user, password);
        w = new BinaryWriter(output, Encoding.Unicode);
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte status, out byte[] data))
            {
                bool open = true;
                try
                {
                    // A pooled connection that the client reuses asks for a reset: what was pending is lost.
                    if ((status & 0x08) != 0)
                    {
                        if (inTransaction) { Execute("ROLLBACK"); inTransaction = false; }
                        EnvChange(18, [], []);
                    }
                    int start = type is Batch or Rpc or TransactionManager ? BitConverter.ToInt32(data, 0) : 0;
                    switch (type)
                    {
                        case PreLogin: AnswerPreLogin(); break;
                        case Login: open = AnswerLogin(data); break;
                        case Batch: RunSql(Encoding.Unicode.GetString(data, start, data.Length - start), [], false); break;
                        case Rpc: AnswerRpc(data, start); break;
                        case TransactionManager: AnswerTransaction(data, start); break;
                        case Attention: DoneToken(Done, Attended, 0); break;
                        default: throw new NotSupportedException("Packet type " + type + " is not supported by the stand-in.");
                    }
                }
                catch (Exception e)
                {
                    // Every failure is reported here as error 50000, severity 16, carrying
                    // SQLite's own message, such as "no such table". SQL Server instead raises its
                    // own error number and text, for example 208 with "Invalid object name".
                    ErrorToken(50000, 16, e.Message);
                    DoneToken(Done, Failed, 0);
                }
                Flush();
                if (!open) break;
            }
        }
        catch (IOException) { }
        finally
        {
            // Closing the SQLite connection rolls back whatever was still pending.
            db?.Dispose();
            stream.Dispose();
        }
    }

    bool ReadMessage(out byte type, out byte status, out byte[] data)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = status = 0;
        data = [];
        do
        {
            if (stream.ReadAtLeast(header, 8, false) < 8) return false;
            type = header[0];
            status |= header[1];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 0x01) == 0);
        data = message.ToArray();
        return true;
    }

    void Flush()
    {
        var all = output.ToArray();
        output.SetLength(0);
        int at = 0;
        do
        {
            int n = Math.Min(4088, all.Length - at);
            stream.Write([0x04, (byte)(at + n == all.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, ++packetId, 0]);
            stream.Write(all, at, n);
            at += n;
        } while (at < all.Length);
    }

    void AnswerPreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off), then their values.
        w.Write([0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0]);
    }

    bool AnswerLogin(byte[] d)
    {
        string Field(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        var secret = new byte[BitConverter.ToUInt16(d, 46) * 2];
        for (int i = 0; i < secret.Length; i++)
        {
            int b = d[BitConverter.ToUInt16(d, 44) + i] ^ 0xA5;
            secret[i] = (byte)(b << 4 | b >> 4);
        }
        string login = Field(40), catalog = Field(68);
        if (login != user || Encoding.Unicode.GetString(secret) != password)
        {
            ErrorToken(18456, 14, "Login failed for user '" + login + "'.");
            DoneToken(Done, Failed, 0);
            return false;
        }
        if (catalog.Length == 0) catalog = "master";
        db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, catalog + ".db"), Pooling = false }.ToString());
        // SQLite creates a catalog file that does not exist yet as a new empty database, so any
        // Initial Catalog is accepted. SQL Server refuses a login to an unknown database.
        db.Open();
        // WAL lets other connections read the last committed state while a transaction is pending.
        Execute("PRAGMA journal_mode=WAL");
        EnvChange(1, Encoding.Unicode.GetBytes(catalog), Encoding.Unicode.GetBytes("master"), true);
        EnvChange(7, Collation, []);
        EnvChange(4, Encoding.Unicode.GetBytes("4096"), Encoding.Unicode.GetBytes("4096"), true);
        const string name = "SQL Server stand-in";
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + name.Length * 2));
        w.Write([1, 0x74, 0, 0, 4]);
        WriteBVarChar(name);
        w.Write([16, 0, 0, 0]);
        DoneToken(Done, 0, 0);
        return true;
    }

    void AnswerRpc(byte[] d, int p)
    {
        // sp_executesql, by its number or by name; its statement, its declarations, then the values.
        int nameLength = BitConverter.ToUInt16(d, p);
        p += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
        var values = new List<KeyValuePair<string, object>>();
        while (p < d.Length)
        {
            string name = Encoding.Unicode.GetString(d, p + 1, d[p] * 2);
            p += 1 + d[p] * 2 + 1;
            // A value sent with the default flag counts as not supplied: sp_executesql's parameters have no defaults.
            if ((d[p - 1] & 0x02) != 0) throw new InvalidOperationException("The parameterized query '(" + values[1].Value + ")" + values[0].Value + "' expects the parameter '" + name + "', which was not supplied.");
            values.Add(new(name, ReadValue(d, ref p)));
        }
        RunSql((string)values[0].Value, values.Skip(2), true);
        w.Write((byte)0x79);
        w.Write(0);
        DoneToken(DoneProc, 0, 0);
    }

    void AnswerTransaction(byte[] d, int p)
    {
        switch (BitConverter.ToUInt16(d, p))
        {
            case 5:
                // The begin request also carries an isolation level, which is ignored here; SQL
                // Server applies it to the new transaction.
                Execute("BEGIN");
                inTransaction = true;
                EnvChange(8, BitConverter.GetBytes(++transactionId), []);
                break;
            case 7:
            case 8:
                bool commit = d[p] == 7;
                Execute(commit ? "COMMIT" : "ROLLBACK");
                inTransaction = false;
                EnvChange((byte)(commit ? 9 : 10), [], BitConverter.GetBytes(transactionId));
                break;
            default:
                throw new NotSupportedException("Transaction request " + d[p] + " is not supported by the stand-in.");
        }
        DoneToken(Done, 0, 0);
    }

    void Execute(string sql)
    {
        using var command = db!.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    void RunSql(string sql, IEnumerable<KeyValuePair<string, object>> parameters, bool rpc)
    {
        byte done = rpc ? DoneInProc : Done;
        using var command = db!.CreateCommand();
        command.CommandText = sql;
        foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Key, parameter.Value);
        using var reader = command.ExecuteReader();
        do
        {
            if (reader.FieldCount > 0) WriteResultSet(reader, done);
        } while (reader.NextResult());
        int affected = reader.RecordsAffected;
        DoneToken(done, (ushort)((rpc ? More : 0) | (affected >= 0 ? Count : 0)), Math.Max(affected, 0));
    }

    object ReadValue(byte[] d, ref int p)
    {
        byte type = d[p++];
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6D: // FLTN
            case 0x6F: // DATETIMN
                {
                    int length = d[p + 1];
                    var v = d.AsSpan(p + 2, length);
                    p += 2 + length;
                    if (length == 0) return DBNull.Value;
                    if (type == 0x26) return length switch { 1 => v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) };
                    if (type == 0x68) return v[0] != 0;
                    if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v);
                    return length == 4
                        ? Epoch.AddDays(BitConverter.ToUInt16(v)).AddMinutes(BitConverter.ToUInt16(v[2..]))
                        : Epoch.AddDays(BitConverter.ToInt32(v)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v[4..]) / 0.3));
                }
            case 0x6A: // DECIMALN
            case 0x6C: // NUMERICN
                {
                    byte scale = d[p + 2];
                    int length = d[p + 3];
                    p += 4;
                    if (length == 0) return DBNull.Value;
                    var value = (decimal)new BigInteger(d.AsSpan(p + 1, length - 1), true) / (decimal)BigInteger.Pow(10, scale);
                    p += length;
                    return d[p - length] == 1 ? value : -value;
                }
            case 0xE7: // NVARCHAR, with a 2-byte length, or as chunks when it is nvarchar(max)
                {
                    bool chunked = BitConverter.ToUInt16(d, p) == 0xFFFF;
                    p += 7;
                    var text = new MemoryStream();
                    if (chunked)
                    {
                        if (BitConverter.ToInt64(d, p) == -1) { p += 8; return DBNull.Value; }
                        for (p += 8; BitConverter.ToInt32(d, p) is int chunk && chunk != 0; p += 4 + chunk) text.Write(d, p + 4, chunk);
                        p += 4;
                    }
                    else
                    {
                        int length = BitConverter.ToUInt16(d, p);
                        p += 2;
                        if (length == 0xFFFF) return DBNull.Value;
                        text.Write(d, p, length);
                        p += length;
                    }
                    return Encoding.Unicode.GetString(text.ToArray());
                }
            default:
                throw new NotSupportedException("Parameter type " + type + " is not supported by the stand-in.");
        }
    }

    void WriteResultSet(SqliteDataReader reader, byte done)
    {
        int n = reader.FieldCount;
        // The SQL Server type of each column, from its declared SQLite type or the type of its first value.
        var kinds = new string[n];
        for (int i = 0; i < n; i++)
        {
            string declared = reader.GetDataTypeName(i).ToUpperInvariant();
            kinds[i] = declared.Contains("BIGINT") ? "bigint" : declared.Contains("INT") ? "int" : declared.Contains("BIT") ? "bit"
                : declared.Contains("FLOAT") || declared.Contains("REAL") || declared.Contains("DOUB") ? "float"
                : declared.Contains("DEC") || declared.Contains("NUM") || declared.Contains("MONEY") ? "decimal"
                : declared.Contains("DATE") || declared.Contains("TIME") ? "datetime" : "nvarchar";
        }
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[n];
            reader.GetValues(row);
            for (int i = 0; i < n; i++)
            {
                if (row[i] is DBNull) continue;
                row[i] = kinds[i] switch
                {
                    "bigint" => Convert.ToInt64(row[i]),
                    "int" => Convert.ToInt32(row[i]),
                    "bit" => Convert.ToBoolean(row[i]),
                    "float" => Convert.ToDouble(row[i], CultureInfo.InvariantCulture),
                    "decimal" => Convert.ToDecimal(row[i], CultureInfo.InvariantCulture),
                    "datetime" => Convert.ToDateTime(row[i], CultureInfo.InvariantCulture),
                    _ => Convert.ToString(row[i], CultureInfo.InvariantCulture)!,
                };
            }
            rows.Add(row);
        }
        // A decimal column's scale is the largest scale among its values.
        var scales = new byte[n];
        foreach (var row in rows)
            for (int i = 0; i < n; i++)
                if (row[i] is decimal m) scales[i] = Math.Max(scales[i], m.Scale);

        w.Write((byte)0x81);
        w.Write((ushort)n);
        for (int i = 0; i < n; i++)
        {
            w.Write(0);
            w.Write((ushort)0x0001); // nullable
            switch (kinds[i])
            {
                case "bigint": w.Write([0x26, 8]); break;
                case "int": w.Write([0x26, 4]); break;
                case "bit": w.Write([0x68, 1]); break;
                case "float": w.Write([0x6D, 8]); break;
                // Every decimal column is described with precision 38 and the largest scale among
                // its values, so a DECIMAL(18,2) column holding only whole numbers comes back with
                // scale 0. SQL Server reports the declared precision and scale.
                case "decimal": w.Write([0x6A, 17, 38, scales[i]]); break;
                case "datetime": w.Write([0x6F, 8]); break;
                // Every text column is described as nvarchar(max), whatever length it was declared
                // with. SQL Server reports the declared length.
                default: w.Write([0xE7, 0xFF, 0xFF]); w.Write(Collation); break;
            }
            WriteBVarChar(reader.GetName(i));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < n; i++)
            {
                switch (row[i])
                {
                    case DBNull when kinds[i] == "nvarchar": w.Write(-1L); break;
                    case DBNull: w.Write((byte)0); break;
                    case long v: w.Write((byte)8); w.Write(v); break;
                    case int v: w.Write((byte)4); w.Write(v); break;
                    case bool v: w.Write((byte)1); w.Write(v); break;
                    case double v: w.Write((byte)8); w.Write(v); break;
                    case decimal v:
                        var mantissa = new BigInteger(Math.Abs(v) * (decimal)BigInteger.Pow(10, scales[i])).ToByteArray(true);
                        w.Write((byte)17);
                        w.Write((byte)(v >= 0 ? 1 : 0));
                        w.Write(mantissa);
                        w.Write(new byte[16 - mantissa.Length]);
                        break;
                    case DateTime v:
                        w.Write((byte)8);
                        w.Write((v.Date - Epoch).Days);
                        w.Write((uint)Math.Round(v.TimeOfDay.TotalMilliseconds * 0.3));
                        break;
                    case string v:
                        var bytes = Encoding.Unicode.GetBytes(v);
                        w.Write((long)bytes.Length);
                        if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                        w.Write(0);
                        break;
                }
            }
        }
        DoneToken(done, More, 0);
    }

    void EnvChange(byte type, byte[] newValue, byte[] oldValue, bool text = false)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write((byte)(text ? newValue.Length / 2 : newValue.Length));
        w.Write(newValue);
        w.Write((byte)(text ? oldValue.Length / 2 : oldValue.Length));
        w.Write(oldValue);
    }

    void ErrorToken(int number, byte severity, string message)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(14 + message.Length * 2));
        w.Write(number);
        w.Write((byte)1);
        w.Write(severity);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        w.Write((ushort)0); // no server or procedure name
        w.Write(1);
    }

    void DoneToken(byte token, ushort status, long rows)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(rows);
    }

    void WriteBVarChar(string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }
}
