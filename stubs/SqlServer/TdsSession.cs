// Stand-in for Microsoft SQL Server (see Program.cs): one client connection, speaking the TDS 7.4
// messages that SqlClient sends (PRELOGIN, LOGIN7, SQL batch, RPC sp_executesql, attention) and
// answering with the tokens it reads (LOGINACK, ENVCHANGE, COLMETADATA, TABNAME, COLINFO, ROW, DONE,
// ERROR).
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Serves one TCP connection: Run reads each request message, answers it and writes the reply in
/// packets of at most 4096 bytes, until the client closes the socket. A login opens the SqlSession
/// that later batches and sp_executesql calls run on. Unlike SQL Server, requests are handled
/// strictly one after another on this thread.
/// </summary>
sealed class TdsSession
{
    private const int PacketSize = 4096;
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly TcpClient m_client;
    private readonly Stream m_stream;
    private readonly DatabaseFolder m_databases;
    private SqlSession m_sql;

    public TdsSession(TcpClient client, DatabaseFolder databases)
    {
        m_client = client;
        m_stream = client.GetStream();
        m_databases = databases;
    }

    public void Run()
    {
        try
        {
            byte[] message;
            while ((message = ReadMessage(out byte type)) != null)
            {
                try
                {
                    switch (type)
                    {
                        case 0x12: Send(PreLoginResponse()); break;
                        case 0x10: Send(Login(message)); break;
                        case 0x01: Send(Execute(Encoding.Unicode.GetString(message, AllHeadersLength(message), message.Length - AllHeadersLength(message)), new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), false)); break;
                        case 0x03: Send(Rpc(message)); break;
                        // An attention sent while a batch runs is read only after that batch's
                        // reply has gone out, so unlike on SQL Server it cancels nothing; it only
                        // gets the acknowledging DONE.
                        case 0x06: Send(new TokenWriter().Done(0xFD, 0x20, 0, 0)); break;
                    }
                }
                catch (Exception ex) when (ex is not IOException && ex is not SocketException)
                {
                    // A request the stand-in cannot handle fails alone, as an error to the client.
                    Send(new TokenWriter().Error(ex.Message).Done(0xFD, 0x02, 0, 0));
                }
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        finally
        {
            m_sql?.Dispose();
            m_client.Dispose();
        }
    }

    #region Messages

    private byte[] ReadMessage(out byte type)
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        do
        {
            if (!ReadFully(header, header.Length))
                return null;
            type = header[0];
            byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadFully(body, body.Length))
                return null;
            message.Write(body);
        } while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    private bool ReadFully(byte[] buffer, int count)
    {
        int read = 0;
        while (read < count)
        {
            int n = m_stream.Read(buffer, read, count - read);
            if (n == 0)
                return false;
            read += n;
        }
        return true;
    }

