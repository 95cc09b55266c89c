// Part of the SQL Server stand-in: the TDS 7.4 conversation with one client.
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public class TdsSession
{
    const byte SQL_BATCH = 1, RPC = 3, TABULAR = 4, ATTENTION = 6, LOGIN7 = 16, PRELOGIN = 18;

    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly Settings settings;
    readonly Engine engine;
    /// <summary>
    /// The packet size stays 4096 for the whole session because the size the client asks for in
    /// LOGIN7 is never read; SQL Server agrees to the requested size and reports it in the
    /// ENVCHANGE.
    /// </summary>
    int packetSize = 4096;

    public TdsSession(TcpClient client, Settings settings, Catalog catalog)
    {
        this.client = client;
        this.settings = settings;
        stream = client.GetStream();
        engine = new Engine(catalog);
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                (byte type, byte[] data) = ReadMessage();
                if (data == null) break;
                switch (type)
                {
                    case PRELOGIN: SendPreLogin(); break;
                    case LOGIN7: if (!Login(data)) return; break;
                    case SQL_BATCH: Batch(data); break;
                    case RPC: Rpc(data); break;
                    // A batch always runs to the end before the next message is read, so an
                    // attention only gets a DONE with the attention bit set; SQL Server would also
                    // cancel the running request.
                    case ATTENTION: Send(new TokenWriter().Done(0x20, 0, false).ToArray()); break;
                }
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        finally
        {
            engine.Dispose();
            client.Close();
        }
    }

    (byte, byte[]) ReadMessage()
    {
        var body = new MemoryStream();
        byte type = 0;
        while (true)
        {
            byte[] head = ReadExactly(8);
            if (head == null) return (0, null);
            type = head[0];
            int length = (head[2] << 8) | head[3];
            byte[] part = ReadExactly(length - 8);
            if (part == null) return (0, null);
            body.Write(part);
            if ((head[1] & 1) != 0) return (type, body.ToArray());
        }
    }

    byte[] ReadExactly(int count)
    {
        byte[] buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0) return null;
            read += n;
        }
        return buffer;
    }

    void Send(byte[] data)
    {
        int max = packetSize - 8, offset = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(max, data.Length - offset);
            bool last = offset + n >= data.Length;
            byte[] packet = new byte[n + 8];
            packet[0] = TABULAR;
            packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[6] = id++;
            Array.Copy(data, offset, packet, 8, n);
            stream.Write(packet);
            offset += n;
        } while (offset < data.Length);
    }

    void SendPreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off), terminator
        byte[] options = { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF };
        byte[] values = { 16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 };
        Send(options.Concat(values).ToArray());
    }

    static string Field(byte[] data, int at, bool password = false)
    {
        int offset = BitConverter.ToUInt16(data, at), chars = BitConverter.ToUInt16(data, at + 2);
        byte[] text = new byte[chars * 2];
        Array.Copy(data, offset, text, 0, text.Length);
        if (password)
            for (int i = 0; i < text.Length; i++)
            {
                byte b = (byte)(text[i] ^ 0xA5);
                text[i] = (byte)((b << 4) | (b >> 4));
            }
        return Encoding.Unicode.GetString(text);
    }

    bool Login(byte[] data)
    {
        string user = Field(data, 40), password = Field(data, 44, true), database = Field(data, 68);
        bool extension = (data[27] & 0x10) != 0;
        var w = new TokenWriter();
        // Only logins listed in the settings get in, and an empty user name, which a client sends
        // for Windows authentication, always fails here; SQL Server also supports integrated
        // security.
        if (user.Length == 0 || !settings.Logins.TryGetValue(user, out string expected) || expected != password)
        {
            string name = user.Length == 0 ? "(trusted connection)" : user;
            w.Error(18456, 14, $"Login failed for user '{name}'.", 1);
            w.Done(0x02, 0, false);
            Send(w.ToArray());
            return false;
        }
        if (database.Length == 0) database = "master";
        try
        {
            engine.Use(database);
        }
        catch (SqlError e)
        {
            w.Error(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.", 1);
            w.Error(18456, 14, $"Login failed for user '{user}'. {e.Message}", 1);
            w.Done(0x02, 0, false);
            Send(w.ToArray());
            return false;
        }
        w.EnvChange(1, engine.Database, "master");
        w.EnvChangeBytes(7, TokenWriter.Collation);
        w.EnvChange(4, packetSize.ToString(), packetSize.ToString());
        w.LoginAck();
        if (extension) w.Byte(0xAE).Byte(0xFF);
        w.Done(0, 0, false);
        Send(w.ToArray());
        return true;
    }

    void Batch(byte[] data)
    {
        int skip = BitConverter.ToInt32(data, 0);
        string sql = Encoding.Unicode.GetString(data, skip, data.Length - skip);
        Execute(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), false);
    }

    void Rpc(byte[] data)
    {
        var r = new TdsReader(data, BitConverter.ToInt32(data, 0));
        ushort nameLength = r.UShort();
        // The procedure name or id is skipped, and the first parameter is always run as SQL with
        // the second (the declarations) ignored; SQL Server runs whatever procedure the request
        // names.
        if (nameLength == 0xFFFF) r.UShort(); else r.Chars(nameLength);   // only sp_executesql is sent
        r.UShort();
        var values = new List<(string, object)>();
        while (!r.End)
        {
            string name = r.Chars(r.Byte());
            r.Byte();
            values.Add((name, r.TypedValue()));
        }
        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (int i = 2; i < values.Count; i++)
            parameters[values[i].Item1] = values[i].Item2;
        Execute(values.Count > 0 ? values[0].Item2 as string ?? "" : "", parameters, true);
    }

    void Execute(string sql, Dictionary<string, object> parameters, bool rpc)
    {
        var w = new TokenWriter();
        string before = engine.Database;
        try
        {
            foreach (Result result in engine.ExecuteBatch(sql, parameters))
            {
                if (result.Columns != null) w.ResultSet(result);
                w.Done(0x10 | 0x01, result.Count, rpc);
            }
        }
        catch (SqlError e)
        {
            // Each error goes out with severity 16, whereas SQL Server sends each error's own
            // severity.
            w.Error(e.Number, 16, e.Message, e.Line);
            w.Done(0x02 | 0x01, 0, rpc);
        }
        if (engine.Database != before) w.EnvChange(1, engine.Database, before);
        if (rpc)
        {
            // The return status is always 0, and no output parameter values are sent back, unlike
            // SQL Server's sp_executesql.
            w.Byte(0x79).Int(0);
            w.Byte(0xFE).UShort(0).UShort(0).Long(0);
        }
        else
            w.Done(0, 0, false);
        Send(w.ToArray());
    }
}

