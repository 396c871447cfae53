/*
 * These tests check the shared DBConn pool against a TdsServer that all tests in the class share.
 * Each test borrows and returns connections and checks reuse, replacement of closed connections, a
 * refused second return, use of a connection string changed later, and expiry of idle connections.
 * The expiry test reaches the pool's private objUnLocked table by reflection to age one entry.
 * Because the pool is one shared instance, each test returns what it borrows so the others find it
 * usable.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Threading;
using SqlServerStub;
using Xunit;

namespace objectPool.Tests
{
    public class PoolTests
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port, which is read back through Port to build the
        /// connection string.
        /// </summary>
        static readonly TdsServer server = new TdsServer(0);
        static readonly string connStr = ConnStr(server.Port);
        const string Sql = @"SELECT AddressID, AddressLine1, AddressLine2, City, StateProvinceID, PostalCode, rowguid, ModifiedDate FROM Person.Address";
        readonly DBConn pool = DBConn.Instance;

        public PoolTests()
        {
            // xUnit builds a new instance per test, so each test starts with the shared server's
            // string even after a test switches it.
            pool.StrConnStr = connStr;
        }

        static string ConnStr(int port)
        {
            return "Data Source=127.0.0.1," + port + ";Initial Catalog=AdventureWorks;User ID=sa;Password=<password>";
        }

        [Fact]
        public void MainPrintsEveryAddressId()
        {
            var output = new StringWriter();
            // An empty reader makes console reads in Main return at once instead of waiting for
            // input.
            Console.SetIn(new StringReader(""));
            Console.SetOut(output);
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            Assert.Equal("123", output.ToString());
            // Main closes its reader, so the connection it returned runs the next command.
            SqlConnection conn = pool.BorrowDBConn();
            new SqlCommand(Sql, conn).ExecuteReader().Close();
            pool.ReturnDBConn(conn);
        }

        [Fact]
        public void ReturnedConnectionIsBorrowedAgain()
        {
            SqlConnection conn = pool.BorrowDBConn();
            Assert.Equal(ConnectionState.Open, conn.State);
            using (SqlDataReader reader = new SqlCommand(Sql, conn).ExecuteReader())
            {
                Assert.True(reader.Read());
                // The server sends integer columns as 4-byte values, so the boxed value equals the
                // int 1.
                Assert.Equal(1, reader[0]);
            }
            pool.ReturnDBConn(conn);
            // Assert.Same shows that the pool hands back the returned object rather than opening a
            // new connection.
            Assert.Same(conn, pool.BorrowDBConn());
            pool.ReturnDBConn(conn);
        }

        [Fact]
        public void ClosedConnectionIsReplaced()
        {
            SqlConnection conn = pool.BorrowDBConn();
            pool.ReturnDBConn(conn);
            // The connection is closed while it sits idle in the pool, so the next borrow must
            // notice the state and open another one.
            conn.Close();
            SqlConnection next = pool.BorrowDBConn();
            Assert.NotSame(conn, next);
            Assert.Equal(ConnectionState.Open, next.State);
            pool.ReturnDBConn(next);
        }

        [Fact]
        public void ReturnIgnoresNullAndRefusesTwice()
        {
            SqlConnection conn = pool.BorrowDBConn();
            pool.ReturnDBConn(null);
            pool.ReturnDBConn(conn);
            Assert.Throws<ArgumentException>(() => pool.ReturnDBConn(conn));
        }

        [Fact]
        public void NewConnectionsUseTheStringSetLater()
        {
            SqlConnection held = pool.BorrowDBConn();
            // Starting and stopping a server yields a port with no listener, and Connect Timeout=2
            // keeps the failed open short.
            var stopped = new TdsServer(0);
            int port = stopped.Port;
            stopped.Stop();
            pool.StrConnStr = ConnStr(port) + ";Connect Timeout=2";
            Assert.Throws<SqlException>(() => pool.BorrowDBConn());
            pool.StrConnStr = connStr;
            // held was opened under the earlier string and is returned only after that string is
            // restored.
            pool.ReturnDBConn(held);
        }

        [Fact]
        public void TimerExpiresIdleConnection()
        {
            SqlConnection conn = pool.BorrowDBConn();
            SqlConnection fresh = pool.BorrowDBConn();
            pool.ReturnDBConn(conn);
            pool.ReturnDBConn(fresh);
            // Date conn's return back past the 60-second limit; fresh stays under it.
            var idle = (Hashtable)typeof(objectPool<SqlConnection>).GetField("objUnLocked", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            idle[conn] = DateTime.Now.AddSeconds(-61).Ticks;
            // The wait is capped so that a timer that never closes conn fails the test instead of
            // hanging it.
            DateTime end = DateTime.Now.AddSeconds(75);
            while (conn.State != ConnectionState.Closed && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(ConnectionState.Closed, conn.State);
            Assert.Equal(ConnectionState.Open, fresh.State);
            SqlConnection next = pool.BorrowDBConn();
            // fresh was returned only moments earlier, so it was not expired and is the connection
            // the pool hands out next.
            Assert.Same(fresh, next);
            pool.ReturnDBConn(next);
        }
    }
}
