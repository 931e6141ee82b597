// Part of the stand-in for Microsoft SQL Server (see Program.cs): the TDS listener and one session per
// client connection, with the messages and tokens of [MS-TDS] that Microsoft.Data.SqlClient uses with
// SQL Server authentication and without encryption.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Listens on 127.0.0.1 and serves each connection on a thread of its own.</summary>
public sealed class TdsServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly List<TcpClient> _clients = [];
    private int _nextSession = 50;

    public TdsServer(int port, string user, string password)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        User = user;
        Password = password;
    }

    public string User { get; }
    public string Password { get; }
    public string Version { get; } = "16.0.1000.6";
    public Catalog Catalog { get; } = new();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        new Thread(Accept) { IsBackground = true, Name = "TDS listener" }.Start();
    }

    private void Accept()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = _listener.AcceptTcpClient();
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            lock (_clients)
                _clients.Add(client);
            var session = new Session(this, client.GetStream(), Interlocked.Increment(ref _nextSession));
            new Thread(() =>
            {
                try
                {
                    session.Run();
                }
                catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or EndOfStreamException)
                {
                    // The client went away.
                }
                finally
                {
                    session.Abandon();
                    client.Dispose();
                    lock (_clients)
                        _clients.Remove(client);
                }
            }) { IsBackground = true, Name = "TDS session" }.Start();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_clients)
        {
            foreach (var client in _clients)
                client.Dispose();
        }
    }
}

/// <summary>One client connection: its login, current database, transaction and pending bulk load.</summary>
public sealed class Session(TdsServer server, Stream stream, int id)
{
    private Database? _loginDatabase;
    private long _transactionId;

    public TdsServer Server { get; } = server;
    public int Id { get; } = id;
    public TokenWriter Output { get; } = new();
    public Database Database { get; set; } = server.Catalog.Databases[0];
    public bool FormatOnly { get; set; }

    /// <summary>The session's own temporary (#) tables.</summary>
    public Database Temp { get; private set; } = new(2, "tempdb");

    /// <summary>What undoes the open transaction's changes, in the order they were made; null outside a transaction.</summary>
    public List<Action>? Undo { get; private set; }

    /// <summary>The table an INSERT BULK named, and where each of its columns goes in the table's rows.</summary>
    public (Table Table, List<int> Map)? PendingBulk { get; set; }

    /// <summary>Keeps a change's undo while a transaction is open; outside one the change stands at once.</summary>
    public void Changed(Action undo) => Undo?.Add(undo);

    public void Run()
    {
        while (ReadMessage() is { } message)
        {
            var (type, status, data) = message;
            lock (Server.Catalog)
            {
                if ((status & 0x08) != 0 && type is 0x01 or 0x03 or 0x0E)
                    Reset();
                try
                {
                    Handle(type, data);
                }
                catch (Exception ex)
                {
                    Output.Error(ex as SqlError ?? new SqlError(50000, ex.Message));
                    Output.Done(TokenWriter.DoneError, 0, null, type == 0x03 ? (byte)0xFE : (byte)0xFD);
                }
            }
            Send(0x04, Output.Take());
            if (type == 0x10 && _loginDatabase == null)
                return;
        }
    }

    /// <summary>A connection that ends drops what its open transaction changed.</summary>
    public void Abandon()
    {
        lock (Server.Catalog)
            Rollback();
    }

    private void Rollback()
    {
        if (Undo == null)
            return;
        for (int i = Undo.Count - 1; i >= 0; i--)
            Undo[i]();
        Undo = null;
    }

    /// <summary>A pooled connection handed out again starts as a new login would.</summary>
    private void Reset()
    {
        Rollback();
        Database = _loginDatabase ?? Server.Catalog.Databases[0];
        FormatOnly = false;
        PendingBulk = null;
        Temp = new(2, "tempdb");
        Output.EnvChange(18, [], []);
    }

    private void Handle(byte type, byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
        Output.InProc = false;
        switch (type)
        {
            case 0x12: PreLogin(); break;
            case 0x10: Login(data); break;
            case 0x01:
                SkipHeaders(r);
                SqlBatch.Run(this, Encoding.Unicode.GetString(r.ReadBytes(data.Length)), SqlBatch.Variables());
                Output.Done(0, 0, null);
                break;
            case 0x03: Rpc(r, data.Length); break;
            case 0x0E: TransactionRequest(r); break;
            case 0x07: BulkLoad(r); break;
            case 0x06: Output.Done(TokenWriter.DoneAttention, 0, null); break;
            default: throw new SqlError(50000, $"The TDS message type 0x{type:X2} is not supported.");
        }
    }

