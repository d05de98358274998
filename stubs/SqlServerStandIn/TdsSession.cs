// Stands in for Microsoft SQL Server, which cannot run here: speaks the part of TDS that SqlClient
// sends for SqlHelper's calls, and answers every request from SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// One client connection: pre-login, login, SQL batches, RPC calls of stored procedures and
    /// transaction requests, each run on this connection's own SQLite connection.
    /// </summary>
    public class TdsSession
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        // The transaction descriptor, with its length byte in front.
        private static readonly byte[] Descriptor = { 8, 1, 0, 0, 0, 0, 0, 0, 0 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        private static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+([^\s(]+)(.*?)\bAS\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Changing = new Regex(@"\b(INSERT|UPDATE|DELETE|REPLACE)\b", RegexOptions.IgnoreCase);

        // Column kinds, each named by a TDS type byte of the same meaning.
        private const byte KindInt = 0x38, KindBigInt = 0x7F, KindFloat = 0x3E, KindBit = 0x32, KindDateTime = 0x3D;
        private const byte KindNVarChar = 0xE7, KindNVarCharMax = 0x63, KindVarBinary = 0xA5;

        private readonly StandInServer m_Server;
        private readonly TcpClient m_Client;
        private NetworkStream m_Stream;
        private SqliteConnection m_Database;
        private byte m_PacketId;

        /// <summary>
        /// A session for one accepted client.
        /// </summary>
        public TdsSession(StandInServer server, TcpClient client)
        {
            this.m_Server = server;
            this.m_Client = client;
        }

        /// <summary>
        /// Answers the client's messages until it closes the connection.
        /// </summary>
        public void Run()
        {
            try
            {
                this.m_Stream = this.m_Client.GetStream();
                this.m_Database = this.m_Server.OpenDatabase();
                byte type;
                byte[] payload;
                while (this.ReadMessage(out type, out payload))
                {
                    switch (type)
                    {
                        case 0x12:
                            this.SendPreLogin();
                            break;
                        case 0x10:
                            this.SendLoginAck(payload);
                            break;
                        case 0x01:
                            this.RunBatch(payload);
                            break;
                        case 0x03:
                            this.RunProcedure(payload);
                            break;
                        case 0x0E:
                            this.RunTransaction(payload);
                            break;
                        case 0x06:
                            // Attention: nothing is left running, so only acknowledge it.
                            this.Send(Done(new MemoryStream(), 0xFD, 0x20, 0, 0));
                            break;
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
            catch (ObjectDisposedException)
            {
                // The stand-in was stopped.
            }
            finally
            {
                if (this.m_Database != null)
                {
                    this.m_Database.Dispose();
                }
                this.m_Client.Close();
            }
        }

        #region packets

        private bool ReadMessage(out byte type, out byte[] payload)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!this.ReadFully(header, 8))
                {
                    payload = null;
                    return false;
                }
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!this.ReadFully(data, data.Length))
                {
                    payload = null;
                    return false;
                }
                message.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            payload = message.ToArray();
            return true;
        }

        private bool ReadFully(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = this.m_Stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private void Send(MemoryStream tokens)
        {
            byte[] data = tokens.ToArray();
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = ++this.m_PacketId;
                Array.Copy(data, offset, packet, 8, length);
                this.m_Stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
        }

        #endregion

        #region login

        private void SendPreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID and MARS; offsets big-endian.
            byte[] reply = {
                0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 4, 0x04, 0, 38, 0, 1, 0xFF,
                11, 0, 0, 0, 0, 0, 0x02, 0x00, 0, 0, 0, 0, 0x00 };
            MemoryStream tokens = new MemoryStream();
            tokens.Write(reply, 0, reply.Length);
            this.Send(tokens);
        }

        /// <summary>
        /// Any login is acknowledged: the user name and password in LOGIN7 are never read, unlike
        /// SQL Server, which checks them first.
        /// </summary>
        private void SendLoginAck(byte[] login)
        {
            // LOGIN7 keeps the database name's offset and length at bytes 68 and 70.
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            // Any database name is accepted and reported back, and every name shares the one
            // SQLite file, whereas SQL Server refuses a login to a database that does not exist.
            if (database == "")
            {
                database = "master";
            }
            MemoryStream tokens = new MemoryStream();
            EnvChange(tokens, 1, BVarChar(database), BVarChar("master"));
            byte[] collation = new byte[6];
            collation[0] = 5;
            Array.Copy(Collation, 0, collation, 1, 5);
            EnvChange(tokens, 7, collation, new byte[1]);

            BinaryWriter ack = new BinaryWriter(new MemoryStream());
            ack.Write((byte)1);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.Write(BVarChar("SqlServerStandIn"));
            ack.Write(new byte[] { 11, 0, 0, 0 });
            Token(tokens, 0xAD, ack);
            // The packet size announced is always 4096, whatever the client asked for, while SQL
            // Server answers with the size that the client requested.
            EnvChange(tokens, 4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
            this.Send(Done(tokens, 0xFD, 0, 0, 0));
        }

        #endregion

        #region requests

        private void RunBatch(byte[] payload)
        {
            int headers = BitConverter.ToInt32(payload, 0);
            string sql = Encoding.Unicode.GetString(payload, headers, payload.Length - headers);
            Match procedure = CreateProcedure.Match(sql);
            if (procedure.Success)
            {
                this.m_Server.SetProcedure(procedure.Groups[1].Value, procedure.Groups[3].Value);
                this.Send(Done(new MemoryStream(), 0xFD, 0, 0, 0));
                return;
            }
            // The batch text goes to SQLite as written, so only SQL that SQLite accepts runs here,
            // not T-SQL as SQL Server parses it.
            this.Send(this.Execute(sql, new List<SqliteParameter>(), false));
        }

        private void RunProcedure(byte[] payload)
        {
            int pos = BitConverter.ToInt32(payload, 0);
            int nameLength = ReadUShort(payload, ref pos);
            string name = Encoding.Unicode.GetString(payload, pos, nameLength * 2);
            // The option flags follow the name.
            pos += nameLength * 2 + 2;
            string body = this.m_Server.GetProcedure(name);
            string error = body == null ? "Could not find stored procedure '" + name + "'." : null;
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            try
            {
                while (pos < payload.Length)
                {
                    string parameterName = Encoding.Unicode.GetString(payload, pos + 1, payload[pos] * 2);
                    // The status flags follow the name.
                    pos += 2 + payload[pos] * 2;
                    // OUTPUT parameters are read as plain inputs and no value is ever sent back
                    // for them, unlike SQL Server.
                    parameters.Add(new SqliteParameter(parameterName, ReadValue(payload, ref pos)));
                }
            }
            catch (NotSupportedException ex)
            {
                error = ex.Message;
            }
            if (error != null)
            {
                MemoryStream tokens = new MemoryStream();
                Error(tokens, error);
                this.Send(Done(tokens, 0xFE, 0x02, 0, 0));
                return;
            }
            this.Send(this.Execute(body, parameters, true));
        }

        private void RunTransaction(byte[] payload)
        {
            int pos = BitConverter.ToInt32(payload, 0);
            int request = ReadUShort(payload, ref pos);
            MemoryStream tokens = new MemoryStream();
            try
            {
                // Only begin, commit and rollback do anything; any other request gets a bare DONE.
                // The descriptor is the same fixed value for every transaction, unlike SQL Server,
                // which gives each transaction its own.
                switch (request)
                {
                    case 5:
                        this.RunStatement("BEGIN");
                        EnvChange(tokens, 8, Descriptor, new byte[1]);
                        break;
                    case 7:
                        this.RunStatement("COMMIT");
                        EnvChange(tokens, 9, new byte[1], Descriptor);
                        break;
                    case 8:
                        this.RunStatement("ROLLBACK");
                        EnvChange(tokens, 10, new byte[1], Descriptor);
                        break;
                }
                this.Send(Done(tokens, 0xFD, 0, 0, 0));
            }
            catch (SqliteException ex)
            {
                Error(tokens, ex.Message);
                this.Send(Done(tokens, 0xFD, 0x02, 0, 0));
            }
        }

        private void RunStatement(string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, this.m_Database))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs SQL on SQLite: each result set as COLMETADATA and rows, then the count of changed
        /// rows, or an ERROR of class 16 with SQLite's message.
        /// </summary>
        private MemoryStream Execute(string sql, List<SqliteParameter> parameters, bool inProcedure)
        {
            MemoryStream tokens = new MemoryStream();
            byte setDone = (byte)(inProcedure ? 0xFF : 0xFD);
            byte lastDone = (byte)(inProcedure ? 0xFE : 0xFD);
            try
            {
                long before = this.TotalChanges();
                using (SqliteCommand command = new SqliteCommand(sql, this.m_Database))
                {
                    command.Parameters.AddRange(parameters.ToArray());
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                int rows = WriteResultSet(tokens, reader);
                                Done(tokens, setDone, 0x11, 0xC1, rows);
                            }
                        }
                        while (reader.NextResult());
                    }
                }
                long changed = this.TotalChanges() - before;
                if (inProcedure)
                {
                    // The return status is always 0, whatever the procedure did, where SQL Server
                    // sends the value of the procedure's RETURN.
                    tokens.WriteByte(0x79);
                    tokens.Write(new byte[4], 0, 4);
                }
                // SQL Server counts the rows of INSERT, UPDATE and DELETE statements only.
                return Done(tokens, lastDone, (ushort)(changed > 0 || Changing.IsMatch(sql) ? 0x10 : 0), 0, changed);
            }
            catch (Exception ex)
            {
                Error(tokens, ex.Message);
                return Done(tokens, lastDone, 0x02, 0, 0);
            }
        }

        private long TotalChanges()
        {
            using (SqliteCommand command = new SqliteCommand("SELECT total_changes()", this.m_Database))
            {
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        #endregion

        #region values

        private static object ReadValue(byte[] p, ref int pos)
        {
            byte type = p[pos++];
            if (type == 0xE7 || type == 0xA5)
            {
                int max = ReadUShort(p, ref pos);
                if (type == 0xE7)
                {
                    pos += 5;
                }
                byte[] bytes = max == 0xFFFF ? ReadPlp(p, ref pos) : ReadShortBytes(p, ref pos);
                if (bytes == null)
                {
                    return DBNull.Value;
                }
                return type == 0xA5 ? (object)bytes : Encoding.Unicode.GetString(bytes);
            }
            // INTN, FLTN, BITN and DATETIMN: a size, then a length byte and the value.
            pos++;
            int length = p[pos++];
            int at = pos;
            pos += length;
            if (length == 0)
            {
                return DBNull.Value;
            }
            switch (type)
            {
                case 0x26:
                    return length == 8 ? BitConverter.ToInt64(p, at) : length == 4 ? BitConverter.ToInt32(p, at) : length == 2 ? BitConverter.ToInt16(p, at) : (object)p[at];
                case 0x6D:
                    return length == 8 ? BitConverter.ToDouble(p, at) : (double)BitConverter.ToSingle(p, at);
                case 0x68:
                    return p[at] != 0;
                case 0x6F:
                    if (length == 4)
                    {
                        return BaseDate.AddDays(BitConverter.ToUInt16(p, at)).AddMinutes(BitConverter.ToUInt16(p, at + 2));
                    }
                    return BaseDate.AddDays(BitConverter.ToInt32(p, at)).AddTicks(BitConverter.ToUInt32(p, at + 4) * TimeSpan.TicksPerSecond / 300);
            }
            throw new NotSupportedException("TDS parameter type 0x" + type.ToString("X2"));
        }

        private static byte[] ReadShortBytes(byte[] p, ref int pos)
        {
            int length = ReadUShort(p, ref pos);
            if (length == 0xFFFF)
            {
                return null;
            }
            byte[] bytes = new byte[length];
            Array.Copy(p, pos, bytes, 0, length);
            pos += length;
            return bytes;
        }

        private static byte[] ReadPlp(byte[] p, ref int pos)
        {
            // A total length (all ones for NULL), then chunks with a length each, ending in 0.
            ulong total = BitConverter.ToUInt64(p, pos);
            pos += 8;
            if (total == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream bytes = new MemoryStream();
            int chunk;
            while ((chunk = BitConverter.ToInt32(p, pos)) != 0)
            {
                bytes.Write(p, pos + 4, chunk);
                pos += 4 + chunk;
            }
            pos += 4;
            return bytes.ToArray();
        }

        private static int ReadUShort(byte[] p, ref int pos)
        {
            pos += 2;
            return BitConverter.ToUInt16(p, pos - 2);
        }

        private static int WriteResultSet(MemoryStream tokens, SqliteDataReader reader)
        {
            int count = reader.FieldCount;
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] values = new object[count];
                reader.GetValues(values);
                rows.Add(values);
            }
            BinaryWriter w = new BinaryWriter(tokens);
            byte[] kinds = new byte[count];
            w.Write((byte)0x81);
            w.Write((ushort)count);
            for (int i = 0; i < count; i++)
            {
                // Column types come from the returned values, not from declared types as in SQL
                // Server, so a column with no rows or only NULLs is described as nvarchar.
                kinds[i] = ColumnKind(rows, i);
                w.Write(0u);
                // Nullable.
                w.Write((ushort)0x0001);
                WriteTypeInfo(w, kinds[i]);
                w.Write(BVarChar(reader.GetName(i)));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < count; i++)
                {
                    WriteValue(w, kinds[i], row[i]);
                }
            }
            w.Flush();
            return rows.Count;
        }

        /// <summary>
        /// The kind of a column, from the values SQLite returned: numbers take the widest kind
        /// among them, other mixtures become text.
        /// </summary>
        private static byte ColumnKind(List<object[]> rows, int column)
        {
            const string numbers = "\x38\x7F\x3E";
            byte kind = 0;
            foreach (object[] row in rows)
            {
                byte next = ValueKind(row[column]);
                if (next == 0 || next == kind)
                {
                    continue;
                }
                if (kind == 0 || (numbers.IndexOf((char)kind) >= 0 && numbers.IndexOf((char)next) > numbers.IndexOf((char)kind)))
                {
                    kind = next;
                }
                else if (numbers.IndexOf((char)kind) < 0 || numbers.IndexOf((char)next) < 0)
                {
                    kind = KindNVarChar;
                    break;
                }
            }
            if (kind == KindNVarChar)
            {
                foreach (object[] row in rows)
                {
                    if (row[column] is string && ((string)row[column]).Length > 4000)
                    {
                        return KindNVarCharMax;
                    }
                }
            }
            return kind == 0 ? KindNVarChar : kind;
        }

        private static byte ValueKind(object value)
        {
            if (value is DBNull)
            {
                return 0;
            }
            if (value is long)
            {
                long number = (long)value;
                return number >= int.MinValue && number <= int.MaxValue ? KindInt : KindBigInt;
            }
            if (value is int || value is short || value is byte)
            {
                return KindInt;
            }
            if (value is double || value is float || value is decimal)
            {
                return KindFloat;
            }
            if (value is bool)
            {
                return KindBit;
            }
            if (value is DateTime)
            {
                return KindDateTime;
            }
            return value is byte[] ? KindVarBinary : KindNVarChar;
        }

        private static void WriteTypeInfo(BinaryWriter w, byte kind)
        {
            switch (kind)
            {
                case KindInt:
                case KindBigInt:
                    w.Write(new byte[] { 0x26, (byte)(kind == KindInt ? 4 : 8) });
                    break;
                case KindFloat:
                    w.Write(new byte[] { 0x6D, 8 });
                    break;
                case KindBit:
                    w.Write(new byte[] { 0x68, 1 });
                    break;
                case KindDateTime:
                    w.Write(new byte[] { 0x6F, 8 });
                    break;
                case KindVarBinary:
                    w.Write((byte)0xA5);
                    w.Write((ushort)8000);
                    break;
                default:
                    w.Write((byte)0xE7);
                    w.Write((ushort)(kind == KindNVarChar ? 8000 : 0xFFFF));
                    w.Write(Collation);
                    break;
            }
        }

        private static void WriteValue(BinaryWriter w, byte kind, object value)
        {
            bool isNull = value is DBNull;
            switch (kind)
            {
                case KindInt:
                case KindBigInt:
                case KindFloat:
                case KindBit:
                case KindDateTime:
                    if (isNull)
                    {
                        w.Write((byte)0);
                    }
                    else if (kind == KindInt)
                    {
                        w.Write((byte)4);
                        w.Write(Convert.ToInt32(value));
                    }
                    else if (kind == KindBigInt)
                    {
                        w.Write((byte)8);
                        w.Write(Convert.ToInt64(value));
                    }
                    else if (kind == KindFloat)
                    {
                        w.Write((byte)8);
                        w.Write(Convert.ToDouble(value));
                    }
                    else if (kind == KindBit)
                    {
                        w.Write((byte)1);
                        w.Write((byte)((bool)value ? 1 : 0));
                    }
                    else
                    {
                        DateTime date = (DateTime)value;
                        w.Write((byte)8);
                        w.Write((date.Date - BaseDate).Days);
                        w.Write((uint)(date.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
                    }
                    break;
                case KindNVarCharMax:
                    if (isNull)
                    {
                        w.Write(ulong.MaxValue);
                        break;
                    }
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value));
                    w.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        w.Write(text.Length);
                        w.Write(text);
                    }
                    w.Write(0);
                    break;
                default:
                    if (isNull)
                    {
                        w.Write((ushort)0xFFFF);
                        break;
                    }
                    byte[] bytes = kind == KindVarBinary ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value));
                    w.Write((ushort)bytes.Length);
                    w.Write(bytes);
                    break;
            }
        }

        #endregion

        #region tokens

        private static byte[] BVarChar(string text)
        {
            byte[] bytes = new byte[1 + text.Length * 2];
            bytes[0] = (byte)text.Length;
            Encoding.Unicode.GetBytes(text, 0, text.Length, bytes, 1);
            return bytes;
        }

        private static void Token(MemoryStream tokens, byte token, BinaryWriter body)
        {
            body.Flush();
            byte[] bytes = ((MemoryStream)body.BaseStream).ToArray();
            tokens.WriteByte(token);
            tokens.Write(BitConverter.GetBytes((ushort)bytes.Length), 0, 2);
            tokens.Write(bytes, 0, bytes.Length);
        }

        private static void EnvChange(MemoryStream tokens, byte type, byte[] newValue, byte[] oldValue)
        {
            BinaryWriter body = new BinaryWriter(new MemoryStream());
            body.Write(type);
            body.Write(newValue);
            body.Write(oldValue);
            Token(tokens, 0xE3, body);
        }

        private static void Error(MemoryStream tokens, string message)
        {
            BinaryWriter body = new BinaryWriter(new MemoryStream());
            body.Write(50000);
            // State 1, class 16.
            body.Write(new byte[] { 1, 16 });
            body.Write((ushort)message.Length);
            body.Write(Encoding.Unicode.GetBytes(message));
            body.Write(BVarChar("SqlServerStandIn"));
            body.Write(BVarChar(""));
            body.Write(1);
            Token(tokens, 0xAA, body);
        }

        private static MemoryStream Done(MemoryStream tokens, byte token, ushort status, ushort command, long count)
        {
            BinaryWriter w = new BinaryWriter(tokens);
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
            w.Flush();
            return tokens;
        }

        #endregion
    }
}