/// <summary>Reads the values of an RPC request.</summary>
class TdsReader(byte[] data, int position)
{
    public bool End => position >= data.Length;
    public byte Byte() => data[position++];
    public ushort UShort() { position += 2; return BitConverter.ToUInt16(data, position - 2); }
    public string Chars(int count) { position += count * 2; return Encoding.Unicode.GetString(data, position - count * 2, count * 2); }
    byte[] Bytes(int count) { position += count; return data[(position - count)..position]; }

    byte[] Plp()
    {
        ulong total = BitConverter.ToUInt64(data, position);
        position += 8;
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int chunk; (chunk = BitConverter.ToInt32(data, position)) != 0; )
        {
            position += 4;
            ms.Write(Bytes(chunk));
        }
        position += 4;
        return ms.ToArray();
    }

    public object TypedValue()
    {
        byte type = Byte();
        switch (type)
        {
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                {
                    ushort max = UShort();
                    if (type != 0xA5 && type != 0xAD) Bytes(5);
                    byte[] raw;
                    if (max == 0xFFFF) raw = Plp();
                    else { ushort len = UShort(); raw = len == 0xFFFF ? null : Bytes(len); }
                    if (raw == null) return DBNull.Value;
                    if (type == 0xA5 || type == 0xAD) return raw;
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw);
                }
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                {
                    Byte();
                    int len = Byte();
                    if (len == 0) return DBNull.Value;
                    byte[] v = Bytes(len);
                    return type switch
                    {
                        0x26 => len switch { 1 => (long)v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) },
                        0x68 => v[0] != 0,
                        0x6D => len == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v),
                        0x6F => len == 4
                            ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v)).AddMinutes(BitConverter.ToUInt16(v, 2))
                            : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v)).AddMilliseconds(BitConverter.ToUInt32(v, 4) * 10 / 3.0),
                        _ => new Guid(v),
                    };
                }
            case 0x6A: case 0x6C:
                {
                    Byte(); Byte();
                    byte scale = Byte();
                    int len = Byte();
                    if (len == 0) return DBNull.Value;
                    bool positive = Byte() == 1;
                    byte[] v = Bytes(len - 1);
                    decimal d = (decimal)new System.Numerics.BigInteger(v, isUnsigned: true) / (decimal)Math.Pow(10, scale);
                    return positive ? d : -d;
                }
            default:
                throw new SqlError(8009, $"The stand-in does not read parameters of TDS type 0x{type:X2}.");
        }
    }
}