    private static void SkipHeaders(BinaryReader r) => r.BaseStream.Position = r.ReadInt32();

    /// <summary>
    /// The client's PRELOGIN options are never read here, and encryption is always answered as not
    /// supported, whereas SQL Server offers encryption and by default encrypts at least the login
    /// packet.
    /// </summary>
    private void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported, so the client sends everything in the clear), INSTOPT,
        // THREADID and MARS (off), each as token, offset and length, then the terminator and the data.
        var options = new (byte Token, byte[] Data)[]
        {
            (0, [16, 0, 0x03, 0xE8, 0, 0]), (1, [2]), (2, [0]), (3, []), (4, [0]),
        };
        var w = Output.Writer;
        int offset = options.Length * 5 + 1;
        foreach (var (token, value) in options)
        {
            w.Write(token);
            w.Write(BinaryPrimitives.ReverseEndianness((ushort)offset));
            w.Write(BinaryPrimitives.ReverseEndianness((ushort)value.Length));
            offset += value.Length;
        }
        w.Write((byte)0xFF);
        foreach (var (_, value) in options)
            w.Write(value);
    }

    private void Login(byte[] b)
    {
        int Short(int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));
        byte[] Bytes(int at) => b.AsSpan(Short(at), Short(at + 2) * 2).ToArray();
        string Text(int at) => Encoding.Unicode.GetString(Bytes(at));

        int packetSize = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(8)), 512, 32767);
        Output.PacketData = packetSize - 8;
        string user = Text(40);
        // The password is sent with each byte's halves swapped and XORed with 0xA5.
        var password = Bytes(44).Select(x => (byte)((x ^ 0xA5) >> 4 | ((x ^ 0xA5) & 0x0F) << 4)).ToArray();
        string database = Text(68);
        // Integrated (Windows) logins are always refused here, whereas SQL Server accepts them
        // when a matching Windows login exists.
        if ((b[25] & 0x80) != 0)
            throw new SqlError(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.", 14);
        if (user != Server.User || Encoding.Unicode.GetString(password) != Server.Password)
            throw new SqlError(18456, $"Login failed for user '{user}'.", 14);
        var target = database.Length == 0 ? Server.Catalog.Databases[0] : Server.Catalog.Database(database)
            ?? throw new SqlError(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11);

        _loginDatabase = Database = target;
        Output.EnvChange(1, target.Name, "master");
        Output.Info(5701, $"Changed database context to '{target.Name}'.");
        Output.EnvChange(7, Collations.Wire(target.Collation), []);
        Output.EnvChange(2, "us_english", "");
        Output.LoginAck(Server.Version);
        Output.EnvChange(4, packetSize.ToString(), "4096");
        Output.Done(0, 0, null);
    }

    private void Rpc(BinaryReader r, int length)
    {
        SkipHeaders(r);
        int nameLength = r.ReadUInt16();
        string procedure = nameLength == 0xFFFF
            ? (r.ReadUInt16() == 10 ? "sp_executesql" : "(procedure id)")
            : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16();
        var args = new List<(string Name, object? Value, SqlType Type)>();
        while (r.BaseStream.Position < length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            // The parameter's status flags are skipped, so output parameters get no RETURNVALUE
            // token here, unlike SQL Server, which sends their values back.
            r.ReadByte();
            var (type, token) = SqlType.ReadTypeInfo(r, inColumnMetadata: false);
            args.Add((name, type.ReadValue(r, token, inRow: false), type));
        }
        // Only sp_executesql can run here, whereas SQL Server also runs stored procedures and the
        // other system procedures a client may call by id, such as sp_prepexec.
        if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || args.Count == 0)
            throw new SqlError(2812, $"Could not find stored procedure '{procedure}'.");
        Output.InProc = true;
        var parameters = SqlBatch.Variables();
        foreach (var (name, value, type) in args.Skip(2))
            parameters[name] = (value, type);
        SqlBatch.Run(this, (string?)args[0].Value ?? "", parameters);
        Output.ReturnStatus(0);
        Output.Done(0, 0, null, 0xFE);
    }

    private void TransactionRequest(BinaryReader r)
    {
        SkipHeaders(r);
        var descriptor = BitConverter.GetBytes(_transactionId);
        switch (r.ReadUInt16())
        {
            case 5:
                if (Undo != null)
                    throw new SqlError(50000, "A transaction is already open on this connection.");
                Undo = [];
                descriptor = BitConverter.GetBytes(++_transactionId);
                Output.EnvChange(8, descriptor, []);
                break;
            case 7:
                Undo = null;
                Output.EnvChange(9, [], descriptor);
                break;
            case 8:
                Rollback();
                Output.EnvChange(10, [], descriptor);
                break;
            // Save points and distributed transaction requests end here, whereas SQL Server
            // supports both.
            default:
                throw new SqlError(50000, "Only local transactions are supported.");
        }
        Output.Done(0, 0, null);
    }

    private void BulkLoad(BinaryReader r)
    {
        var (table, map) = PendingBulk ?? throw new SqlError(4804, "No INSERT BULK statement came before the bulk load.");
        PendingBulk = null;
        if (r.ReadByte() != 0x81)
            throw new SqlError(4804, "The bulk load did not start with its column metadata.");
        var columns = new List<(SqlType Type, byte Token)>();
        for (int count = r.ReadUInt16(), i = 0; i < count; i++)
        {
            r.ReadUInt32();
            r.ReadUInt16();
            columns.Add(SqlType.ReadTypeInfo(r, inColumnMetadata: true));
            r.ReadBytes(r.ReadByte() * 2);
        }
        var rows = new List<object?[]>();
        for (byte token; (token = r.ReadByte()) == 0xD1;)
        {
            var row = new object?[table.Columns.Count];
            for (int i = 0; i < columns.Count; i++)
                row[map[i]] = columns[i].Type.ReadValue(r, columns[i].Token, inRow: true);
            for (int i = 0; i < row.Length; i++)
            {
                // The server gives every new row a timestamp of its own.
                if (table.Columns[i].Type.Name == "timestamp")
                    row[i] = BitConverter.GetBytes(Server.Catalog.NextTimestamp()).Reverse().ToArray();
                if (row[i] == null && !table.Columns[i].Nullable)
                    throw new SqlError(515, $"Cannot insert the value NULL into column '{table.Columns[i].Name}', table '{Database.Name}.{table.Schema}.{table.Name}'; column does not allow nulls. INSERT fails.");
            }
            rows.Add(row);
        }
        table.CheckKeys(rows);
        int start = table.Rows.Count;
        table.Rows.AddRange(rows);
        Changed(() => table.Rows.RemoveRange(start, rows.Count));
        Output.Done(0, 0, rows.Count);
    }

    private (byte Type, byte Status, byte[] Data)? ReadMessage()
    {
        var data = new MemoryStream();
        var header = new byte[8];
        byte type = 0, status = 0;
        for (bool first = true; ; first = false)
        {
            if (!Fill(header))
                return null;
            if (first)
            {
                type = header[0];
                status = header[1];
            }
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!Fill(body))
                return null;
            data.Write(body);
            if ((header[1] & 0x01) != 0)
                return (type, status, data.ToArray());
        }
    }

    private bool Fill(byte[] buffer)
    {
        for (int read = 0; read < buffer.Length;)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0)
                return false;
            read += n;
        }
        return true;
    }

    private void Send(byte type, byte[] payload)
    {
        int chunk = Output.PacketData;
        byte packet = 1;
        for (int offset = 0; offset < payload.Length || offset == 0; offset += chunk)
        {
            int length = Math.Min(chunk, payload.Length - offset);
            var header = new byte[8];
            header[0] = type;
            header[1] = (byte)(offset + length >= payload.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(length + 8));
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)Id);
            header[6] = packet++;
            stream.Write(header);
            stream.Write(payload, offset, length);
            if (payload.Length == 0)
                break;
        }
        stream.Flush();
    }
}

