/*
 * Borrows one pooled connection, reads every row of an address query, and prints the first column
 * of each row with no separator between rows. It then returns the connection and waits for input.
 */
using System;

using System.Data.SqlClient;
using System.Timers;

namespace objectPool
{
    class Program
    {
        static void Main(string[] args)
        {

            var poolObj = DBConn.Instance;
            SqlConnection connection = poolObj.BorrowDBConn();
            string sql = @"SELECT AddressID, AddressLine1, AddressLine2, City, StateProvinceID, PostalCode, rowguid, ModifiedDate FROM Person.Address";
            SqlCommand cmd = new SqlCommand(sql, connection);
            try
            {
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Console.Write(reader[0]);
                    }
                }
            }
            finally
            {
                // Returning the connection in finally puts it back into the idle set even when the
                // query or the reading throws.
                poolObj.ReturnDBConn(connection);
            }
            Console.Read();
        }
    }
}
