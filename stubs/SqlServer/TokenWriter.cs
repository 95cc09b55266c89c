// Part of the SQL Server stand-in: writes the TDS tokens of a response.
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A result of one statement: rows (Columns null for none) and the row count.</summary>
public class Result
{
    public List<Column> Columns;
    public List<object[]> Rows = new();
    public long Count;
}

/// <summary>A result column; Type is one of int, bigint, bit, float, datetime, decimal, nvarchar, varbinary.</summary>
public record Column(string Name, string Type, byte Scale = 0);

/// <summary>An error that goes to the client with SQL Server's number and the line in the batch.</summary>
public class SqlError(int number, string message, int line = 1) : Exception(message)
{
    public int Number { get; } = number;
    public int Line { get; set; } = line;
}

public class TokenWriter
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // Latin1_General_CI_AS
    readonly MemoryStream ms = new();

    public byte[] ToArray() => ms.ToArray();
    public TokenWriter Byte(byte b) { ms.WriteByte(b); return this; }
    public TokenWriter UShort(int v) { ms.Write(BitConverter.GetBytes((ushort)v)); return this; }
    public TokenWriter Int(int v) { ms.Write(BitConverter.GetBytes(v)); return this; }
    public TokenWriter Long(long v) { ms.Write(BitConverter.GetBytes(v)); return this; }
    TokenWriter BChars(string s) { Byte((byte)s.Length); ms.Write(Encoding.Unicode.GetBytes(s)); return this; }

    /// <summary>A token whose body follows its 2-byte length.</summary>
    TokenWriter Sized(byte token, Action<TokenWriter> body)
    {
        var inner = new TokenWriter();
        body(inner);
        byte[] bytes = inner.ToArray();
        return Byte(token).UShort(bytes.Length).Bytes(bytes);
    }

    TokenWriter Bytes(byte[] b) { ms.Write(b); return this; }

    public TokenWriter EnvChange(byte type, string value, string old) => Sized(0xE3, w => w.Byte(type).BChars(value).BChars(old));
    public TokenWriter EnvChangeBytes(byte type, byte[] value) => Sized(0xE3, w => w.Byte(type).Byte((byte)value.Length).Bytes(value).Byte(0));
    public TokenWriter LoginAck() => Sized(0xAD, w => w.Byte(1).Bytes(new byte[] { 0x74, 0, 0, 4 }).BChars("Microsoft SQL Server").Bytes(new byte[] { 16, 0, 0, 1 }));

    public TokenWriter Error(int number, byte severity, string message, int line) => Sized(0xAA, w =>
    {
        w.Int(number).Byte(1).Byte(severity).UShort(message.Length).Bytes(Encoding.Unicode.GetBytes(message));
        // The server name is always localhost and the procedure name is empty, where SQL Server
        // sends its own name and the procedure's.
        w.BChars("localhost").BChars("").Int(line);
    });

    /// <summary>
    /// The current-command field is always 0xC1 whatever statement ran, while SQL Server sets it
    /// for each statement.
    /// </summary>
    public TokenWriter Done(int status, long count, bool inProc) => Byte((byte)(inProc ? 0xFF : 0xFD)).UShort(status).UShort(0xC1).Long(count);

    public void ResultSet(Result result)
    {
        Byte(0x81).UShort(result.Columns.Count);
        foreach (Column c in result.Columns)
        {
            // Every column is reported as nullable and updatable, and text as nvarchar(max),
            // whatever was declared; SQL Server reports each column's real nullability and length.
            Int(0).UShort(0x0001 | 0x0008);  // nullable, updatable
            switch (c.Type)
            {
                case "int": Byte(0x26).Byte(4); break;
                case "bigint": Byte(0x26).Byte(8); break;
                case "bit": Byte(0x68).Byte(1); break;
                case "float": Byte(0x6D).Byte(8); break;
                case "datetime": Byte(0x6F).Byte(8); break;
                case "decimal": Byte(0x6A).Byte(17).Byte(38).Byte(c.Scale); break;
                case "varbinary": Byte(0xA5).UShort(0xFFFF); break;
                default: Byte(0xE7).UShort(0xFFFF).Bytes(Collation); break;
            }
            BChars(c.Name);
        }
        foreach (object[] row in result.Rows)
        {
            Byte(0xD1);
            for (int i = 0; i < row.Length; i++) Value(result.Columns[i], row[i]);
        }
    }

    void Value(Column c, object v)
    {
        bool isNull = v == null || v is DBNull;
        switch (c.Type)
        {
            case "int": if (isNull) Byte(0); else Byte(4).Int(Convert.ToInt32(v)); break;
            case "bigint": if (isNull) Byte(0); else Byte(8).Long(Convert.ToInt64(v)); break;
            case "bit": if (isNull) Byte(0); else Byte(1).Byte((byte)(Convert.ToBoolean(v) ? 1 : 0)); break;
            case "float": if (isNull) Byte(0); else Byte(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); break;
            case "datetime":
                if (isNull) { Byte(0); break; }
                DateTime t = (DateTime)v;
                Byte(8).Int((t.Date - new DateTime(1900, 1, 1)).Days).Int((int)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            case "decimal":
                if (isNull) { Byte(0); break; }
                decimal d = Convert.ToDecimal(v);
                var scaled = new BigInteger(Math.Round(Math.Abs(d) * (decimal)Math.Pow(10, c.Scale)));
                byte[] bytes = new byte[16];
                scaled.ToByteArray(isUnsigned: true).CopyTo(bytes, 0);
                Byte(17).Byte((byte)(d < 0 ? 0 : 1)).Bytes(bytes);
                break;
            default:
                if (isNull) { Long(-1); break; }
                byte[] data = v is byte[] b ? b : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                Long(data.Length);
                if (data.Length > 0) Int(data.Length).Bytes(data);
                Int(0);
                break;
        }
    }
}
