/*
 * Creates a Users table and an AddUser procedure through SqlHelper, then calls the procedure twice
 * to add two rows. It reads the rows back ordered by Id and prints each as Id, a tab and Name.
 * Finally it logs how many rows were read and closes the helper.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SelmeVio.Support.CommonAPI;

namespace Example
{
    /// <summary>
    /// A calling program: stores two users through SqlHelper, prints them back and logs a line.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Entry point
        /// </summary>
        public static void Main(string[] args)
        {
            SqlHelper helper = new SqlHelper();
            helper.ExecSqlForResult("CREATE TABLE Users (Id INT, Name NVARCHAR(50))");
            helper.ExecSqlForResult("CREATE PROCEDURE AddUser @Id INT, @Name NVARCHAR(50) AS INSERT INTO Users (Id, Name) VALUES (@Id, @Name)");
            helper.ExecProcedureForCount("AddUser", new SqlParameter[] { new SqlParameter("@Id", 1), new SqlParameter("@Name", "Alice") });
            helper.ExecProcedureForCount("AddUser", new SqlParameter[] { new SqlParameter("@Id", 2), new SqlParameter("@Name", "Bob") });

            DataSet users = helper.ExecSqlForDataSet("SELECT Id, Name FROM Users ORDER BY Id");
            // A null DataSet is taken as a failed query: the helper's last error is printed, and
            // the program returns before it reads Tables[0].
            if (users == null)
            {
                Console.WriteLine(helper.GetLastErrorMsg());
                return;
            }
            foreach (DataRow row in users.Tables[0].Rows)
            {
                Console.WriteLine(row["Id"] + "\t" + row["Name"]);
            }
            TextLogHelper.ExecuteLog("Example read " + users.Tables[0].Rows.Count + " users.");
            helper.Close();
        }
    }
}
