// Stands in for SQL Server: listens on 127.0.0.1 and speaks enough TDS 7.4 for
// System.Data.SqlClient (log-in without TLS, stored-procedure calls with input and output
// parameters, sp_executesql, SQL batches, result sets, row counts and errors). The procedures
// and queries run for real on a SQLite file (StandInDatabase).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Serves each TCP client on its own background thread: it reads one whole TDS message, however
/// many packets it spans, and answers PRELOGIN, LOGIN7, SQL batches, RPC calls and attention. The
/// answer is sent back split into packets of the size the client's login asked for. If a request
/// fails, whatever had been written for it is dropped and replaced by one ERROR token and a DONE
/// token with the error bit set. Stop closes the listener, every client still in the list, and the
/// database.
/// </summary>
public class TdsServer
{
    // SQL_Latin1_General_CP1_CI_AS: code page 1252 for VARCHAR and CHAR values.
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly Encoding Latin = Encoding.GetEncoding(1252);

    // PRELOGIN answer: VERSION, ENCRYPTION = 2 (not supported, so the client logs in without
    // TLS), INSTOPT (instance accepted) and MARS (off).
    static readonly byte[] PreLogin =
    {
        0x00, 0, 21, 0, 6,
        0x01, 0, 27, 0, 1,
        0x02, 0, 28, 0, 1,
        0x04, 0, 29, 0, 1,
        0xFF,
        14, 0, 0, 0, 0, 0,
        2,
        0,
        0
    };

    TcpListener _listener;
    StandInDatabase _db;
    List<TcpClient> _clients = new List<TcpClient>();

    public TdsServer(int port, string databaseFile)
    {
        _db = new StandInDatabase(databaseFile);
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public void Start()
    {
        _listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        _listener.Stop();
        lock (_clients)
        {
            foreach (TcpClient client in _clients)
            {
                client.Close();
            }
        }
        _db.Close();
    }

    void Accept()
    {
        try
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                lock (_clients)
                {
                    _clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (Exception)
        {
            // the listener was stopped
        }
    }

    void Serve(TcpClient client)
    {
        int packetSize = 4096;
        try
        {
            NetworkStream stream = client.GetStream();
            byte type;
            byte[] message;
            while ((message = ReadMessage(stream, out type)) != null)
            {
                MemoryStream response = new MemoryStream();
                BinaryWriter w = new BinaryWriter(response);
                byte done = type == 3 ? (byte)0xFE : (byte)0xFD;
                try
                {
                    if (type == 0x12)
                    {
                        w.Write(PreLogin);
                    }
                    else if (type == 0x10)
                    {
                        // Any user name and password are accepted, and the database is always
                        // reported as LIS. Real SQL Server checks the login and answers error
                        // 18456 when it fails.
                        packetSize = BitConverter.ToInt32(message, 8);
                        WriteLoginAck(w, packetSize);
                    }
                    else if (type == 1)
                    {
                        int headers = BitConverter.ToInt32(message, 0);
                        string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
                        WriteResults(w, _db.Execute(sql, new Dictionary<string, object>(), new Dictionary<string, object>()), 0xFD);
                        WriteDone(w, 0xFD, 0, 0, 0);
                    }
                    else if (type == 3)
                    {
                        Rpc(w, message);
                    }
                    else if (type == 6)
                    {
                        WriteDone(w, 0xFD, 0x20, 0, 0);
                    }
                    else
                    {
                        throw new NotSupportedException("TDS message type " + type + " is not supported");
                    }
                }
                catch (Exception ex)
                {
                    response.SetLength(0);
                    WriteError(w, ex is MissingProcedureException ? 2812 : 50000, ex.Message);
                    WriteDone(w, done, 0x02, 0, 0);
                }
                w.Flush();
                WriteMessage(stream, response.ToArray(), packetSize);
            }
        }
        catch (Exception)
        {
            // the client went away
        }
        finally
        {
            client.Close();
            lock (_clients)
            {
                _clients.Remove(client);
            }
        }
    }

    void Rpc(BinaryWriter w, byte[] message)
    {
        int headers = BitConverter.ToInt32(message, 0);
        BinaryReader r = new BinaryReader(new MemoryStream(message, headers, message.Length - headers));
        int nameLength = r.ReadUInt16();
        string name = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(2 * nameLength));
        r.ReadUInt16();

        List<TdsParameter> parameters = new List<TdsParameter>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            parameters.Add(new TdsParameter(r));
        }

        string sql;
        int first = 0;
        if (name == "#10")
        {
            // sp_executesql: the statement, the parameter declarations, then the parameters
            sql = (string)parameters[0].Value;
            first = 2;
        }
        else
        {
            sql = _db.Procedure(name);
            if (sql == null)
            {
                throw new MissingProcedureException("Could not find stored procedure '" + name + "'.");
            }
        }

        Dictionary<string, object> arguments = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (int i = first; i < parameters.Count; i++)
        {
            arguments[parameters[i].Key] = parameters[i].Value;
        }
        Dictionary<string, object> outputs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        WriteResults(w, _db.Execute(sql, arguments, outputs), 0xFF);

        // The return status is always 0 here. Real SQL Server sends the value of the procedure's
        // RETURN statement.
        w.Write((byte)0x79);
        w.Write(0);
        for (int i = first; i < parameters.Count; i++)
        {
            TdsParameter p = parameters[i];
            if (p.Output)
            {
                object value;
                outputs.TryGetValue(p.Key, out value);
                w.Write((byte)0xAC);
                w.Write((ushort)i);
                WriteBVarChar(w, p.Name);
                w.Write((byte)1);
                w.Write(0);
                w.Write((ushort)0);
                w.Write(p.TypeInfo);
                WriteValue(w, p.Type, p.Length, value);
            }
        }
        WriteDone(w, 0xFE, 0, 0, 0);
    }

