/*
 * Runs SQL text and stored procedures against SQL Server through one SqlConnection held in m_Conn.
 * Its connection string comes either from an app setting decrypted with DecryptHelper or from the
 * caller. Each command asks GetConnection for an open connection, so m_Conn is opened on first use
 * and reopened when it is closed or broken. A transaction begun with BeginTrans is attached to
 * each later command on m_Conn until CommitTrans or RollbackTrans ends it. Most failures are
 * caught, written through SetLastErrorMsg and turned into return values such as false, -999, -1 or
 * null, and Close or Dispose releases m_Conn at the end.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

namespace SelmeVio.Support.CommonAPI
{
    /// <summary>
    /// 数据访问基础类(基于SQL2005数据库)
    /// </summary>
    public class SqlHelper : BBaseAPI
    {
        /// <summary>
        /// Holds the plain connection string after any decryption; an empty value opens nothing and
        /// fails at the first open.
        /// </summary>
        private string m_strConnection = "";              //连接字符
        /// <summary>
        /// The shared connection used by every command except ExecProcedureForDataReader; Dispose
        /// sets it to null.
        /// </summary>
        private SqlConnection m_Conn = null;                 //连接类
        /// <summary>
        /// Set by BeginTrans, and meaningful only while m_InTransaction is true.
        /// </summary>
        private SqlTransaction m_Trans = null;               //事务类
        /// <summary>
        /// True from a successful BeginTrans until a successful commit or rollback; each command
        /// checks it before attaching m_Trans.
        /// </summary>
        private bool m_InTransaction = false;                  //是否在事务中

        /// <summary>
        /// 链接字符串
        /// </summary>
        public string ConnectionStr
        {
            get { return this.m_strConnection; }
        }

        /// <summary>
        /// 构造函数：
        ///         使用默认 Key = Connection
        /// </summary>
        public SqlHelper()
        {
            this.m_strLastError = "实例化数据操作类！";
            // A missing "Connection" setting reaches Decrypt as null and yields an empty string.
            // Construction still succeeds, and the failure shows up when the connection is first
            // opened.
            this.m_strConnection = this.Decrypt(System.Configuration.ConfigurationSettings.AppSettings["Connection"]);
            this.m_Conn = new SqlConnection(this.m_strConnection);
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="keyValue">传入的连接字符串的Key值</param>
        public SqlHelper(string keyValue)
        {
            this.m_strLastError = "实例化数据操作类！";
            // Works like the default constructor, except that the caller chooses the app-setting
            // key.
            this.m_strConnection = this.Decrypt(System.Configuration.ConfigurationSettings.AppSettings[keyValue]);
            this.m_Conn = new SqlConnection(this.m_strConnection);
        }

        /// <summary>
        /// 构造函数
        /// 用于使用指定的数据库 不走系统全局配置
        /// </summary>
        public SqlHelper(string connStr, bool isDecrypt)
        {
            this.m_strLastError = "实例化数据操作类！";
            // Pass false for a plain connection string; true expects the hex output of
            // DecryptHelper.Encrypt.
            if (isDecrypt)
            {
                m_strConnection = this.Decrypt(connStr);
            }
            else
            {
                m_strConnection = connStr;
            }
            m_Conn = new SqlConnection(this.m_strConnection);
        }

        /// <summary>
        /// 解密方法
        /// </summary>
        /// <param name="sInput">解密字符</param>
        /// <returns>解密后的字符</returns>
        protected string Decrypt(string sInput)
        {
            // Uses the key of DecryptHelper.Encrypt(string), the DecryptKey app setting or the
            // built-in key; a value encrypted with another key makes decryption throw.
            return DecryptHelper.Decrypt(sInput);
        }


        #region 释放资源

        #region 使用protected的 Dispose 方法 - Dispose method of protected

        /// <summary>
        /// 使用protected的 Dispose 方法
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // 判断是否已经释放，用于防止两次释放
            if (this.m_IsDisposed)
            {
                return;
            }
            // Only an explicit call touches m_Conn; a finalizer pass goes straight on to the base
            // class.
            if (disposing) // 当用户调用时
            {
                try
                {
                    if (m_Conn != null)
                    {
                        // The connection is closed before it is disposed. A failure in either step
                        // is written to the last-error message, and m_Conn may then stay set.
                        if (m_Conn.State.ToString().ToUpper() == "OPEN")
                        {
                            m_Conn.Close();
                        }
                        m_Conn.Dispose();
                        m_Conn = null;
                    }
                }
                catch
                {
                    this.SetLastErrorMsg("释放资源系统发生异常！");
                }
            }
            // call base clase's dispose method
            base.Dispose(disposing);
            this.m_IsDisposed = true;
        }

        #endregion

        /// <summary>
        /// 手动释放资源
        /// </summary>
        public void Close()
        {
            // After Close, m_Conn is null, so each later GetConnection() call opens a new
            // connection that is not stored back into m_Conn.
            this.Dispose(true);
        }

        #endregion


        /// <summary>
        /// 析构函数
        /// </summary>
        ~SqlHelper()
        {
            // The finalizer passes false and leaves m_Conn alone, as it may already have been
            // finalized by then.
            this.Dispose(false);
        }

        #region 与数据库的连接操作 - DataBase Connection

        /// <summary>
        /// 获取一个连接对象
        /// </summary>
        /// <returns>SqlConnection</returns>
        protected SqlConnection GetConnection()
        {
            // The field is passed by value, so a new connection built inside is returned to the
            // caller but not assigned to m_Conn.
            return this.GetConnection(m_Conn);
        }

        /// <summary>
        /// 获取连接对象
        /// </summary>
        /// <param name="i_Conn">传入的连接对象</param>
        /// <returns>SqlConnection</returns>
        protected SqlConnection GetConnection(SqlConnection i_Conn)
        {
            // When there is no connection, a new one is built and opened; if that fails, null
            // comes back and the caller hands a null connection to its command.
            if (null == i_Conn)
            {
                try
                {
                    i_Conn = new SqlConnection(this.m_strConnection);
                    if (!this.OpenDB(i_Conn))
                    {
                        i_Conn = null;
                    }
                }
                catch (Exception ex)
                {
                    this.SetLastErrorMsg("数据库连接出现异常，请检查连接设置是否正确！【异常代码】" + ex.ToString());
                    return null;
                }
            }
            else
            {
                // A broken connection has to be closed before it can be opened again. Open or busy
                // connections are returned untouched.
                switch (i_Conn.State)
                {
                    case ConnectionState.Broken:
                        i_Conn.Close();
                        if (!this.OpenDB(i_Conn))
                        {
                            i_Conn = null;
                        }
                        break;
                    case ConnectionState.Closed:
                        if (!this.OpenDB(i_Conn))
                        {
                            i_Conn = null;
                        }
                        break;
                }
            }
            // Returns the object it was given, or null if an open failed.
            return i_Conn;

        }

        /// <summary>
        /// 获取连接状态
        /// </summary>
        /// <returns>连接状态</returns>
        protected string GetConnectionState()
        {
            // Returns the state name in upper case, for example "OPEN" or "CLOSED", or null once
            // m_Conn has been released.
            if (m_Conn == null)
            {
                return null;
            }
            return m_Conn.State.ToString().ToUpper();
        }


        /// <summary>
        /// 打开数据库连接
        /// </summary>
        /// <returns> true/fals </returns>
        protected bool OpenDB(SqlConnection i_Conn)
        {
            bool _IsOpen = false;

            if (null == i_Conn)
            {
                this.SetLastErrorMsg("数据库连接实例创建失败，建立数据库连接异常！");
                return _IsOpen;
            }

            // The state is compared as upper-case text; a connection that is already open counts
            // as success and is left open.
            if (i_Conn.State.ToString().ToUpper() != "OPEN")
            {
                try
                {
                    i_Conn.Open();
                    this.SetLastErrorMsg("数据库连接成功！");
                    _IsOpen = true;
                }
                catch (Exception ex)
                {
                    // Open failures, including one from an empty connection string, are caught
                    // here and reported as false, with the exception text in the last-error
                    // message.
                    this.SetLastErrorMsg("数据库连接出现异常，请检查连接设置是否正确！【异常代码】" + ex.ToString());
                    _IsOpen = false;
                }
            }
            else
            {
                _IsOpen = true;
                this.SetLastErrorMsg("数据库已经建立连接！");
            }
            return _IsOpen;
        }

        /// <summary>
        /// 关闭数据库连接
        /// </summary>
        protected void CloseDB()
        {
            try
            {
                // Closes m_Conn but keeps the object, so the next GetConnection call reopens it.
                if (m_Conn == null)
                {
                    return;
                }
                if (m_Conn.State.ToString().ToUpper() == "OPEN")
                {
                    m_Conn.Close();
                }
            }
            catch
            {
                this.SetLastErrorMsg("关闭数据库发生异常！");
            }
        }

        #endregion

        #region 事务操作 - Transaction

        /// <summary>
        /// 启动事务
        /// </summary>
        /// <returns> true/fales </returns>
        protected bool BeginTrans()
        {
            // Transactions do not nest: a second BeginTrans before a commit or rollback returns
            // false and leaves the first transaction running.
            if (m_InTransaction)
            {
                return false;
            }
            try
            {
                // GetConnection opens m_Conn first, as for every other command; a connection that
                // cannot be opened makes this return false.
                m_Trans = this.GetConnection().BeginTransaction();
                m_InTransaction = true;
                this.SetLastErrorMsg("事务已启动！");
                return true;
            }
            catch (Exception ex)
            {
                this.SetLastErrorMsg("启动事务出现异常！【异常代码】" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// 提交事务
        /// </summary>
        /// <returns> true/fales </returns>
        protected bool CommitTrans()
        {
            if (!m_InTransaction)
            {
                return false;
            }
            try
            {
                // If Commit throws, m_InTransaction is still true, so the rollback in the catch
                // block goes ahead.
                m_Trans.Commit();
                m_InTransaction = false;
                this.SetLastErrorMsg("事务已提交！");
                return true;
            }
            catch (Exception ex)
            {
                this.RollbackTrans();
                // Written after the rollback, so this message replaces the one RollbackTrans has
                // just set.
                this.SetLastErrorMsg("事务提交出现异常！【异常代码】" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// 回滚事务
        /// </summary>
        /// <returns> true/fales </returns>
        protected bool RollbackTrans()
        {
            if (!m_InTransaction)
            {
                return false;
            }
            try
            {
                // If the rollback throws, m_InTransaction stays true, and a later BeginTrans
                // returns false.
                m_Trans.Rollback();
                m_InTransaction = false;
                this.SetLastErrorMsg("事务已回滚！");
                return true;
            }
            catch (Exception ex)
            {
                this.SetLastErrorMsg("事务回滚出现异常！【异常代码】" + ex.ToString());
                return false;
            }
        }
        #endregion

        #region 执行查询 - Query

        /// <summary>
        /// 执行 不返回受影响的行数 sql命令
        /// </summary>
        /// <param name="strQuery">sql语句</param>
        /// <returns>true/fales</returns>
        public bool ExecSqlForResult(string strQuery)
        {
            // The query methods share one pattern: take the open m_Conn, attach m_Trans if a
            // transaction is running, run the command, and turn a SqlException into a status
            // value. Other exception types reach the caller.
            using (SqlCommand s_command = new SqlCommand())
            {

                s_command.Connection = this.GetConnection();
                s_command.CommandText = strQuery;

                if (m_InTransaction)
                {
                    s_command.Transaction = m_Trans;
                }
                try
                {
                    // Returns true whatever the row count, so an UPDATE that matches no rows still
                    // returns true.
                    s_command.ExecuteNonQuery();
                    this.SetLastErrorMsg("执行 SQL 命令成功！");
                    return true;
                }
                catch (SqlException ex)
                {
                    this.SetLastErrorMsg("执行 SQL 命令系统出现异常！【异常代码】" + ex.ToString());
                    return false;
                }
            }
        }

        /// <summary>
        /// 执行 返回受影响的行数 sql命令
        /// </summary>
        /// <param name="strQuery">sql语句</param>
        /// <returns>影响行数</returns>
        public int ExecSqlForCount(string strQuery)
        {
            using (SqlCommand s_command = new SqlCommand())
            {

                s_command.Connection = this.GetConnection();
                s_command.CommandText = strQuery;

                if (m_InTransaction)
                {
                    s_command.Transaction = m_Trans;

                }
                try
                {
                    // ExecuteNonQuery gives -1 for statements that report no row count, such as a
                    // SELECT, so -1 here is distinct from the -999 error value.
                    int ret = s_command.ExecuteNonQuery();
                    this.SetLastErrorMsg("执行 SQL 命令成功！");
                    return ret;
                }
                catch (SqlException ex)
                {
                    this.SetLastErrorMsg("执行 SQL 命令系统出现异常！【异常代码】" + ex.ToString());
                    return -999;
                }
            }
        }

        /// <summary>
        /// 返回数据集DataSet
        /// </summary>
        /// <param name="strQuery">sql语句</param>
        /// <returns>DataSet</returns>
        public DataSet ExecSqlForDataSet(string strQuery)
        {
            using (SqlCommand s_command = new SqlCommand())
            {
                using (SqlDataAdapter s_adapter = new SqlDataAdapter())
                {
                    try
                    {
                        s_command.Connection = this.GetConnection();
                        if (m_InTransaction)
                        {
                            s_command.Transaction = m_Trans;
                        }
                        // The DataSet passes through Dispose as it is returned;
                        // ExecSqlForDataTable and ExecSqlForDataRow still read its tables
                        // afterwards.
                        using (DataSet s_dataSet = new DataSet())
                        {
                            s_command.CommandText = strQuery;
                            s_adapter.SelectCommand = s_command;
                            // The connection is already open, so Fill leaves it open; it adds one
                            // table for each result set.
                            s_adapter.Fill(s_dataSet);
                            this.SetLastErrorMsg("执行 SQL 查询语句完毕！");
                            return s_dataSet;
                        }
                    }
                    catch (SqlException ex)
                    {
                        this.SetLastErrorMsg("执行 SQL 查询出现异常！【异常代码】" + ex.ToString());
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// 返回数据集table
        /// </summary>
        /// <param name="strQuery">sql语句</param>
        /// <param name="strTableName">表名</param>
        /// <returns>table</returns>
        internal DataTable ExecSqlForDataTable(String strQuery, string strTableName)
        {
            using (DataSet s_dataSet = this.ExecSqlForDataSet(strQuery))
            {
                if (s_dataSet != null)
                {
                    // A query that returns no result set leaves Tables empty, and this index then
                    // throws. The table is renamed, for example to "Default" by the one-argument
                    // overload.
                    DataTable s_dataTable = s_dataSet.Tables[0];
                    s_dataTable.TableName = strTableName;
                    return s_dataTable;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// 返回数据集table
        /// </summary>
        /// <param name="strQuery">sql语句</param>
        /// <returns>table</returns>
        internal DataTable ExecSqlForDataTable(String strQuery)
        {
            return this.ExecSqlForDataTable(strQuery, "Default");
        }

        /// <summary>
        /// 返回DataRow对象
        /// </summary>
        /// <param name="strQuery">sql语句</param>
        /// <returns>DataRow</returns>
        public DataRow ExecSqlForDataRow(string strQuery)
        {
            using (DataSet s_dataSet = this.ExecSqlForDataSet(strQuery))
            {
                // The checks run in order, so no index is read on a null set, a set with no tables
                // or a table with no rows; any rows after the first are ignored.
                if ((s_dataSet != null) && (s_dataSet.Tables.Count > 0) && (s_dataSet.Tables[0].Rows.Count > 0))
                {
                    return s_dataSet.Tables[0].Rows[0];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// 返回SqlDataReader
        /// </summary>
        /// <param name="strQuery">sql语句</param>
        /// <returns>SqlDataReader</returns>
        internal SqlDataReader ExecSqlForReader(string strQuery)
        {
            using (SqlCommand s_command = new SqlCommand())
            {
                try
                {
                    s_command.CommandText = strQuery;
                    s_command.Connection = this.GetConnection();
                    if (m_InTransaction)
                    {
                        s_command.Transaction = m_Trans;
                    }
                    // The reader runs on the shared m_Conn without CloseConnection, so closing it
                    // leaves the connection open. It must be closed, for example with CloseReader,
                    // before another command uses m_Conn.
                    SqlDataReader s_dataReader = s_command.ExecuteReader();
                    this.SetLastErrorMsg("执行查询语句完毕！");
                    return s_dataReader;
                }
                catch (SqlException ex)
                {
                    this.SetLastErrorMsg("执行查询语句出现异常！【异常代码】" + ex.ToString());
                    return null;
                }
            }
        }

        /// <summary>
        /// 返回单个数据（scalar） 此数据返回表中第一条首行数据（简称首行数据单元）
        /// </summary>
        /// <param name="strQuery">sql语句</param>
        /// <returns>首行数据单元</returns>
        public object ExecSqlForScalar(string strQuery)
        {
            using (SqlCommand s_command = new SqlCommand())
            {
                try
                {
                    s_command.CommandText = strQuery;
                    s_command.Connection = this.GetConnection();
                    if (m_InTransaction)
                    {
                        s_command.Transaction = m_Trans;
                    }
                    // Returns the first column of the first row. No rows gives null, the same
                    // value a failure returns, and a database NULL gives DBNull.Value. No success
                    // message is written.
                    return s_command.ExecuteScalar();
                }
                catch (SqlException ex)
                {
                    this.SetLastErrorMsg("执行查询语句出现异常！【异常代码】" + ex.ToString());
                    return null;
                }
            }
        }

        /// <summary>
        /// 关闭只读阅读器
        /// </summary>
        /// <param name="reader">只读阅读器</param>
        public void CloseReader(ref SqlDataReader reader)
        {
            try
            {
                // A null reader throws inside the try, and the exception is ignored; the ref
                // argument is left unchanged.
                if (!reader.IsClosed)
                {
                    reader.Close();
                }
            }
            catch
            {
                // do nothing;
            }
        }
        #endregion

        //
        // 执行存储过程 - EXEC Procedure
        //

        /// <summary>
        ///  执行存储过程(返回影响的行数)
        /// </summary>
        /// <param name="procedureName">存储过程名称</param>
        /// <param name="parameters">参数集合</param>
        /// <returns> -1/int </returns>
        public virtual int ExecProcedureForCount(string procedureName, SqlParameter[] parameters)
        {
            // Like the query commands, procedure calls on m_Conn carry the transaction started by
            // BeginTrans.
            using (SqlCommand s_command = new SqlCommand(procedureName, this.GetConnection()))
            {
                // procedureName is the bare name of the procedure, and the parameters are added as
                // given, with their own directions and values.
                s_command.CommandType = CommandType.StoredProcedure;
                if (m_InTransaction)
                {
                    s_command.Transaction = m_Trans;
                }
                if (parameters != null)
                {
                    foreach (SqlParameter parameter in parameters)
                    {
                        s_command.Parameters.Add(parameter);
                    }
                }
                try
                {
                    int ret = s_command.ExecuteNonQuery();
                    this.SetLastErrorMsg("执行 SQL 命令成功！");
                    // With SET NOCOUNT ON the count is -1; it is reported as 0 so that -1 can mean
                    // failure in this method.
                    return ret == -1 ? 0 : ret;
                }
                catch (SqlException ex)
                {
                    this.SetLastErrorMsg("执行 SQL 命令系统出现异常！【异常代码】" + ex.ToString());
                    return -1;
                }
                finally
                {
                    // Detaches the parameters, since a SqlParameter can belong to only one
                    // command's collection at a time; the caller can then reuse the same array.
                    s_command.Parameters.Clear();
                }
            }
        }

        /// <summary>
        ///  执行存储过程(返回结果集)
        /// </summary>
        /// <param name="procedureName">存储过程名称</param>
        /// <param name="parameters">参数集合</param>
        /// <returns> DataSet </returns>
        public virtual DataSet ExecProcedureForDataSet(string procedureName, SqlParameter[] parameters)
        {
            using (SqlCommand s_command = new SqlCommand(procedureName, this.GetConnection()))
            {
                using (SqlDataAdapter s_adapter = new SqlDataAdapter())
                {
                    s_command.CommandType = CommandType.StoredProcedure;
                    if (m_InTransaction)
                    {
                        s_command.Transaction = m_Trans;
                    }
                    s_adapter.SelectCommand = s_command;
                    if (parameters != null)
                    {
                        s_adapter.SelectCommand.Parameters.Clear();
                        foreach (SqlParameter parameter in parameters)
                        {
                            s_adapter.SelectCommand.Parameters.Add(parameter);
                        }
                    }
                    DataSet s_dataSet = new DataSet();
                    try
                    {
                        // Fill adds one table for each result set the procedure returns.
                        s_adapter.Fill(s_dataSet);
                        this.SetLastErrorMsg("执行 SQL 查询语句完毕！");
                        return s_dataSet;
                    }
                    catch (SqlException ex)
                    {
                        this.SetLastErrorMsg("执行 SQL 查询出现异常！【异常代码】" + ex.ToString());
                        return null;
                    }
                    finally
                    {
                        // The set is disposed in finally even on success, so the caller receives
                        // an object that has already passed through Dispose.
                        if (s_dataSet != null)
                        {
                            s_dataSet.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 执行带存储过程参数的存储过程（返回只读值）
        /// </summary>
        /// <param name="procedureName">存储过程名</param>
        /// <param name="parameters">数据集合</param>
        /// <returns>SqlDataReader</returns>
        public virtual SqlDataReader ExecProcedureForDataReader(string procedureName, SqlParameter[] parameters)
        {
            // GetConnection(null) opens a dedicated connection, so this reader does not use m_Conn
            // and never joins the current transaction.
            using (SqlCommand s_command = new SqlCommand(procedureName, this.GetConnection(null)))
            {
                s_command.CommandType = CommandType.StoredProcedure;
                s_command.Parameters.Clear();
                if (parameters != null)
                {
                    foreach (SqlParameter parameter in parameters)
                    {
                        s_command.Parameters.Add(parameter);
                    }
                }
                try
                {
                    // CloseConnection ties that connection to the reader, so closing the reader,
                    // for example through CloseReader, also closes the connection.
                    SqlDataReader s_dataReader = s_command.ExecuteReader(CommandBehavior.CloseConnection);
                    this.SetLastErrorMsg("执行 SQL 查询语句完毕！");
                    return s_dataReader;
                }
                catch (SqlException ex)
                {
                    this.SetLastErrorMsg("执行 SQL 查询出现异常！【异常代码】" + ex.ToString());
                    return null;
                }
            }
        }
    }
}