    private void Send(TokenWriter tokens)
    {
        byte[] data = tokens.ToArray();
        byte packetId = 1;
        int offset = 0;
        do
        {
            int length = Math.Min(PacketSize - 8, data.Length - offset);
            bool last = offset + length == data.Length;
            byte[] packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)(packet.Length >> 8);
            packet[3] = (byte)packet.Length;
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, length);
            m_stream.Write(packet, 0, packet.Length);
            offset += length;
        } while (offset < data.Length);
        m_stream.Flush();
    }

    private static int AllHeadersLength(byte[] message)
    {
        return BitConverter.ToInt32(message, 0);
    }

    #endregion

    #region Login

    /// <summary>
    /// VERSION, ENCRYPTION (not supported, so the client goes on without TLS), INSTOPT, THREADID
    /// and MARS (off).
    /// </summary>
    private static TokenWriter PreLoginResponse()
    {
        var options = new (byte Token, byte[] Value)[]
        {
            (0x00, new byte[] { 16, 0, 0, 0, 0, 0 }),
            (0x01, new byte[] { 0x02 }),
            (0x02, new byte[] { 0x00 }),
            (0x03, new byte[0]),
            (0x04, new byte[] { 0x00 }),
        };
        var w = new TokenWriter();
        int offset = options.Length * 5 + 1;
        foreach (var option in options)
        {
            w.Byte(option.Token).UShortBigEndian(offset).UShortBigEndian(option.Value.Length);
            offset += option.Value.Length;
        }
        w.Byte(0xFF);
        foreach (var option in options)
            w.Bytes(option.Value);
        return w;
    }

    /// <summary>
    /// Any login is accepted; the database named in the login record (offset and length at byte
    /// 68) is opened, and created when absent.
    /// </summary>
    private TokenWriter Login(byte[] login)
    {
        int offset = BitConverter.ToUInt16(login, 68);
        int length = BitConverter.ToUInt16(login, 70);
        string database = Encoding.Unicode.GetString(login, offset, length * 2);
        if (database.Length == 0)
            database = "master";
        m_sql = new SqlSession(m_databases, database);

        var w = new TokenWriter();
        var ack = new TokenWriter().Byte(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }).BVarChar("SQL Server stand-in").Bytes(new byte[] { 16, 0, 0, 1 });
        w.Byte(0xAD).Token(ack);
        w.Byte(0xE3).Token(new TokenWriter().Byte(1).BVarChar(database).BVarChar(string.Empty));
        w.Byte(0xE3).Token(new TokenWriter().Byte(7).Byte((byte)Collation.Length).Bytes(Collation).Byte(0));
        // The packet size is always reported as 4096, whatever size the login asked for.
        w.Byte(0xE3).Token(new TokenWriter().Byte(4).BVarChar(PacketSize.ToString()).BVarChar(PacketSize.ToString()));
        return w.Done(0xFD, 0, 0, 0);
    }

    #endregion

    #region Requests

    /// <summary>
    /// sp_executesql: the statement, the declarations, then the named values.
    /// </summary>
    private TokenWriter Rpc(byte[] message)
    {
        var r = new TdsReader(message, AllHeadersLength(message));
        if (r.UShort() != 0xFFFF || r.UShort() != 10)
            return new TokenWriter().Error("Only sp_executesql is supported by the stand-in.").Done(0xFE, 0x02, 0, 0);
        r.UShort();
        string statement = null;
        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; r.More; i++)
        {
            string name = r.BVarChar();
            r.Byte();
            object value = r.Value();
            if (i == 0)
                statement = (string)value;
            else if (i > 1)
                parameters[name] = value;
        }
        return Execute(statement, parameters, true);
    }

    /// <summary>
    /// Each statement's result set or count; an error ends the reply with an ERROR token. Inside an
    /// RPC the statements end with DONEINPROC and the call with RETURNSTATUS and DONEPROC.
    /// </summary>
    private TokenWriter Execute(string sql, Dictionary<string, object> parameters, bool rpc)
    {
        var w = new TokenWriter();
        var results = new List<StatementResult>();
        string error = null;
        try
        {
            m_sql.Execute(sql, parameters, results);
        }
        catch (SqlFailure ex)
        {
            error = ex.Message;
        }

        foreach (StatementResult result in results)
        {
            if (result.Columns != null)
                w.Results(result, Collation);
            w.Done(rpc ? (byte)0xFF : (byte)0xFD, (ushort)(0x01 | (result.HasCount ? 0x10 : 0)), result.Command, result.Count);
        }
        if (error != null)
            return w.Error(error).Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
        if (rpc)
            return w.Byte(0x79).Int(0).Done(0xFE, 0, 0, 0);
        return w.Done(0xFD, 0, 0, 0);
    }

    #endregion
}

/// <summary>
/// Reads the values of an RPC request.
/// </summary>
sealed class TdsReader
{
    private readonly byte[] m_data;
    private int m_position;

