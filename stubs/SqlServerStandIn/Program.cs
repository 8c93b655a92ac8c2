// A stand-in for Microsoft SQL Server, for running and testing DbCreatorApp where no SQL Server
// can be had; it is not a SQL Server. It listens on 127.0.0.1:1433 and speaks the part of TDS 7.4
// that Mono's SqlClient uses for DbCreatorApp's own calls: PRELOGIN (no encryption), LOGIN7 (any
// login is accepted), SQL batches, RPC sp_executesql, transaction manager requests, and errors as
// ERROR tokens. It hands the SQL to SQLite, one file per database name in the folder given as its
// argument, rewriting the few T-SQL forms that DbCreatorApp and NHibernate's dialect send. The
// file is attached as the schema dbo, so dbo.X and [dbo].[X] name its tables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client.GetStream(), args[0]).Run()) { IsBackground = true }.Start();
            }
        }
    }

    internal sealed class Session
    {
        private static readonly byte[] PreLoginReply =
        {
            0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
            11, 0, 0, 0, 0, 0, 2, 0, 0
        };
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly byte[] TransactionId = BitConverter.GetBytes(1L);

        private readonly Stream _stream;
        private readonly string _folder;
        private SqliteConnection _db;
        private SqliteTransaction _transaction;
        private BinaryWriter _reply;

        public Session(Stream stream, string folder)
        {
            _stream = stream;
            _folder = folder;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = Receive(out type)) != null)
                {
                    var output = new MemoryStream();
                    _reply = new BinaryWriter(output, Encoding.Unicode);
                    var request = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                    switch (type)
                    {
                        case 0x12: _reply.Write(PreLoginReply); break;
                        case 0x10: Login(message); break;
                        case 0x01: Batch(request); break;
                        case 0x03: Rpc(request); break;
                        case 0x0E: Transaction(request); break;
                        default: Done(0x20, 0); break;
                    }
                    Send(output.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _db?.Dispose();
                _stream.Dispose();
            }
        }

        private byte[] Receive(out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (_stream.ReadAtLeast(header, 8, false) < 8)
                {
                    return null;
                }
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                _stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        private void Send(byte[] message)
        {
            const int size = 4096 - 8;
            for (int offset = 0; offset == 0 || offset < message.Length; offset += size)
            {
                int length = Math.Min(size, message.Length - offset);
                bool last = offset + size >= message.Length;
                _stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 0, 0 });
                _stream.Write(message, offset, length);
            }
        }

        private void Login(byte[] message)
        {
            int offset = BitConverter.ToUInt16(message, 68), length = BitConverter.ToUInt16(message, 70);
            // With no database named in the login, master is opened, whereas SQL Server would use
            // the login's default database.
            string database = length == 0 ? "master" : Encoding.Unicode.GetString(message, offset, length * 2);
            _db = new SqliteConnection("Data Source=:memory:");
            _db.Open();
            using (SqliteCommand attach = _db.CreateCommand())
            {
                // SqlClient's GetSchema("DataTypes") reads the CLR and table types: there are none here.
                attach.CommandText = "ATTACH DATABASE $file AS dbo; ATTACH DATABASE ':memory:' AS sys; " +
                                     "CREATE TABLE sys.assemblies (assembly_id, name); " +
                                     "CREATE TABLE sys.assembly_types (assembly_id, assembly_class, is_nullable, is_fixed_length, max_length); " +
                                     "CREATE TABLE sys.types (name, is_nullable, max_length, is_table_type)";
                // SQLite's ATTACH creates the file when it is missing. A login to a database that
                // does not exist therefore succeeds here, where SQL Server refuses it.
                attach.Parameters.AddWithValue("$file", Path.Combine(_folder, database + ".sqlite"));
                attach.ExecuteNonQuery();
            }
            _db.CreateFunction("ASSEMBLYPROPERTY", (string assembly, string property) => (object)null);

            byte[] server = Encoding.Unicode.GetBytes("SqlServerStandIn");
            _reply.Write((byte)0xAD);
            _reply.Write((ushort)(10 + server.Length));
            _reply.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(server.Length / 2) });
            _reply.Write(server);
            _reply.Write(new byte[] { 11, 0, 0, 0 });
            EnvChange(7, Collation, new byte[0]);
            Done(0, 0);
        }

        private static void SkipHeaders(BinaryReader request)
        {
            request.BaseStream.Position = request.ReadUInt32();
        }

        private void Batch(BinaryReader request)
        {
            SkipHeaders(request);
            int length = (int)(request.BaseStream.Length - request.BaseStream.Position);
            Execute(new string(request.ReadChars(length / 2)), new Dictionary<string, object>());
        }

        /// <summary>
        /// sp_executesql: the statement, the parameters' declaration, then the parameters.
        /// </summary>
        private void Rpc(BinaryReader request)
        {
            SkipHeaders(request);
            ushort nameLength = request.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? (request.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(request.ReadChars(nameLength));
            request.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (request.BaseStream.Position < request.BaseStream.Length)
            {
                string name = new string(request.ReadChars(request.ReadByte()));
                request.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(request)));
            }
            // Any procedure other than sp_executesql is answered with an error rather than being
            // run, unlike SQL Server.
            if (procedure != "sp_executesql")
            {
                Error("Only sp_executesql is served, not " + procedure);
                return;
            }
            Execute((string)values[0].Value, values.Skip(2).ToDictionary(value => value.Key, value => value.Value));
        }

        private static object ReadValue(BinaryReader request)
        {
            byte type = request.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                    request.ReadByte();
                    byte[] bytes = request.ReadBytes(request.ReadByte());
                    if (bytes.Length == 0)
                    {
                        return null;
                    }
                    return type == 0x68 ? bytes[0] != 0 : BitConverter.ToInt64(bytes.Concat(new byte[8]).Take(8).ToArray(), 0);
                case 0xE7: // NVARCHAR
                    request.ReadBytes(7);
                    ushort length = request.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(request.ReadBytes(length));
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2"));
            }
        }

        private void Transaction(BinaryReader request)
        {
            SkipHeaders(request);
            ushort requestType = request.ReadUInt16();
            if (requestType == 5)
            {
                _transaction = _db.BeginTransaction();
                EnvChange(8, TransactionId, new byte[0]);
            }
            else
            {
                if (requestType == 7)
                {
                    _transaction.Commit();
                }
                else
                {
                    _transaction.Rollback();
                }
                _transaction = null;
                EnvChange((byte)(requestType == 7 ? 9 : 10), new byte[0], TransactionId);
            }
            Done(0, 0);
        }

        /// <summary>
        /// The T-SQL forms sent to this stand-in, in SQLite's words.
        /// </summary>
        private static string Rewrite(string sql)
        {
            // Only these four forms are rewritten. Any other T-SQL reaches SQLite unchanged and
            // fails there if SQLite has no such syntax.
            sql = Regex.Replace(sql, @"^\s*if\s+exists\s*\(.*\)\s*drop\s+table\s+(\S+)", "DROP TABLE IF EXISTS $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"\bIDENTITY\s*\(\s*1\s*,\s*1\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bsys\.tables\b", "(SELECT name FROM dbo.sqlite_master WHERE type = 'table')", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
        }

        private void Execute(string sql, Dictionary<string, object> parameters)
        {
            Console.WriteLine(sql);
            try
            {
                using (SqliteCommand command = _db.CreateCommand())
                {
                    command.CommandText = Rewrite(sql);
                    command.Transaction = _transaction;
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                Rows(reader);
                            }
                        }
                        while (reader.NextResult());
                        Done(0x10, Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
            catch (SqliteException e)
            {
                // Every SQLite error goes out with the same error number and severity, whereas SQL
                // Server gives each error its own.
                Error(e.Message);
            }
        }

        /// <summary>
        /// A result set: integers as bigint, reals as float, everything else as nvarchar.
        /// </summary>
        private void Rows(SqliteDataReader reader)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            // A column's type comes from its first non-null value, not from a declared column type
            // as in SQL Server. A column holding only nulls, or no rows at all, is sent as
            // nvarchar.
            var types = Enumerable.Range(0, reader.FieldCount)
                                  .Select(i => rows.Select(row => row[i]).FirstOrDefault(value => value != DBNull.Value) switch { long => 0x26, double => 0x6D, _ => 0xE7 })
                                  .ToArray();

            _reply.Write((byte)0x81);
            _reply.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                _reply.Write(0);
                _reply.Write((ushort)1);
                _reply.Write((byte)types[i]);
                if (types[i] == 0xE7)
                {
                    _reply.Write((ushort)8000);
                    _reply.Write(Collation);
                }
                else
                {
                    _reply.Write((byte)8);
                }
                _reply.Write((byte)reader.GetName(i).Length);
                _reply.Write(reader.GetName(i).ToCharArray());
            }
            foreach (object[] row in rows)
            {
                _reply.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    object value = row[i];
                    if (types[i] == 0xE7)
                    {
                        byte[] text = Encoding.Unicode.GetBytes(value == DBNull.Value ? "" : Convert.ToString(value));
                        _reply.Write(value == DBNull.Value ? (ushort)0xFFFF : (ushort)text.Length);
                        _reply.Write(value == DBNull.Value ? new byte[0] : text);
                    }
                    else if (value == DBNull.Value)
                    {
                        _reply.Write((byte)0);
                    }
                    else
                    {
                        _reply.Write((byte)8);
                        _reply.Write(types[i] == 0x26 ? BitConverter.GetBytes(Convert.ToInt64(value)) : BitConverter.GetBytes(Convert.ToDouble(value)));
                    }
                }
            }
            Done(0x11, rows.Count);
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            _reply.Write((byte)0xE3);
            _reply.Write((ushort)(3 + newValue.Length + oldValue.Length));
            _reply.Write(type);
            _reply.Write((byte)newValue.Length);
            _reply.Write(newValue);
            _reply.Write((byte)oldValue.Length);
            _reply.Write(oldValue);
        }

        private void Error(string message)
        {
            _reply.Write((byte)0xAA);
            _reply.Write((ushort)(14 + message.Length * 2));
            _reply.Write(50000);
            _reply.Write(new byte[] { 1, 16 });
            _reply.Write((ushort)message.Length);
            _reply.Write(message.ToCharArray());
            _reply.Write(new byte[] { 0, 0 });
            _reply.Write(0);
            Done(0x02, 0);
        }

        private void Done(ushort status, long count)
        {
            _reply.Write((byte)0xFD);
            _reply.Write(status);
            _reply.Write((ushort)0);
            _reply.Write(count);
        }
    }
}
