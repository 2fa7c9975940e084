// SQL Server stand-in, not SQL Server. A small TDS server on 127.0.0.1 that runs every statement
// it receives on one SQLite database file, so that HomeDMSObjectModel can run where SQL Server
// cannot be installed. It speaks only the TDS that the library's jobs send: PRELOGIN (no
// encryption), LOGIN7, SQL batches, sp_executesql with int and nvarchar parameters, transaction
// requests, and answers with int and nvarchar result sets or an ERROR token.
// Usage: mono SqlServerStandIn.exe PORT DATABASE-FILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>
        /// Serves until the process is stopped; port 0 takes a free port. The first line printed
        /// names the endpoint. Each client gets its own SQLite connection.
        /// </summary>
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on " + listener.LocalEndpoint);
            while (true)
            {
                Session session = new Session(listener.AcceptTcpClient(), args[1]);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }

    class Session
    {
        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        const int PacketSize = 4096;

        readonly TcpClient _client;
        readonly NetworkStream _stream;
        readonly SqliteConnection _db;
        readonly MemoryStream _out = new MemoryStream();
        readonly BinaryWriter _w;
        SqliteTransaction _transaction;
        long _transactionId;

        public Session(TcpClient client, string databaseFile)
        {
            _client = client;
            _stream = client.GetStream();
            _db = new SqliteConnection("Data Source=" + databaseFile);
            _w = new BinaryWriter(_out);
        }

        public void Run()
        {
            try
            {
                _db.Open();
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(); break;
                        case 0x01: SkipHeaders(r); Execute(Encoding.Unicode.GetString(r.ReadBytes(message.Length)), new List<KeyValuePair<string, object>>(), 0xFD); break;
                        case 0x03: SkipHeaders(r); Rpc(r); break;
                        case 0x0E: SkipHeaders(r); TransactionRequest(r); break;
                        default: throw new NotSupportedException("TDS packet type " + type);
                    }
                    Send();
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _db.Dispose();
                _client.Close();
            }
        }

        byte[] ReadMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!ReadFully(header))
                {
                    type = 0;
                    return null;
                }
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(body))
                {
                    type = 0;
                    return null;
                }
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        bool ReadFully(byte[] buffer)
        {
            for (int done = 0, read; done < buffer.Length; done += read)
            {
                if ((read = _stream.Read(buffer, done, buffer.Length - done)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends the tokens written so far as one tabular result, split into packets.
        /// </summary>
        void Send()
        {
            byte[] data = _out.ToArray();
            for (int offset = 0; offset < data.Length; offset += PacketSize - 8)
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                _stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 }, 0, 8);
                _stream.Write(data, offset, length);
            }
            _out.SetLength(0);
        }

        static void SkipHeaders(BinaryReader r)
        {
            r.BaseStream.Position = r.ReadInt32();
        }

        void PreLogin()
        {
            // VERSION, ENCRYPTION (NOT_SUP), INSTOPT (matches any instance), MARS (off).
            _w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                                  11, 0, 0, 0, 0, 0, 2, 0, 0 });
        }

        /// <summary>
        /// This Login reads nothing from the LOGIN7 message, so any user name and password are
        /// accepted and the answer always names the HomeDMS database, whereas SQL Server checks the
        /// login and uses the Initial Catalog the client asks for.
        /// </summary>
        void Login()
        {
            byte[] name = Encoding.Unicode.GetBytes("SQLite stand-in");
            _w.Write((byte)0xAD);
            _w.Write((ushort)(10 + name.Length));
            _w.Write((byte)1);
            _w.Write(new byte[] { 0x74, 0, 0, 4 });
            _w.Write((byte)(name.Length / 2));
            _w.Write(name);
            _w.Write(new byte[] { 11, 0, 0, 0 });
            EnvChange(1, Encoding.Unicode.GetBytes("HomeDMS"), new byte[0], 2);
            EnvChange(4, Encoding.Unicode.GetBytes(PacketSize.ToString()), new byte[0], 2);
            EnvChange(7, Collation, new byte[0], 1);
            Done(0xFD, 0, 0, -1);
        }

        void Rpc(BinaryReader r)
        {
            if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
            {
                throw new NotSupportedException("only sp_executesql is served");
            }
            r.ReadUInt16();
            List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }
            // The statement and its parameter declarations come first, then the parameters.
            Execute((string)values[0].Value, values.GetRange(2, values.Count - 2), 0xFE);
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0x26)
            {
                r.ReadByte();
                switch (r.ReadByte())
                {
                    case 0: return DBNull.Value;
                    case 1: return r.ReadByte();
                    case 2: return r.ReadInt16();
                    case 4: return r.ReadInt32();
                    default: return r.ReadInt64();
                }
            }
            if (type != 0xE7)
            {
                throw new NotSupportedException("TDS type " + type);
            }
            ushort maxLength = r.ReadUInt16();
            r.ReadBytes(5);
            if (maxLength != 0xFFFF)
            {
                ushort length = r.ReadUInt16();
                return length == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            // nvarchar(max) comes in chunks.
            if (r.ReadUInt64() == ulong.MaxValue)
            {
                return DBNull.Value;
            }
            MemoryStream value = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) != 0; )
            {
                value.Write(r.ReadBytes(chunk), 0, chunk);
            }
            return Encoding.Unicode.GetString(value.ToArray());
        }

        /// <summary>
        /// Only begin, commit and rollback requests are served, and no transaction name or
        /// isolation level is read from the request; SQL Server honours those and also serves other
        /// request types such as save points.
        /// </summary>
        void TransactionRequest(BinaryReader r)
        {
            byte[] none = new byte[0];
            switch (r.ReadUInt16())
            {
                case 5:
                    _transaction = _db.BeginTransaction();
                    EnvChange(8, BitConverter.GetBytes(++_transactionId), none, 1);
                    break;
                case 7:
                    _transaction.Commit();
                    _transaction = null;
                    EnvChange(9, none, BitConverter.GetBytes(_transactionId), 1);
                    break;
                case 8:
                    _transaction.Rollback();
                    _transaction = null;
                    EnvChange(10, none, BitConverter.GetBytes(_transactionId), 1);
                    break;
                default:
                    throw new NotSupportedException("transaction request");
            }
            Done(0xFD, 0, 0, -1);
        }

        /// <summary>
        /// Runs a batch on SQLite and writes its result sets, then a final DONE (or DONEPROC).
        /// </summary>
        void Execute(string sql, List<KeyValuePair<string, object>> parameters, byte doneToken)
        {
            try
            {
                using (SqliteCommand command = new SqliteCommand(Rewrite(sql), _db, _transaction))
                {
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                WriteResult(reader);
                            }
                        } while (reader.NextResult());
                        Done(doneToken, 0, 0, reader.RecordsAffected);
                    }
                }
            }
            catch (SqliteException e)
            {
                // Every SQLite failure is sent as error 50000, state 1, severity 16 with SQLite's
                // message text, whereas SQL Server sends the number and severity of the actual
                // error; with severity 16 SqlClient still raises a SqlException.
                Error(e.Message);
                Done(doneToken, 0x02, 0, -1);
            }
        }

        /// <summary>
        /// SQLite lacks these T-SQL forms: the identity of a new row, and IDENTITY keys.
        /// </summary>
        static string Rewrite(string sql)
        {
            // Only these two patterns are translated; any other T-SQL goes to SQLite unchanged, so
            // statements that SQLite does not accept fail here even where SQL Server would run
            // them.
            sql = Regex.Replace(sql, @"SELECT\s+CONVERT\s*\(\s*Int\s*,\s*SCOPE_IDENTITY\s*\(\s*\)\s*\)", ";SELECT last_insert_rowid()", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bint\s+IDENTITY\s*(\(\s*\d+\s*,\s*\d+\s*\))?\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// A column is int when its first value is an integer, else nvarchar.
        /// </summary>
        void WriteResult(SqliteDataReader reader)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            bool[] isInt = new bool[reader.FieldCount];
            _w.Write((byte)0x81);
            _w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                object first = rows.Count > 0 ? rows.Find(row => !(row[i] is DBNull))?[i] : null;
                isInt[i] = first is long || first is int;
                _w.Write(0);
                _w.Write((ushort)0x0001);
                if (isInt[i])
                {
                    _w.Write(new byte[] { 0x26, 4 });
                }
                else
                {
                    _w.Write((byte)0xE7);
                    _w.Write((ushort)8000);
                    _w.Write(Collation);
                }
                byte[] name = Encoding.Unicode.GetBytes(reader.GetName(i));
                _w.Write((byte)(name.Length / 2));
                _w.Write(name);
            }
            foreach (object[] row in rows)
            {
                _w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (isInt[i])
                    {
                        _w.Write((byte)(row[i] is DBNull ? 0 : 4));
                        if (!(row[i] is DBNull)) _w.Write(Convert.ToInt32(row[i]));
                    }
                    else if (row[i] is DBNull)
                    {
                        _w.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                        _w.Write((ushort)text.Length);
                        _w.Write(text);
                    }
                }
            }
            // MORE (COUNT is added with the count), for a SELECT (0xC1).
            Done(0xFF, 0x01, 0xC1, rows.Count);
        }

        void EnvChange(byte type, byte[] newValue, byte[] oldValue, int unit)
        {
            _w.Write((byte)0xE3);
            _w.Write((ushort)(3 + newValue.Length + oldValue.Length));
            _w.Write(type);
            _w.Write((byte)(newValue.Length / unit));
            _w.Write(newValue);
            _w.Write((byte)(oldValue.Length / unit));
            _w.Write(oldValue);
        }

        void Error(string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            _w.Write((byte)0xAA);
            _w.Write((ushort)(14 + text.Length));
            _w.Write(50000);
            _w.Write((byte)1);
            _w.Write((byte)16);
            _w.Write((ushort)(text.Length / 2));
            _w.Write(text);
            _w.Write((byte)0);
            _w.Write((byte)0);
            _w.Write(1);
        }

        /// <param name="count">Rows affected; a negative count is sent without the COUNT flag.</param>
        void Done(byte token, ushort status, ushort command, long count)
        {
            _w.Write(token);
            _w.Write((ushort)(count < 0 ? status : status | 0x10));
            _w.Write(command);
            _w.Write(Math.Max(count, 0));
        }
    }
}
