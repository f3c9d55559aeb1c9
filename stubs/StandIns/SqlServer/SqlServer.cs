// Stand-in for Microsoft SQL Server, which cannot be had here: a TDS listener on 127.0.0.1 that
// Mono's System.Data.SqlClient talks to, keeping each database in an SQLite file (Mono.Data.Sqlite)
// under its data folder. It answers PRELOGIN without encryption, takes SQL logins for 'sa' with the
// password it was started with, runs SQL batches, sp_executesql RPCs, transaction requests and bulk
// loads, and prints one line per login and per statement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GarmeTor.StandIns.SqlServer
{
    /// <summary>
    /// Reads each client message whole from its TDS packets, passes it by packet type to the login,
    /// batch, RPC, transaction or bulk handler, and sends back the tokens those handlers write to a
    /// buffer, split into packets of at most 4096 bytes. The SqlEngine made at login serves the
    /// rest of the connection and is disposed when the connection ends. Unlike SQL Server, this
    /// stub never negotiates encryption.
    /// </summary>
    public class SqlServer : TcpStandIn
    {
        const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06, BulkLoad = 0x07, TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        const byte ColMetadata = 0x81, Row = 0xD1, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF, Error = 0xAA, EnvChange = 0xE3, LoginAck = 0xAD, ReturnStatus = 0x79, ReturnValue = 0xAC;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        const int PacketSize = 4096;

        readonly string dataFolder, saPassword;

        public SqlServer(int port, string dataFolder, string saPassword)
            : base(port)
        {
            this.dataFolder = dataFolder;
            this.saPassword = saPassword;
            Directory.CreateDirectory(dataFolder);
        }

        protected override void Serve(int port, Stream stream)
        {
            SqlEngine engine = null;
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    var tokens = new BinaryWriter(new MemoryStream());
                    if (type == PreLogin)
                    {
                        // VERSION (6 bytes) and ENCRYPTION = not supported.
                        Send(stream, new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
                        continue;
                    }
                    if (type == Login7)
                    {
                        engine = Login(message, tokens);
                        Send(stream, ((MemoryStream)tokens.BaseStream).ToArray());
                        if (engine == null) return;
                        continue;
                    }
                    if (engine == null) return;
                    try
                    {
                        switch (type)
                        {
                            case SqlBatch: Batch(engine, message, tokens); break;
                            case Rpc: Procedure(engine, message, tokens); break;
                            case TransactionManager: Transaction(engine, message, tokens); break;
                            case BulkLoad: Bulk(engine, message, tokens); break;
                            case Attention: WriteDone(tokens, Done, DoneAttention, 0); break;
                            default: throw new SqlError(4002, "The SQL Server stand-in does not take TDS packets of type " + type + ".");
                        }
                    }
                    catch (SqlError e)
                    {
                        Print("  error " + e.Number + ": " + e.Message);
                        WriteError(tokens, e);
                        WriteDone(tokens, Done, DoneError, 0);
                    }
                    Send(stream, ((MemoryStream)tokens.BaseStream).ToArray());
                }
            }
            finally
            {
                if (engine != null) engine.Dispose();
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null) return null;
                type = header[0];
                int length = header[2] << 8 | header[3];
                byte[] body = ReadExactly(stream, length - 8);
                if (body == null) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return buffer;
        }

        static void Send(Stream stream, byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                var packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = last ? (byte)1 : (byte)0;
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < payload.Length);
        }

        // ---- login ----

        SqlEngine Login(byte[] message, BinaryWriter tokens)
        {
            Func<int, string> field = at =>
            {
                int offset = BitConverter.ToUInt16(message, at), length = BitConverter.ToUInt16(message, at + 2);
                return Encoding.Unicode.GetString(message, offset, length * 2);
            };
            uint version = BitConverter.ToUInt32(message, 4);
            string user = field(40), database = field(68);
            int passwordOffset = BitConverter.ToUInt16(message, 44), passwordLength = BitConverter.ToUInt16(message, 46);
            var password = new byte[passwordLength * 2];
            for (int i = 0; i < password.Length; i++)
            {
                byte b = (byte)(message[passwordOffset + i] ^ 0xA5);
                password[i] = (byte)(b << 4 | b >> 4);
            }
            if (string.IsNullOrEmpty(database)) database = "master";
            // Only 'sa' with the password given at start-up is let in, while SQL Server also
            // accepts the other logins it holds.
            if (!user.Equals("sa", StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(password) != saPassword)
            {
                Print(string.Format("login refused: user '{0}' database '{1}'", user, database));
                WriteError(tokens, new SqlError(18456, "Login failed for user '" + user + "'.") { Class = 14 });
                WriteDone(tokens, Done, DoneError, 0);
                return null;
            }
            // Any database name opens or creates its own SQLite file, so a login to a database
            // that does not exist succeeds, where SQL Server refuses it.
            string file = Path.Combine(dataFolder, string.Concat(database.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".db");
            Print(string.Format("login: user '{0}' database '{1}' ({2})", user, database, file));
            var engine = new SqlEngine(file, Print);

            WriteEnvChange(tokens, 1, Encoding.Unicode.GetBytes(database), Encoding.Unicode.GetBytes("master"), true);
            WriteEnvChange(tokens, 7, TdsType.DefaultCollation, new byte[0], false);
            // The packet size is always reported as 4096, whatever the client asked for, while SQL
            // Server takes the requested size within its limits.
            WriteEnvChange(tokens, 4, Encoding.Unicode.GetBytes(PacketSize.ToString()), Encoding.Unicode.GetBytes(PacketSize.ToString()), true);
            var ack = new BinaryWriter(new MemoryStream());
            ack.Write((byte)1);
            // The TDS version goes out most significant byte first.
            ack.Write(new[] { (byte)(version >> 24), (byte)(version >> 16), (byte)(version >> 8), (byte)version });
            WriteBVarChar(ack, "SQL Server stand-in");
            ack.Write(new byte[] { 11, 0, 0, 0 });
            byte[] ackBytes = ((MemoryStream)ack.BaseStream).ToArray();
            tokens.Write(LoginAck);
            tokens.Write((ushort)ackBytes.Length);
            tokens.Write(ackBytes);
            WriteDone(tokens, Done, 0, 0);
            return engine;
        }

        // ---- requests ----

        static int SkipAllHeaders(byte[] message)
        {
            return message.Length >= 4 ? (int)BitConverter.ToUInt32(message, 0) : 0;
        }

        void Batch(SqlEngine engine, byte[] message, BinaryWriter tokens)
        {
            int start = SkipAllHeaders(message);
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            Print("batch:");
            WriteResults(tokens, engine.Execute(sql, null), Done);
            WriteDone(tokens, Done, 0, 0);
        }

        void Procedure(SqlEngine engine, byte[] message, BinaryWriter tokens)
        {
            var reader = new BinaryReader(new MemoryStream(message, SkipAllHeaders(message), message.Length - SkipAllHeaders(message)));
            ushort nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? "#" + reader.ReadUInt16() : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            reader.ReadUInt16();
            // Only sp_executesql, by name or by its procedure ID 10, is run; any other stored
            // procedure gives error 2812 here, where SQL Server would execute it.
            if (procedure != "#10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new SqlError(2812, "Could not find stored procedure '" + procedure + "'.");
            var parameters = new List<KeyValuePair<string, Variable>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = TdsType.ReadBVarChar(reader);
                byte status = reader.ReadByte();
                TdsType type = TdsType.Read(reader, false);
                object value = type.ReadValue(reader);
                // A declared parameter sent as "default" (a null Value on the client) has no default to take.
                if ((status & 2) != 0 && parameters.Count >= 2)
                    throw new SqlError(8178, "The parameterized query '(" + SqlValues.ToText(parameters[1].Value.Value) + ")' expects the parameter '" + name + "', which was not supplied.");
                parameters.Add(new KeyValuePair<string, Variable>(name, new Variable { Kind = SqlValues.Kind(type.ToString()), Type = type, Value = value, IsOutput = (status & 1) != 0 }));
            }
            if (parameters.Count == 0)
                throw new SqlError(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
            string sql = SqlValues.ToText(parameters[0].Value.Value);
            var scope = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in parameters.Skip(2))
                scope[parameter.Key] = parameter.Value;
            Print("rpc sp_executesql " + string.Join(", ", parameters.Skip(2).Select(p => p.Key + " " + p.Value.Type + (p.Value.IsOutput ? " OUTPUT" : "") + " = " + Describe(p.Value.Value))) + ":");
            WriteResults(tokens, engine.Execute(sql, scope), DoneInProc);
            tokens.Write(ReturnStatus);
            tokens.Write(0);
            ushort ordinal = 0;
            foreach (var parameter in parameters)
            {
                if (parameter.Value.IsOutput)
                {
                    tokens.Write(ReturnValue);
                    tokens.Write(ordinal);
                    WriteBVarChar(tokens, parameter.Key);
                    tokens.Write((byte)1);
                    tokens.Write(0u);
                    tokens.Write((ushort)0);
                    parameter.Value.Type.Write(tokens);
                    parameter.Value.Type.WriteValue(tokens, parameter.Value.Value);
                }
                ordinal++;
            }
            WriteDone(tokens, DoneProc, 0, 0);
        }

        static string Describe(object value)
        {
            if (value == null) return "NULL";
            string text = value is byte[] ? "0x" + BitConverter.ToString((byte[])value).Replace("-", "") : SqlValues.ToText(value);
            return text.Length > 60 ? "'" + text.Substring(0, 60) + "...' (" + text.Length + " chars)" : "'" + text + "'";
        }

        void Transaction(SqlEngine engine, byte[] message, BinaryWriter tokens)
        {
            int start = SkipAllHeaders(message);
            ushort request = BitConverter.ToUInt16(message, start);
            // The transaction descriptor is the engine's hash code rather than a transaction ID
            // assigned by the server.
            byte[] descriptor = BitConverter.GetBytes((long)engine.GetHashCode());
            switch (request)
            {
                case 5:
                    Print("begin transaction");
                    engine.BeginTransaction();
                    WriteEnvChange(tokens, 8, descriptor, new byte[0], false);
                    break;
                case 7:
                    Print("commit transaction");
                    engine.Commit();
                    WriteEnvChange(tokens, 9, new byte[0], descriptor, false);
                    break;
                case 8:
                    Print("rollback transaction");
                    engine.RollbackAll();
                    WriteEnvChange(tokens, 10, new byte[0], descriptor, false);
                    break;
                // Requests other than begin, commit and rollback, such as saving a transaction,
                // give error 4002 here, where SQL Server acts on them.
                default:
                    throw new SqlError(4002, "The SQL Server stand-in does not take transaction request " + request + ".");
            }
            WriteDone(tokens, Done, 0, 0);
        }

        void Bulk(SqlEngine engine, byte[] message, BinaryWriter tokens)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            var types = new List<TdsType>();
            var names = new List<string>();
            var rows = new List<object[]>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                byte token = reader.ReadByte();
                if (token == ColMetadata)
                {
                    int count = reader.ReadUInt16();
                    for (int i = 0; i < count; i++)
                    {
                        reader.ReadUInt32();
                        reader.ReadUInt16();
                        types.Add(TdsType.Read(reader, true));
                        names.Add(TdsType.ReadBVarChar(reader));
                    }
                }
                else if (token == Row)
                    rows.Add(types.Select(type => type.ReadValue(reader)).ToArray());
                else if (token == Done)
                    break;
                else
                    throw new SqlError(4002, string.Format("Unexpected token 0x{0:X2} in the bulk load data.", token));
            }
            Print(string.Format("bulk load of {0} rows into {1} ({2})", rows.Count, engine.PendingBulk != null ? engine.PendingBulk.Table : "?", string.Join(", ", names)));
            long inserted = engine.BulkInsert(names, rows);
            WriteDone(tokens, Done, DoneCount, inserted, 0xC3);
        }

        // ---- tokens ----

        static void WriteResults(BinaryWriter tokens, List<ResultItem> results, byte doneToken)
        {
            foreach (var item in results)
            {
                if (item.IsResultSet)
                {
                    tokens.Write(ColMetadata);
                    tokens.Write((ushort)item.Columns.Count);
                    foreach (var column in item.Columns)
                    {
                        tokens.Write(0u);
                        // Every column is marked nullable, while SQL Server reports each column's
                        // actual nullability.
                        tokens.Write((ushort)0x0001);
                        column.Type.Write(tokens);
                        WriteBVarChar(tokens, column.Name);
                    }
                    foreach (var row in item.Rows)
                    {
                        tokens.Write(Row);
                        for (int i = 0; i < row.Length; i++)
                            item.Columns[i].Type.WriteValue(tokens, row[i]);
                    }
                }
                else
                    WriteDone(tokens, doneToken, (ushort)(DoneMore | (item.Count.HasValue ? DoneCount : 0)), item.Count ?? 0, item.Command);
            }
        }

        static void WriteDone(BinaryWriter tokens, byte token, ushort status, long count, ushort command = 0xC1)
        {
            tokens.Write(token);
            tokens.Write(status);
            tokens.Write(command);
            tokens.Write(count);
        }

        static void WriteError(BinaryWriter tokens, SqlError error)
        {
            var body = new BinaryWriter(new MemoryStream());
            body.Write(error.Number);
            body.Write(error.State);
            body.Write(error.Class);
            body.Write((ushort)error.Message.Length);
            body.Write(Encoding.Unicode.GetBytes(error.Message));
            WriteBVarChar(body, "stand-in");
            WriteBVarChar(body, "");
            // The server name is fixed and the line number is always 1, while SQL Server reports
            // the line within the batch where the error arose.
            body.Write(1);
            byte[] bytes = ((MemoryStream)body.BaseStream).ToArray();
            tokens.Write(Error);
            tokens.Write((ushort)bytes.Length);
            tokens.Write(bytes);
        }

        static void WriteEnvChange(BinaryWriter tokens, byte type, byte[] newValue, byte[] oldValue, bool characters)
        {
            var body = new BinaryWriter(new MemoryStream());
            body.Write(type);
            body.Write((byte)(characters ? newValue.Length / 2 : newValue.Length));
            body.Write(newValue);
            body.Write((byte)(characters ? oldValue.Length / 2 : oldValue.Length));
            body.Write(oldValue);
            byte[] bytes = ((MemoryStream)body.BaseStream).ToArray();
            tokens.Write(EnvChange);
            tokens.Write((ushort)bytes.Length);
            tokens.Write(bytes);
        }

        static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
