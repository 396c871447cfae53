// Stand-in for SQL Server, for this project's runs and tests only: it speaks just enough TDS for
// System.Data.SqlClient and runs each SQL batch as it is on one shared in-memory SQLite database.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    /// <summary>
    /// Accepts loopback TCP clients, each served on its own thread, and answers prelogin, login and
    /// SQL batch messages by running every batch on one in-memory SQLite database seeded from a
    /// script. Batches therefore use SQLite's SQL dialect, not T-SQL.
    /// </summary>
    public class TdsServer
    {
        readonly TcpListener listener;
        readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public TdsServer(int port, string seedFile = null)
        {
            db.Open();
            var seed = db.CreateCommand();
            seed.CommandText = File.ReadAllText(seedFile ?? Path.Combine(AppContext.BaseDirectory, "AdventureWorks.sql"));
            seed.ExecuteNonQuery();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        static void Main(string[] args)
        {
            var server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 1433, args.Length > 1 ? args[1] : null);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream s = client.GetStream();
                    var head = new byte[8];
                    var message = new MemoryStream();
                    // A client that disconnects ends ReadExactly with EndOfStreamException, an IOException.
                    while (true)
                    {
                        s.ReadExactly(head);
                        var body = new byte[(head[2] << 8 | head[3]) - 8];
                        s.ReadExactly(body);
                        message.Write(body);
                        if ((head[1] & 1) == 0)
                        {
                            continue;
                        }
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply);
                        if (head[0] == 0x12)
                        {
                            w.Write(Convert.FromHexString("00000B00060100110001FF10000000000002"));
                        }
                        else if (head[0] == 0x10)
                        {
                            // A login gets the same fixed reply whatever user and password it
                            // carries, unlike SQL Server, which checks them.
                            w.Write(Convert.FromHexString("AD0A0001740000040010000000"));
                            Done(w, 0, 0, 0);
                        }
                        else if (head[0] == 1)
                        {
                            byte[] m = message.ToArray();
                            int skip = BitConverter.ToInt32(m, 0);
                            Batch(w, Encoding.Unicode.GetString(m, skip, m.Length - skip));
                        }
                        else
                        {
                            Done(w, 0x20, 0, 0);
                        }
                        Send(s, reply.ToArray());
                        message.SetLength(0);
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        void Batch(BinaryWriter w, string sql)
        {
            lock (db)
            {
                try
                {
                    var cmd = db.CreateCommand();
                    cmd.CommandText = sql;
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        bool more;
                        do
                        {
                            bool select = r.FieldCount > 0;
                            long rows = 0;
                            if (select)
                            {
                                w.Write((byte)0x81);
                                w.Write((short)r.FieldCount);
                                var ints = new bool[r.FieldCount];
                                for (int i = 0; i < r.FieldCount; i++)
                                {
                                    w.Write(0);
                                    w.Write((short)1);
                                    ints[i] = r.GetFieldType(i) == typeof(long);
                                    // Every column is described as either a 4-byte integer or
                                    // text, unlike SQL Server, which sends each column's own type.
                                    w.Write(Convert.FromHexString(ints[i] ? "2604" : "E7401F0904D00034"));
                                    w.Write((byte)r.GetName(i).Length);
                                    w.Write(Encoding.Unicode.GetBytes(r.GetName(i)));
                                }
                                for (; r.Read(); rows++)
                                {
                                    w.Write((byte)0xD1);
                                    for (int i = 0; i < r.FieldCount; i++)
                                    {
                                        bool isNull = r.IsDBNull(i);
                                        if (ints[i])
                                        {
                                            w.Write((byte)(isNull ? 0 : 4));
                                            if (!isNull)
                                            {
                                                w.Write(r.GetInt32(i));
                                            }
                                        }
                                        else
                                        {
                                            byte[] text = isNull ? new byte[0] : Encoding.Unicode.GetBytes(r.GetString(i));
                                            w.Write((ushort)(isNull ? 0xFFFF : text.Length));
                                            w.Write(text);
                                        }
                                    }
                                }
                            }
                            more = r.NextResult();
                            Done(w, more ? 0x11 : 0x10, select ? 0xC1 : 0, select ? rows : r.RecordsAffected);
                        }
                        while (more);
                    }
                }
                catch (SqliteException e)
                {
                    w.BaseStream.SetLength(0);
                    w.Write((byte)0xAA);
                    w.Write((short)(14 + 2 * e.Message.Length));
                    // Every SQLite failure is reported with error number 50000, not the number SQL
                    // Server would raise for that error.
                    w.Write(50000);
                    w.Write((short)0x1001);
                    w.Write((short)e.Message.Length);
                    w.Write(Encoding.Unicode.GetBytes(e.Message));
                    w.Write((short)0);
                    w.Write(1);
                    Done(w, 2, 0, 0);
                }
            }
        }

        static void Done(BinaryWriter w, int status, int command, long rows)
        {
            w.Write((byte)0xFD);
            w.Write((short)status);
            w.Write((short)command);
            w.Write(rows);
        }

        static void Send(Stream s, byte[] data)
        {
            int off = 0;
            do
            {
                int n = Math.Min(4088, data.Length - off);
                s.Write(new byte[] { 4, (byte)(off + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 });
                s.Write(data, off, n);
                off += n;
            }
            while (off < data.Length);
        }
    }
}