    public TdsReader(byte[] data, int position)
    {
        m_data = data;
        m_position = position;
    }

    public bool More { get { return m_position < m_data.Length; } }

    public byte Byte() { return m_data[m_position++]; }

    public ushort UShort() { m_position += 2; return BitConverter.ToUInt16(m_data, m_position - 2); }

    private byte[] Take(int count)
    {
        byte[] result = new byte[count];
        Array.Copy(m_data, m_position, result, 0, count);
        m_position += count;
        return result;
    }

    public string BVarChar()
    {
        return Encoding.Unicode.GetString(Take(Byte() * 2));
    }

    /// <summary>
    /// TYPE_INFO and value of one parameter: integers, floats and character types, the types of the
    /// program's parameters and of the columns the stand-in sends.
    /// </summary>
    public object Value()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: // INTN
                Byte();
                byte[] integer = Take(Byte());
                switch (integer.Length)
                {
                    case 0: return null;
                    case 1: return (long)integer[0];
                    case 2: return (long)BitConverter.ToInt16(integer);
                    case 4: return (long)BitConverter.ToInt32(integer);
                    default: return BitConverter.ToInt64(integer);
                }
            case 0x6D: // FLTN
                Byte();
                byte[] real = Take(Byte());
                if (real.Length == 0)
                    return null;
                return real.Length == 4 ? BitConverter.ToSingle(real) : BitConverter.ToDouble(real);
            case 0xE7: // NVARCHAR
            case 0xA7: // BIGVARCHAR
                ushort maxLength = UShort();
                Take(5);
                byte[] bytes;
                if (maxLength == 0xFFFF)
                    bytes = Plp();
                else
                {
                    ushort length = UShort();
                    bytes = length == 0xFFFF ? null : Take(length);
                }
                if (bytes == null)
                    return null;
                // BIGVARCHAR bytes are decoded as Latin-1 whatever the collation, where SQL Server
                // uses the collation's code page.
                return type == 0xE7 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
            default:
                throw new NotSupportedException($"The stand-in does not read parameters of TDS type 0x{type:X2}.");
        }
    }

    private byte[] Plp()
    {
        if (BitConverter.ToUInt64(Take(8)) == ulong.MaxValue)
            return null;
        var result = new MemoryStream();
        int chunk;
        while ((chunk = BitConverter.ToInt32(Take(4))) > 0)
            result.Write(Take(chunk));
        return result.ToArray();
    }
}

/// <summary>
/// Builds the tokens of a reply.
/// </summary>
sealed class TokenWriter
{
    private readonly MemoryStream m_data = new MemoryStream();

    public byte[] ToArray() { return m_data.ToArray(); }

    public TokenWriter Byte(byte value) { m_data.WriteByte(value); return this; }

    public TokenWriter Bytes(byte[] value) { m_data.Write(value); return this; }

    public TokenWriter UShort(int value) { return Bytes(BitConverter.GetBytes((ushort)value)); }

    public TokenWriter UShortBigEndian(int value) { return Byte((byte)(value >> 8)).Byte((byte)value); }

    public TokenWriter Int(int value) { return Bytes(BitConverter.GetBytes(value)); }

    public TokenWriter BVarChar(string value) { return Byte((byte)value.Length).Bytes(Encoding.Unicode.GetBytes(value)); }

    public TokenWriter UsVarChar(string value) { return UShort(value.Length).Bytes(Encoding.Unicode.GetBytes(value)); }

    /// <summary>
    /// A token whose body is preceded by its 2-byte length.
    /// </summary>
    public TokenWriter Token(TokenWriter body)
    {
        byte[] bytes = body.ToArray();
        return UShort(bytes.Length).Bytes(bytes);
    }

    public TokenWriter Done(byte token, ushort status, ushort command, long count)
    {
        return Byte(token).UShort(status).UShort(command).Bytes(BitConverter.GetBytes(count));
    }