    static void WriteResults(BinaryWriter w, List<StatementResult> results, byte done)
    {
        foreach (StatementResult result in results)
        {
            if (result.Columns == null)
            {
                if (result.RecordsAffected >= 0)
                {
                    WriteDone(w, done, 0x11, 0, result.RecordsAffected);
                }
                continue;
            }

            byte[] types = new byte[result.Columns.Length];
            w.Write((byte)0x81);
            w.Write((ushort)types.Length);
            for (int c = 0; c < types.Length; c++)
            {
                int kinds = 0;
                foreach (object[] row in result.Rows)
                {
                    kinds |= row[c] is long ? 1 : row[c] is double ? 2 : row[c] is DBNull ? 0 : 4;
                }
                // Column types are taken from the values, not from any declared type. Integers
                // alone give an 8-byte INTN. Reals, alone or mixed with integers, give FLOAT.
                // Anything else, including a column that is empty or all NULL, gives
                // NVARCHAR(MAX). Real SQL Server sends each column's declared type.
                types[c] = kinds == 1 ? (byte)0x26 : kinds == 2 || kinds == 3 ? (byte)0x6D : (byte)0xE7;
                w.Write(0);
                w.Write((ushort)1);
                w.Write(types[c]);
                if (types[c] == 0xE7)
                {
                    w.Write((ushort)0xFFFF);
                    w.Write(Collation);
                }
                else
                {
                    w.Write((byte)8);
                }
                WriteBVarChar(w, result.Columns[c]);
            }
            foreach (object[] row in result.Rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < types.Length; c++)
                {
                    WriteValue(w, types[c], types[c] == 0xE7 ? 0xFFFF : 8, row[c]);
                }
            }
            WriteDone(w, done, 0x11, 0xC1, result.Rows.Count);
        }
    }

    internal static object ReadValue(BinaryReader r, byte type, int length)
    {
        if (type == 0x26 || type == 0x68 || type == 0x6D)
        {
            int n = r.ReadByte();
            if (n == 0)
            {
                return DBNull.Value;
            }
            byte[] b = r.ReadBytes(n);
            if (type == 0x6D)
            {
                return n == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
            }
            return n == 1 ? b[0] : n == 2 ? BitConverter.ToInt16(b, 0) : n == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
        }

        byte[] data;
        if (length == 0xFFFF)
        {
            // PLP: the total length, then chunks up to one of length 0
            if (r.ReadUInt64() == ulong.MaxValue)
            {
                return DBNull.Value;
            }
            MemoryStream chunks = new MemoryStream();
            for (int n = r.ReadInt32(); n > 0; n = r.ReadInt32())
            {
                chunks.Write(r.ReadBytes(n), 0, n);
            }
            data = chunks.ToArray();
        }
        else
        {
            int n = r.ReadUInt16();
            if (n == 0xFFFF)
            {
                return DBNull.Value;
            }
            data = r.ReadBytes(n);
        }
        if (type == 0xE7 || type == 0xEF)
        {
            return Encoding.Unicode.GetString(data);
        }
        return type == 0xA7 || type == 0xAF ? Latin.GetString(data) : (object)data;
    }

    static void WriteValue(BinaryWriter w, byte type, int length, object value)
    {
        bool isNull = value == null || value is DBNull;
        if (type == 0x26 || type == 0x68 || type == 0x6D)
        {
            if (isNull)
            {
                w.Write((byte)0);
                return;
            }
            w.Write((byte)length);
            if (type != 0x6D)
            {
                w.Write(BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture)), 0, length);
            }
            else if (length == 4)
            {
                w.Write(Convert.ToSingle(value, CultureInfo.InvariantCulture));
            }
            else
            {
                w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            }
            return;
        }

        byte[] data = null;
        if (!isNull)
        {
            Encoding encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Latin;
            data = value as byte[] ?? encoding.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
        }
        if (length != 0xFFFF)
        {
            w.Write(data == null ? (ushort)0xFFFF : (ushort)data.Length);
            w.Write(data ?? new byte[0]);
        }
        else if (data == null)
        {
            w.Write(ulong.MaxValue);
        }
        else
        {
            w.Write((ulong)data.Length);
            if (data.Length > 0)
            {
                w.Write(data.Length);
                w.Write(data);
            }
            w.Write(0);
        }
    }

    static void WriteLoginAck(BinaryWriter w, int packetSize)
    {
        WriteEnvChange(w, 1, "LIS", "master");
        w.Write((byte)0xE3);
        w.Write((ushort)8);
        w.Write((byte)7);
        w.Write((byte)5);
        w.Write(Collation);
        w.Write((byte)0);
        WriteEnvChange(w, 4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");

        string program = "SQL Server stand-in";
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + 2 * program.Length));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0, 0, 4 });
        WriteBVarChar(w, program);
        w.Write(new byte[] { 14, 0, 0, 0 });
        WriteDone(w, 0xFD, 0, 0, 0);
    }

    static void WriteEnvChange(BinaryWriter w, byte type, string value, string old)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + 2 * (value.Length + old.Length)));
        w.Write(type);
        WriteBVarChar(w, value);
        WriteBVarChar(w, old);
    }

    static void WriteError(BinaryWriter w, int number, string text)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(14 + 2 * text.Length));
        w.Write(number);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
        w.Write((byte)0);
        w.Write((byte)0);
        w.Write(0);
    }

    // DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); status 0x01 more follows, 0x02 error,
    // 0x10 the count is valid; command 0xC1 marks a SELECT's count, which SqlClient leaves out.
    static void WriteDone(BinaryWriter w, byte token, ushort status, ushort command, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    static void WriteBVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    static byte[] ReadMessage(Stream stream, out byte type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        do
        {
            if (!ReadFully(stream, header))
            {
                return null;
            }
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadFully(stream, body))
            {
                return null;
            }
            message.Write(body, 0, body.Length);
        }
        while ((header[1] & 0x01) == 0);
        type = header[0];
        return message.ToArray();
    }

    static bool ReadFully(Stream stream, byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
        {
            n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0)
            {
                return false;
            }
        }
        return true;
    }

    static void WriteMessage(Stream stream, byte[] data, int packetSize)
    {
        int offset = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(packetSize - 8, data.Length - offset);
            byte[] packet = new byte[n + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + n == data.Length ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[6] = id++;
            Buffer.BlockCopy(data, offset, packet, 8, n);
            stream.Write(packet, 0, packet.Length);
            offset += n;
        }
        while (offset < data.Length);
    }

    class MissingProcedureException : Exception
    {
        public MissingProcedureException(string message) : base(message)
        {
        }
    }
}

