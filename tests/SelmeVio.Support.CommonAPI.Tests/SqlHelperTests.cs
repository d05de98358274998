/*
 * Runs SqlHelper against a local server on its own port. The constructor seeds that server with an
 * Items table, the AddItem and FindItems procedures, and rows 1 and 2. The tests cover plain and
 * encrypted connection strings, including ones read from appSettings, the failure value and error
 * text of each Exec method, stored procedures, readers, transactions and closing. xUnit makes a
 * new instance, and so a new server and seed, for each test.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using SelmeVio.Support.CommonAPI;
using SqlServerStandIn;
using Xunit;

namespace SelmeVio.Support.CommonAPI.Tests
{
    public class SqlHelperTests : IDisposable
    {
        private readonly StandInServer m_Server = new StandInServer(0);
        private readonly string m_Connection;

        public SqlHelperTests()
        {
            this.m_Server.Start();
            this.m_Connection = "Data Source=127.0.0.1," + this.m_Server.Port + ";Initial Catalog=standin;User ID=sa;Password=standin;";
            // false means the string is used as it is, while the constructor given true takes a
            // ciphertext from DecryptHelper.Encrypt.
            SqlHelper setup = new SqlHelper(this.m_Connection, false);
            Assert.True(setup.ExecSqlForResult("CREATE TABLE Items (Id INT, Name NVARCHAR(50))"));
            Assert.True(setup.ExecSqlForResult("CREATE PROCEDURE AddItem @Id INT, @Name NVARCHAR(50) AS INSERT INTO Items (Id, Name) VALUES (@Id, @Name)"));
            Assert.True(setup.ExecSqlForResult("CREATE PROCEDURE FindItems @MinId INT AS SELECT Id, Name FROM Items WHERE Id >= @MinId ORDER BY Id"));
            Assert.Equal(1, setup.ExecProcedureForCount("AddItem", Item(1, "one")));
            Assert.Equal(1, setup.ExecProcedureForCount("AddItem", Item(2, "two")));
            setup.Close();
        }

        public void Dispose()
        {
            this.m_Server.Stop();
        }

        private static SqlParameter[] Item(int id, string name)
        {
            return new SqlParameter[] { new SqlParameter("@Id", id), new SqlParameter("@Name", name) };
        }

        [Fact]
        public void QueriesRunOnEachConstructorsConnection()
        {
            // The parameterless constructor reads the Connection key and the string constructor
            // takes a key name such as Named. Both values are decrypted with DecryptKey.
            string encrypted = DecryptHelper.Encrypt(this.m_Connection, "KEY12345");
            string config = Path.GetTempFileName();
            File.WriteAllText(config, "<configuration><appSettings><add key=\"DecryptKey\" value=\"KEY12345\" />"
                + "<add key=\"Connection\" value=\"" + encrypted + "\" /><add key=\"Named\" value=\"" + encrypted + "\" />"
                + "</appSettings></configuration>");
            // RunQueries sees this file as its config only inside the new domain, and the file is
            // deleted once that domain has been unloaded.
            TestDomain.Run(config, RunQueries);
            File.Delete(config);
            Assert.Equal("one", new SqlHelper(DecryptHelper.Encrypt(this.m_Connection), true).ExecSqlForScalar("SELECT Name FROM Items WHERE Id = 1"));
        }

        private static void RunQueries()
        {
            SqlHelper helper = new SqlHelper();
            // The UPDATE touches both seeded rows, so the count is 2.
            Assert.Equal(2, helper.ExecSqlForCount("UPDATE Items SET Name = Name"));
            Assert.True(helper.ExecSqlForResult("DELETE FROM Items WHERE Id IS NULL"));
            DataSet set = helper.ExecSqlForDataSet("SELECT Id, Name FROM Items ORDER BY Id");
            Assert.Equal("two", set.Tables[0].Rows[1]["Name"]);
            Assert.Equal(1, helper.ExecSqlForDataRow("SELECT Id, Name FROM Items ORDER BY Id")["Id"]);
            helper.Close();
            Assert.Equal(2, new SqlHelper("Named").ExecSqlForScalar("SELECT COUNT(*) FROM Items"));
        }

        [Fact]
        public void FailingStatementsReportWhy()
        {
            SqlHelper helper = new SqlHelper(this.m_Connection, false);
            // On a failed statement each Exec method returns a marker instead of throwing: false,
            // -999 or null. GetLastErrorMsg then holds the server's message.
            Assert.False(helper.ExecSqlForResult("SELEC 1"));
            Assert.Contains("syntax error", helper.GetLastErrorMsg());
            Assert.Equal(-999, helper.ExecSqlForCount("DELETE FROM Missing"));
            Assert.Contains("no such table", helper.GetLastErrorMsg());
            Assert.Null(helper.ExecSqlForDataSet("SELECT Missing FROM Items"));
            Assert.Null(helper.ExecSqlForDataRow("SELECT Missing FROM Items"));
            Assert.Null(helper.ExecSqlForScalar("SELECT Missing FROM Items"));
            Assert.Contains("no such column", helper.GetLastErrorMsg());
            helper.Close();
        }

        [Fact]
        public void ConnectionToNothingFails()
        {
            // Nothing listens on port 1, and Connect Timeout=2 keeps the wait short.
            SqlHelper helper = new SqlHelper("Data Source=127.0.0.1,1;User ID=sa;Password=standin;Connect Timeout=2;", false);
            // Unlike a failed statement, a failed connection throws, though GetLastErrorMsg is
            // still set and starts with a fixed prefix.
            Assert.Throws<InvalidOperationException>(() => helper.ExecSqlForScalar("SELECT 1"));
            Assert.StartsWith("数据库连接出现异常", helper.GetLastErrorMsg());
        }

        [Fact]
        public void StoredProceduresReturnSetsAndReaders()
        {
            SqlHelper helper = new SqlHelper(this.m_Connection, false);
            Assert.Equal(1, helper.ExecProcedureForCount("AddItem", Item(3, "three")));
            // With row 3 added, FindItems with @MinId 2 returns rows 2 and 3.
            DataSet set = helper.ExecProcedureForDataSet("FindItems", new SqlParameter[] { new SqlParameter("@MinId", 2) });
            Assert.Equal(2, set.Tables[0].Rows.Count);
            SqlDataReader reader = helper.ExecProcedureForDataReader("FindItems", new SqlParameter[] { new SqlParameter("@MinId", 3) });
            Assert.True(reader.Read());
            Assert.Equal("three", reader.GetString(1));
            Assert.False(reader.Read());
            // CloseReader takes the reader by ref and leaves it closed rather than null, as
            // IsClosed shows.
            helper.CloseReader(ref reader);
            Assert.True(reader.IsClosed);
            // A missing procedure gives -1 from ExecProcedureForCount, not the -999 that
            // ExecSqlForCount returns.
            Assert.Equal(-1, helper.ExecProcedureForCount("Missing", null));
            Assert.Null(helper.ExecProcedureForDataSet("Missing", null));
            Assert.Contains("Could not find stored procedure 'Missing'", helper.GetLastErrorMsg());
            helper.Close();
        }

        /// <summary>
        /// Subclass used to call BeginTrans, CommitTrans, RollbackTrans and GetConnectionState from
        /// inside a SqlHelper.
        /// </summary>
        private class TransactionHelper : SqlHelper
        {
            public TransactionHelper(string connection) : base(connection, false)
            {
            }

            public bool DeleteAll(bool commit)
            {
                if (!this.BeginTrans())
                {
                    return false;
                }
                // A second BeginTrans while one is open must fail. DeleteAll reports success only
                // if that happened and the commit or rollback then succeeded.
                bool secondBegin = this.BeginTrans();
                // All three statements run inside the open transaction, so a rollback restores the
                // two seeded rows and a commit leaves none.
                this.ExecProcedureForCount("AddItem", Item(3, "three"));
                this.ExecProcedureForDataSet("FindItems", new SqlParameter[] { new SqlParameter("@MinId", 1) });
                this.ExecSqlForCount("DELETE FROM Items");
                return !secondBegin && (commit ? this.CommitTrans() : this.RollbackTrans());
            }

            public string State
            {
                get { return this.GetConnectionState(); }
            }
        }

        [Fact]
        public void TransactionsRollBackOrCommit()
        {
            TransactionHelper helper = new TransactionHelper(this.m_Connection);
            Assert.True(helper.DeleteAll(false));
            Assert.Equal(2, helper.ExecSqlForScalar("SELECT COUNT(*) FROM Items"));
            Assert.True(helper.DeleteAll(true));
            Assert.Equal(0, helper.ExecSqlForScalar("SELECT COUNT(*) FROM Items"));
            helper.Close();
        }

        [Fact]
        public void CloseReleasesTheConnectionOnce()
        {
            TransactionHelper helper = new TransactionHelper(this.m_Connection);
            // State is null before any statement, so the connection opens on first use, and it
            // reads OPEN after one.
            Assert.Equal("OPEN", helper.State == null ? null : (helper.ExecSqlForScalar("SELECT 1") != null ? helper.State : null));
            helper.Close();
            Assert.Null(helper.State);
            // A second Close must not throw.
            helper.Close();
        }
    }
}
