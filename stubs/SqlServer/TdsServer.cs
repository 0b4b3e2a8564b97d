// Stand-in for Microsoft SQL Server, which can't be had here. It listens on 127.0.0.1 and speaks
// just enough TDS 7.4 for System.Data.SqlClient with a SQL login: PRELOGIN (encryption not
// supported), LOGIN7 (any user and password are taken) and the sp_executesql RPC that a
// SqlCommand with parameters sends. The statement runs on a SQLite file, with its parameters bound
// by name, and the rows come back as NVARCHAR columns; a failing statement gives an ERROR token.
// Clients connect with Data Source=127.0.0.1,PORT.
// Command line: SqlServer.exe PORT DATAFILE
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class TdsServer : IDisposable
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, Rpc = 0x03, TabularResult = 0x04;
        private const ushort SpExecuteSql = 10;
        /// <summary>
        /// Latin1_General_CI_AS, the collation of every character column and of the session.
        /// </summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly TcpListener listener;
        private readonly string dataFile;

        public TdsServer(int port, string dataFile)
        {
            this.dataFile = dataFile;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: SqlServer.exe PORT DATAFILE");
                Environment.ExitCode = 2;
                return;
            }
            using (new TdsServer(port, args[1]))
            {
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port + " with data from " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte[] message;
                    while ((message = ReadMessage(stream, out byte type)) != null)
                    {
                        // A SQL batch, which SqlClient sends for a SqlCommand without parameters,
                        // gets only an empty DONE here and returns no rows, unlike SQL Server,
                        // which runs the batch.
                        if (type == PreLogin) Send(stream, PreLoginResponse());
                        else if (type == Login7) Send(stream, LoginResponse());
                        else if (type == Rpc) Send(stream, Execute(message));
                        else Send(stream, Done(0x0000, 0));
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// Reads packets up to the one marked end of message; null when the client closes.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(stream, header)) return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        /// <summary>
        /// Sends a response in packets of at most 4096 bytes, the last one marked end of message.
        /// </summary>
        private static void Send(Stream stream, byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(4096 - 8, payload.Length - offset);
                var packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(offset + length == payload.Length ? 1 : 0);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < payload.Length);
        }

        /// <summary>
        /// VERSION (15.0.2000) and ENCRYPTION, answered as not supported, then the terminator.
        /// </summary>
        private static byte[] PreLoginResponse()
        {
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 };
        }

        /// <summary>
        /// The session's collation (SqlClient sends it with its string parameters), LOGINACK for TDS
        /// 7.4 and DONE.
        /// </summary>
        private static byte[] LoginResponse()
        {
            // After login, SQL Server also reports the database, language and packet size in
            // ENVCHANGE tokens; this sends only the collation.
            var output = new MemoryStream();
            var w = new BinaryWriter(output);
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + Collation.Length));
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
            var ack = new MemoryStream();
            var a = new BinaryWriter(ack);
            a.Write((byte)1);
            a.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(a, "SQL Server stand-in");
            a.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Write((byte)0xAD);
            w.Write((ushort)ack.Length);
            w.Write(ack.ToArray());
            w.Write(Done(0x0000, 0));
            return output.ToArray();
        }

        /// <summary>
        /// Runs an sp_executesql RPC: its first parameter is the statement, its second declares the
        /// parameters, and the rest are bound by name.
        /// </summary>
        private byte[] Execute(byte[] message)
        {
            var output = new MemoryStream();
            var w = new BinaryWriter(output);
            try
            {
                var r = new BinaryReader(new MemoryStream(message));
                r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
                // A procedure called by name, or any RPC other than sp_executesql, gets an error
                // here, whereas SQL Server runs it.
                if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != SpExecuteSql) throw new NotSupportedException("Only sp_executesql is served");
                r.ReadUInt16(); // option flags
                string statement = null;
                var parameters = new List<KeyValuePair<string, string>>();
                for (int i = 0; r.BaseStream.Position < r.BaseStream.Length; i++)
                {
                    string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    r.ReadByte(); // status flags
                    string value = ReadNVarChar(r);
                    // The second parameter, the declaration list, is skipped, so every value is
                    // bound as text whatever type it declares.
                    if (i == 0) statement = value;
                    else if (i > 1) parameters.Add(new KeyValuePair<string, string>(name, value));
                }
                using (var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = dataFile, FailIfMissing = true }.ToString()))
                using (var command = new SQLiteCommand(statement, connection))
                {
                    connection.Open();
                    foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                    using (var reader = command.ExecuteReader())
                    {
                        w.Write((byte)0x81);
                        w.Write((ushort)reader.FieldCount);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            w.Write(0u); // user type
                            w.Write((ushort)1); // nullable
                            w.Write((byte)0xE7);
                            w.Write((ushort)8000);
                            w.Write(Collation);
                            WriteBVarChar(w, reader.GetName(i));
                        }
                        long rows = 0;
                        for (; reader.Read(); rows++)
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                object value = reader.GetValue(i);
                                if (value is DBNull) { w.Write((ushort)0xFFFF); continue; }
                                var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                                w.Write((ushort)bytes.Length);
                                w.Write(bytes);
                            }
                        }
                        w.Write(Done(0x0010, rows));
                    }
                }
            }
            catch (Exception ex)
            {
                output.SetLength(0);
                var error = new MemoryStream();
                var e = new BinaryWriter(error);
                // Every failure gets number 50000 and class 16, whereas SQL Server gives each
                // error its own number and severity.
                e.Write(50000); // number
                e.Write((byte)1); // state
                e.Write((byte)16); // class
                var text = Encoding.Unicode.GetBytes(ex.Message);
                e.Write((ushort)(text.Length / 2));
                e.Write(text);
                WriteBVarChar(e, "SQL Server stand-in");
                WriteBVarChar(e, "");
                e.Write(1); // line
                w.Write((byte)0xAA);
                w.Write((ushort)error.Length);
                w.Write(error.ToArray());
                w.Write(Done(0x0002, 0));
            }
            return output.ToArray();
        }

        /// <summary>
        /// Reads an NVARCHAR parameter: a length-prefixed value, or a chunked one for nvarchar(max).
        /// </summary>
        private static string ReadNVarChar(BinaryReader r)
        {
            byte type = r.ReadByte();
            // Only NVARCHAR parameters are read. An int or DateTime value added with AddWithValue
            // goes out as its own TDS type, which SQL Server accepts but this throws on.
            if (type != 0xE7) throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not served");
            ushort maxLength = r.ReadUInt16();
            r.ReadBytes(Collation.Length);
            if (maxLength != 0xFFFF)
            {
                ushort length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var value = new MemoryStream();
            for (uint chunk; (chunk = r.ReadUInt32()) != 0;)
                value.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
            return Encoding.Unicode.GetString(value.ToArray());
        }

        private static byte[] Done(ushort status, long rows)
        {
            var done = new byte[13];
            done[0] = 0xFD;
            BitConverter.GetBytes(status).CopyTo(done, 1);
            BitConverter.GetBytes(rows).CopyTo(done, 5);
            return done;
        }

        private static void WriteBVarChar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