/// <summary>Builds the token stream of one response.</summary>
public sealed class TokenWriter
{
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

    private readonly MemoryStream _buffer = new();

    public TokenWriter() => Writer = new BinaryWriter(_buffer, Encoding.Unicode);

    public BinaryWriter Writer { get; }

    /// <summary>The bytes of the response each packet carries.</summary>
    public int PacketData { get; set; } = 4096 - 8;

    /// <summary>Set while an RPC runs, whose statements end with DONEINPROC rather than DONE.</summary>
    public bool InProc { get; set; }

    public byte[] Take()
    {
        var bytes = _buffer.ToArray();
        _buffer.SetLength(0);
        return bytes;
    }

    public void Done(ushort status, ushort command, long? count, byte token = 0)
    {
        Writer.Write(token != 0 ? token : InProc ? (byte)0xFF : (byte)0xFD);
        Writer.Write((ushort)(status | (count != null ? DoneCount : 0)));
        Writer.Write(command);
        Writer.Write(count ?? 0);
    }

    public void ReturnStatus(int value)
    {
        Writer.Write((byte)0x79);
        Writer.Write(value);
    }

    public void EnvChange(byte type, string newValue, string oldValue) =>
        EnvChange(type, [(byte)newValue.Length, .. Encoding.Unicode.GetBytes(newValue)], [(byte)oldValue.Length, .. Encoding.Unicode.GetBytes(oldValue)], raw: true);

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue, bool raw = false)
    {
        if (!raw)
        {
            newValue = [(byte)newValue.Length, .. newValue];
            oldValue = [(byte)oldValue.Length, .. oldValue];
        }
        Writer.Write((byte)0xE3);
        Writer.Write((ushort)(1 + newValue.Length + oldValue.Length));
        Writer.Write(type);
        Writer.Write(newValue);
        Writer.Write(oldValue);
    }

    public void LoginAck(string version)
    {
        // SQL Server names itself Microsoft SQL Server in LOGINACK, and this stub uses a name of
        // its own.
        var program = Encoding.Unicode.GetBytes("SQL Server stand-in");
        var parts = version.Split('.').Select(int.Parse).ToArray();
        Writer.Write((byte)0xAD);
        Writer.Write((ushort)(1 + 4 + 1 + program.Length + 4));
        Writer.Write((byte)1);
        // The TDS version is always 7.4 here, whatever the client's LOGIN7 asked for, whereas SQL
        // Server acknowledges the version it agrees on with the client.
        Writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        Writer.Write((byte)(program.Length / 2));
        Writer.Write(program);
        Writer.Write(new[] { (byte)parts[0], (byte)parts[1], (byte)(parts[2] >> 8), (byte)parts[2] });
    }

    public void Error(SqlError error) => Message(0xAA, error.Number, error.Severity, error.Message);

    public void Info(int number, string message) => Message(0xAB, number, 0, message);

    private void Message(byte token, int number, byte severity, string text)
    {
        var message = Encoding.Unicode.GetBytes(text);
        var server = Encoding.Unicode.GetBytes("STANDIN");
        Writer.Write(token);
        Writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + server.Length + 1 + 4));
        Writer.Write(number);
        Writer.Write((byte)1);
        Writer.Write(severity);
        Writer.Write((ushort)(message.Length / 2));
        Writer.Write(message);
        Writer.Write((byte)(server.Length / 2));
        Writer.Write(server);
        Writer.Write((byte)0);
        // The line number is always 1 here, whereas SQL Server reports the line of the batch or
        // procedure the message came from.
        Writer.Write(1);
    }

    public void ColumnMetadata(IReadOnlyList<Column> columns, string table)
    {
        Writer.Write((byte)0x81);
        Writer.Write((ushort)columns.Count);
        foreach (var column in columns)
        {
            // A timestamp column is marked by its user type, and is read-only; the others are read/write.
            bool timestamp = column.Type.Name == "timestamp";
            Writer.Write(timestamp ? 0x50u : 0u);
            Writer.Write((ushort)((column.Nullable ? 0x01 : 0) | (timestamp ? 0 : 0x04)));
            column.Type.WriteColumnTypeInfo(Writer, table, column.Nullable);
            Writer.Write((byte)column.Name.Length);
            Writer.Write(Encoding.Unicode.GetBytes(column.Name));
        }
    }

    public void Row(IReadOnlyList<Column> columns, object?[] values)
    {
        Writer.Write((byte)0xD1);
        for (int i = 0; i < columns.Count; i++)
            columns[i].Type.WriteValue(Writer, values[i], columns[i].Nullable, PacketData);
    }
}