/// <summary>
/// One parameter of an RPC request: its name, whether it is an output, its TYPE_INFO as sent
/// (echoed in the RETURNVALUE token) and its value.
/// </summary>
class TdsParameter
{
    public string Name;
    public bool Output;
    public byte Type;
    public int Length;
    public byte[] TypeInfo;
    public object Value;

    public TdsParameter(BinaryReader r)
    {
        Name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
        Output = (r.ReadByte() & 0x01) != 0;
        long start = r.BaseStream.Position;
        Type = r.ReadByte();
        if (Type == 0x26 || Type == 0x68 || Type == 0x6D)
        {
            Length = r.ReadByte();
        }
        else if (Type == 0xA7 || Type == 0xAF || Type == 0xE7 || Type == 0xEF || Type == 0xA5 || Type == 0xAD)
        {
            Length = r.ReadUInt16();
            if (Type != 0xA5 && Type != 0xAD)
            {
                r.ReadBytes(5);
            }
        }
        else
        {
            // Only integer, bit, float, character and binary parameters are read, so a call with
            // any other type fails with error 50000. Real SQL Server accepts them.
            throw new NotSupportedException("Parameter " + Name + ": type 0x" + Type.ToString("X2") + " is not supported");
        }
        long end = r.BaseStream.Position;
        r.BaseStream.Position = start;
        TypeInfo = r.ReadBytes((int)(end - start));
        Value = TdsServer.ReadValue(r, Type, Length);
    }

    // Callers spell names in different cases, one with a trailing space: match them trimmed.
    public string Key
    {
        get { return Name.Trim().TrimStart('@'); }
    }
}
