/*
 * Supplies open SQL Server connections through the generic pool. Its single shared instance opens
 * each connection as it creates it, treats any connection not in the Closed state as reusable, and
 * closes connections when the pool expires them. Callers borrow a connection with BorrowDBConn and
 * must hand each one back with ReturnDBConn so that it becomes idle again.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace objectPool
{
    /// <summary>
    /// 数据库连接池单例
    /// </summary>
    class DBConn : objectPool<SqlConnection>
    {
        private DBConn()
        {
        }
        //饿汉单例
        public static readonly DBConn Instance = new DBConn();

        //连接字符串
        private static string strConnStr = @"Data Source=dbserver.example;Initial Catalog=AdventureWorks;Persist Security Info=True;User ID=sa;Password=<password>";
        /// <summary>
        /// The setter changes the static string, so it affects only connections created afterwards;
        /// connections already in the pool keep the string they were opened with.
        /// </summary>
        public string StrConnStr
        {
            get { return strConnStr; }
            set { strConnStr = value; }
        }

        /// <summary>
        /// 创建数据库连接
        /// </summary>
        /// <returns>连接</returns>
        protected override SqlConnection Create()
        {
            // Because Open runs here, a connection failure surfaces as an exception from
            // BorrowDBConn, and nothing is added to the pool.
            SqlConnection conn = new SqlConnection(strConnStr);
            //打开连接
            conn.Open();
            return conn;
        }
        /// <summary>
        /// 验证数据库连接的可用性
        /// </summary>
        /// <param name="t">数据库连接</param>
        /// <returns>可用true/不可用false</returns>
        protected override bool Validate(SqlConnection t)
        {
            try
            {
                // Every state except Closed counts as usable, including Broken; only Closed
                // connections are rejected, and the pool then expires them.
                return !t.State.Equals(ConnectionState.Closed);
            }
            catch (SqlException ex)
            {
                //do nothing
                return false;
            }
        }
        /// <summary>
        /// 失效数据库连接
        /// </summary>
        /// <param name="t">数据库连接</param>
        protected override void Expire(SqlConnection t)
        {
            try
            {
                t.Close();
            }
            catch (SqlException ex)
            {
                //do nothing
            }
        }
        /// <summary>
        /// 请求数据库连接
        /// </summary>
        /// <returns>可用连接</returns>
        public SqlConnection BorrowDBConn()
        {
            try
            {
                return GetObjectFromPool();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 返回数据库连接
        /// </summary>
        /// <param name="conn">数据库连接</param>
        public void ReturnDBConn(SqlConnection conn)
        {
            ReturnObjectToPool(conn);
        }
    }
}
