// Stand-in for SQL Server and Azure SQL: the TDS 7.4 protocol as SqlClient speaks it. PRELOGIN, TLS
// carried in PRELOGIN packets, LOGIN7, SQL batches, RPC sp_executesql and bulk load in; tokens out.
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Builds the tokens of one reply.</summary>
public class TdsWriter
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    public readonly MemoryStream Buffer = new();
    readonly BinaryWriter w;
    public bool InProc;
    long lastDone = -1;

    public TdsWriter()
    {
        w = new BinaryWriter(Buffer);
    }

    void BVarChar(string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    /// <summary>A token whose body is preceded by its two-byte length.</summary>
    void Sized(byte token, Action body)
    {
        w.Write(token);
        long at = Buffer.Position;
        w.Write((ushort)0);
        body();
        long after = Buffer.Position;
        Buffer.Position = at;
        w.Write((ushort)(after - at - 2));
        Buffer.Position = after;
    }

    public void Message(byte token, int number, byte errorClass, string text, string server = "") => Sized(token, () =>
    {
        w.Write(number);
        w.Write((byte)1);
        w.Write(errorClass);
        w.Write((ushort)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
        BVarChar(server);
        // The procedure name is always empty and the line number always 1 here, whereas SQL Server
        // reports the procedure and the line of the batch where the error arose.
        BVarChar("");
        w.Write(1);
    });

    public void EnvChange(byte type, string value, string old) => Sized(0xE3, () =>
    {
        w.Write(type);
        BVarChar(value);
        BVarChar(old);
    });

    public void LoginAck() => Sized(0xAD, () =>
    {
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar("Microsoft SQL Server");
        w.Write(new byte[] { 12, 0, 0x07, 0xD0 });
    });

    public void Login(string database, int packetSize)
    {
        EnvChange(1, database, "master");
        Sized(0xE3, () =>
        {
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
        });
        Message(0xAB, 5701, 0, $"Changed database context to '{database}'.");
        LoginAck();
        EnvChange(4, packetSize.ToString(), "4096");
    }

    public void Done(byte token, ushort status, long? count)
    {
        lastDone = Buffer.Position;
        w.Write(token);
        w.Write((ushort)(status | (count.HasValue ? 0x10 : 0)));
        w.Write((ushort)0);
        w.Write(count ?? 0);
    }

    /// <summary>The end of one statement that returned or changed rows: more follows.</summary>
    public void Count(long count) => Done(InProc ? (byte)0xFF : (byte)0xFD, 1, count);

    /// <summary>The end of the reply: DONEPROC after an RPC, else DONE (the last statement's own when it ends the reply).</summary>
    public byte[] Finish(bool error)
    {
        if (InProc)
        {
            w.Write((byte)0x79);
            w.Write(error ? 1 : 0);
            Done(0xFE, (ushort)(error ? 2 : 0), null);
        }
        else if (lastDone >= 0 && lastDone == Buffer.Length - 13 && !error)
        {
            Buffer.Position = lastDone + 1;
            w.Write((ushort)0x10);
            Buffer.Position = Buffer.Length;
        }
        else
        {
            Done(0xFD, (ushort)(error ? 2 : 0), null);
        }
        return Buffer.ToArray();
    }

    public void Result(IList<Col> cols, List<object[]> rows)
    {
        w.Write((byte)0x81);
        w.Write((ushort)cols.Count);
        foreach (Col c in cols)
        {
            w.Write(0);
            w.Write((ushort)((c.Nullable ? 1 : 0) | 0x08 | (c.Identity ? 0x10 : 0)));
            switch (c.Type)
            {
                case "int": w.Write(c.Nullable ? new byte[] { 0x26, 4 } : new byte[] { 0x38 }); break; // SqlClient reads NOT NULL ints as INT4
                case "numeric": w.Write(new byte[] { 0x6C, 17, 38, 0 }); break;
                case "datetime": w.Write(new byte[] { 0x6F, 8 }); break;
                case "varbinary": w.Write((byte)0xA5); w.Write((ushort)c.Length); break;
                default:
                    w.Write(c.Type == "nvarchar" ? (byte)0xE7 : (byte)0xA7);
                    w.Write((ushort)(c.Type == "nvarchar" ? c.Length * 2 : c.Length));
                    w.Write(Collation);
                    break;
            }
            BVarChar(c.Name);
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < cols.Count; i++)
                Value(cols[i].Type, row[i], cols[i].Nullable);
        }
    }

    void Value(string type, object value, bool nullable)
    {
        bool fixedLength = type is "int" or "numeric" or "datetime";
        if (value == null)
        {
            if (fixedLength)
                w.Write((byte)0);
            else
                w.Write((ushort)0xFFFF);
            return;
        }
        switch (type)
        {
            case "int":
                if (nullable)
                    w.Write((byte)4);
                w.Write(Convert.ToInt32(value));
                break;
            case "numeric":
                decimal d = Convert.ToDecimal(value);
                w.Write((byte)17);
                w.Write((byte)(d < 0 ? 0 : 1));
                // Numeric values are sent with scale 0 and only the low 64 bits of the magnitude.
                // So 12.75 arrives as 12, and a value above ulong.MaxValue makes the cast throw.
                // SQL Server sends each value with its column's own precision and scale.
                w.Write((ulong)Math.Abs(d));
                w.Write(0UL);
                break;
            case "datetime":
                DateTime at = (DateTime)value;
                w.Write((byte)8);
                w.Write((at.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)(at.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            default:
                // Varchar text is encoded as Latin-1, while SQL Server uses code page 1252 for
                // this collation; the two differ for bytes 0x80 to 0x9F.
                byte[] bytes = value as byte[] ?? (type == "nvarchar" ? Encoding.Unicode : Encoding.Latin1).GetBytes(value.ToString());
                w.Write((ushort)bytes.Length);
                w.Write(bytes);
                break;
        }
    }
}

/// <summary>Reads what a client sends: plain values, type infos and typed values.</summary>
public class TdsReader
{
    readonly byte[] b;
    public int P;

    public TdsReader(byte[] bytes, int at = 0)
    {
        b = bytes;
        P = at;
    }

    public bool More => P < b.Length;
    public byte U8() => b[P++];
    public ushort U16() => BitConverter.ToUInt16(Bytes(2));
    public int I32() => BitConverter.ToInt32(Bytes(4));
    public long I64() => BitConverter.ToInt64(Bytes(8));
    public string BVarChar() => Encoding.Unicode.GetString(Bytes(U8() * 2));

    public byte[] Bytes(int n)
    {
        P += n;
        return b[(P - n)..P];
    }

    /// <summary>TYPE_INFO: the type byte and its maximum length.</summary>
    public (byte Type, int Length) TypeInfo()
    {
        byte type = U8();
        switch (type)
        {
            case 0x30: return (type, 1);
            case 0x34: return (type, 2);
            case 0x38: return (type, 4);
            case 0x7F: return (type, 8);
            case 0x26: return (type, U8());
            case 0xA5: case 0xAD: return (type, U16());
            case 0xE7: case 0xA7: case 0xEF: case 0xAF:
                int length = U16();
                Bytes(5);
                return (type, length);
            default: throw new SqlError(4804, $"The type 0x{type:X2} is not known to this server.");
        }
    }

    public object Value((byte Type, int Length) info)
    {
        if (info.Type is 0x30 or 0x34 or 0x38 or 0x7F or 0x26)
        {
            int n = info.Type == 0x26 ? U8() : info.Length;
            if (n == 0)
                return null;
            byte[] v = Bytes(n);
            return n switch { 1 => v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) };
        }
        byte[] bytes;
        if (info.Length == 0xFFFF)
        {
            if (I64() == -1)
                return null;
            var all = new MemoryStream();
            for (int chunk = I32(); chunk > 0; chunk = I32())
                all.Write(Bytes(chunk));
            bytes = all.ToArray();
        }
        else
        {
            int length = U16();
            if (length == 0xFFFF)
                return null;
            bytes = Bytes(length);
        }
        return info.Type switch { 0xE7 or 0xEF => Encoding.Unicode.GetString(bytes), 0xA7 or 0xAF => Encoding.Latin1.GetString(bytes), _ => bytes };
    }
}

/// <summary>During the TLS handshake, carries TLS records inside PRELOGIN packets; after it, passes them through.</summary>
class PreloginTlsStream : Stream
{
    readonly Stream inner;
    int left;
    public bool Handshake = true;

    public PreloginTlsStream(Stream stream)
    {
        inner = stream;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (!Handshake)
            return inner.Read(buffer, offset, count);
        if (left == 0)
        {
            byte[] header = new byte[8];
            inner.ReadExactly(header);
            left = (header[2] << 8 | header[3]) - 8;
        }
        int n = inner.Read(buffer, offset, Math.Min(count, left));
        left -= n;
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (Handshake)
            inner.Write(new byte[] { 0x12, 1, (byte)((count + 8) >> 8), (byte)(count + 8), 0, 0, 0, 0 });
        inner.Write(buffer, offset, count);
    }

    public override void Flush() => inner.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

/// <summary>One client connection, from PRELOGIN to close.</summary>
public class TdsConnection
{
    public static X509Certificate2 Certificate;
    readonly Session s;
    readonly TcpClient client;
    Stream io;
    int packetSize = 4096;
    byte packetId;

    public TdsConnection(Server server, TcpClient tcp)
    {
        s = new Session { Server = server };
        client = tcp;
        io = tcp.GetStream();
    }

    public void Run()
    {
        using (client)
        {
            try
            {
                var (_, prelogin) = Read();
                if (prelogin == null || !Prelogin(prelogin))
                    return;
                var (_, login) = Read();
                if (login == null || !Login(login))
                    return;
                for (var (type, message) = Read(); message != null; (type, message) = Read())
                    Handle(type, message);
            }
            catch (IOException)
            {
            }
        }
    }

    (byte Type, byte[] Message) Read()
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            try
            {
                io.ReadExactly(header);
            }
            catch (EndOfStreamException)
            {
                return (0, null);
            }
            byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
            io.ReadExactly(payload);
            message.Write(payload);
        } while ((header[1] & 1) == 0);
        return (header[0], message.ToArray());
    }

    void Send(byte[] data, byte type = 0x04)
    {
        int room = packetSize - 8, at = 0;
        do
        {
            int n = Math.Min(room, data.Length - at);
            bool last = at + n == data.Length;
            io.Write(new byte[] { type, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packetId++, 0 });
            io.Write(data, at, n);
            at += n;
        } while (at < data.Length);
        io.Flush();
    }

    /// <summary>Answers PRELOGIN; encrypts the connection with TLS when the client asks for it.</summary>
    bool Prelogin(byte[] m)
    {
        byte encryption = 2;
        for (int i = 0; m[i] != 0xFF; i += 5)
        {
            if (m[i] == 1)
                encryption = m[m[i + 1] << 8 | m[i + 2]];
        }
        // TLS is set up only when the client asks for ON or REQ. When encryption is off, the
        // LOGIN7 packet here travels in clear, whereas SQL Server answering ENCRYPT_OFF still
        // encrypts the login packet.
        bool tls = encryption is 1 or 3;
        byte[][] options = { new byte[] { 12, 0, 0x07, 0xD0, 0, 0 }, new byte[] { (byte)(tls ? 1 : 2) }, new byte[] { 0 }, new byte[] { 0 } };
        var reply = new MemoryStream();
        int offset = options.Length * 5 + 1;
        byte[] tokens = { 0, 1, 2, 4 };
        for (int i = 0; i < options.Length; offset += options[i].Length, i++)
            reply.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
        reply.WriteByte(0xFF);
        foreach (byte[] option in options)
            reply.Write(option);
        Send(reply.ToArray());
        if (tls)
        {
            var wrapper = new PreloginTlsStream(io);
            var ssl = new SslStream(wrapper);
            ssl.AuthenticateAsServer(Certificate);
            wrapper.Handshake = false;
            io = ssl;
        }
        return true;
    }

    bool Login(byte[] m)
    {
        string Text(int at) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        string user = Text(40), database = Text(68);
        byte[] password = m[BitConverter.ToUInt16(m, 44)..][..(BitConverter.ToUInt16(m, 46) * 2)];
        for (int i = 0; i < password.Length; i++)
        {
            int b = password[i] ^ 0xA5;
            password[i] = (byte)((b << 4 | b >> 4) & 0xFF);
        }
        if (database.Length == 0)
            database = "master";
        var w = new TdsWriter();
        bool known;
        lock (s.Server)
            known = s.Server.Logins.TryGetValue(user, out string expected) && expected == Encoding.Unicode.GetString(password);
        if (!known || !s.Server.Databases.TryGetValue(database, out s.Db))
        {
            if (known)
                w.Message(0xAA, 4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.", s.Server.Name);
            w.Message(0xAA, 18456, 14, $"Login failed for user '{user}'.", s.Server.Name);
            Send(w.Finish(true));
            return false;
        }
        Console.WriteLine($"[{s.Server.Name}] login {user} to {database}");
        w.Login(database, BitConverter.ToInt32(m, 8));
        Send(w.Finish(false));
        packetSize = BitConverter.ToInt32(m, 8);
        return true;
    }

    void Handle(byte type, byte[] m)
    {
        var w = new TdsWriter { InProc = type == 0x03 };
        bool error = false;
        try
        {
            var r = new TdsReader(m);
            if (type is 0x01 or 0x03)
                r.P = r.I32();
            if (type == 0x01)
            {
                Execute(w, Encoding.Unicode.GetString(m, r.P, m.Length - r.P), null);
            }
            else if (type == 0x03)
            {
                int nameLength = r.U16();
                // A procedure sent by id gets a name only for id 10, and any procedure other than
                // sp_executesql fails with error 2812, whereas SQL Server runs stored procedures
                // and the other special procedure ids.
                string proc = nameLength == 0xFFFF ? r.U16() == 10 ? "sp_executesql" : "?" : Encoding.Unicode.GetString(r.Bytes(nameLength * 2));
                r.U16();
                var values = new List<(string Name, object Value)>();
                while (r.More)
                {
                    string name = r.BVarChar();
                    r.U8();
                    values.Add((name, r.Value(r.TypeInfo())));
                }
                if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    throw new SqlError(2812, $"Could not find stored procedure '{proc}'.");
                var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var (name, value) in values.Skip(2))
                    args[name] = value;
                Execute(w, (string)values[0].Value, args);
            }
            else if (type == 0x07)
            {
                BulkLoad(w, r);
            }
            else if (type == 0x06)
            {
                // The attention is acknowledged without cancelling anything, since each request
                // here is handled to its end before the next message is read. SQL Server stops the
                // running batch first.
                w.Done(0xFD, 0x20, null);
                Send(w.Buffer.ToArray());
                return;
            }
        }
        catch (Exception e)
        {
            var sql = e as SqlError ?? new SqlError(50000, e.Message);
            Console.WriteLine($"[{s.Server.Name}] error {sql.Number}: {sql.Message}");
            w.Message(0xAA, sql.Number, sql.Class, sql.Message, s.Server.Name);
            error = true;
        }
        Send(w.Finish(error));
    }

    void Execute(TdsWriter w, string sql, Dictionary<string, object> args)
    {
        Console.WriteLine($"[{s.Server.Name}/{s.Db.Name}] {sql}");
        new Batch(s, w, sql, args).Run();
    }

    /// <summary>The rows that follow "insert bulk": COLMETADATA, then a ROW token a row, then DONE.</summary>
    void BulkLoad(TdsWriter w, TdsReader r)
    {
        if (r.U8() != 0x81)
            throw new SqlError(4804, "The bulk load data does not start with column metadata.");
        var cols = new List<(string Name, (byte, int) Info)>();
        for (int n = r.U16(); n > 0; n--)
        {
            r.I32();
            r.U16();
            var info = r.TypeInfo();
            cols.Add((r.BVarChar(), info));
        }
        int count = 0;
        lock (s.Server)
        {
            DbTable tab = s.Db.Tables.TryGetValue(s.BulkTable ?? "", out var found) ? found : throw new SqlError(208, $"Invalid object name '{s.BulkTable}'.");
            int[] ordinals = cols.Select(c => tab.Ordinal(c.Name)).ToArray();
            while (r.U8() == 0xD1)
            {
                Batch.AddRow(s, tab, ordinals, cols.Select(c => r.Value(c.Info)).ToArray());
                count++;
            }
        }
        Console.WriteLine($"[{s.Server.Name}/{s.Db.Name}] bulk load of {count} rows into {s.BulkTable}");
        w.Count(count);
    }
}