    public TokenWriter Error(string message)
    {
        var body = new TokenWriter().Int(50000).Byte(1).Byte(16).UsVarChar(message).BVarChar("SQL Server stand-in").BVarChar(string.Empty).Int(1);
        return Byte(0xAA).Token(body);
    }

    /// <summary>
    /// COLMETADATA, TABNAME and COLINFO when browse information was asked for, then a ROW a row.
    /// Integers are INTN (INT4 / INT8 when not nullable), reals FLTN (FLT8), the rest NVARCHAR (MAX, sent in chunks, when a value is longer
    /// than 4000 characters).
    /// </summary>
    public TokenWriter Results(StatementResult result, byte[] collation)
    {
        var columns = result.Columns;
        Byte(0x81).UShort(columns.Count);
        foreach (Column column in columns)
        {
            Int(0).UShort((column.Nullable ? 0x0001 : 0) | (column.Table != null ? 0x0008 : 0));
            switch (column.Type)
            {
                case ColumnType.Integer when column.Nullable: Byte(0x26).Byte((byte)column.Size); break;
                case ColumnType.Integer: Byte(column.Size == 4 ? (byte)0x38 : (byte)0x7F); break;
                case ColumnType.Real when column.Nullable: Byte(0x6D).Byte(8); break;
                case ColumnType.Real: Byte(0x3E); break;
                // Columns that are neither integers nor reals, dates and binary data among them,
                // go out as NVARCHAR text, and DECIMAL or MONEY columns go out as floats, where
                // SQL Server uses their own TDS types.
                default: Byte(0xE7).UShort(column.Size).Bytes(collation); break;
            }
            BVarChar(column.Name);
        }

        if (result.Browse)
        {
            var tables = columns.Where(c => c.Table != null).Select(c => c.Table).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var names = new TokenWriter();
            foreach (string table in tables)
                names.Byte(1).UsVarChar(table);
            Byte(0xA4).Token(names);
            var info = new TokenWriter();
            for (int i = 0; i < columns.Count; i++)
            {
                int table = columns[i].Table == null ? 0 : tables.FindIndex(t => string.Equals(t, columns[i].Table, StringComparison.OrdinalIgnoreCase)) + 1;
                info.Byte((byte)(i + 1)).Byte((byte)table).Byte((byte)(table == 0 ? 0x04 : columns[i].Key ? 0x08 : 0));
            }
            Byte(0xA5).Token(info);
        }

        foreach (object[] row in result.Rows)
        {
            Byte(0xD1);
            for (int i = 0; i < columns.Count; i++)
                Value(columns[i], row[i]);
        }
        return this;
    }

    /// <summary>
    /// Nullable numbers are sent as INTN / FLTN with a length, the others as fixed INT4, INT8 and
    /// FLT8.
    /// </summary>
    private TokenWriter Length(Column column, byte length)
    {
        return column.Nullable ? Byte(length) : this;
    }

    private void Value(Column column, object value)
    {
        switch (column.Type)
        {
            case ColumnType.Integer:
                if (value == null)
                    Byte(0);
                else if (column.Size == 4)
                    Length(column, 4).Int((int)(long)value);
                else
                    Length(column, 8).Bytes(BitConverter.GetBytes((long)value));
                break;
            case ColumnType.Real:
                if (value == null)
                    Byte(0);
                else
                    Length(column, 8).Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
                break;
            default:
                byte[] text = value == null ? null : Encoding.Unicode.GetBytes((string)value);
                if (column.Size != 0xFFFF)
                    UShort(text == null ? 0xFFFF : text.Length).Bytes(text ?? new byte[0]);
                else if (text == null)
                    Bytes(BitConverter.GetBytes(ulong.MaxValue));
                else
                {
                    Bytes(BitConverter.GetBytes((ulong)text.Length));
                    if (text.Length > 0)
                        Int(text.Length).Bytes(text);
                    Int(0);
                }
                break;
        }
    }
}
