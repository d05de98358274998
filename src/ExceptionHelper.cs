using System;
using System.Data;
using System.Threading;
using System.Data.SqlClient;
using System.IO;

namespace SelmeVio.Support.CommonAPI
{
    /// <summary>
    /// the component for Exception
    /// </summary>
    public class ExceptionHelper : IDisposable
    {
        /// <summary>
        /// The rules file in the application base directory, where the build copies it, whatever
        /// the current working directory.
        /// </summary>
        private static readonly string m_xmlWarning = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DicWarningExceptions.xml");

        /// <summary>
        /// Static, so shared by all instances even though the accessors are instance methods.
        /// </summary>
        private static string m_strLastError;

        /// <summary>
        /// delegate execute log method
        /// </summary>
        public delegate void DelegateExecuteLog(string sMsg);

        /// <summary>
        /// class constructor
        /// </summary>
        public ExceptionHelper()
        {
            // The delegate field is static, so every constructor call replaces the log target for
            // all instances.
            _delegateExecuteLog = new DelegateExecuteLog(ExecuteLog);
        }

        /// <summary>
        /// class constructor
        /// </summary>
        public ExceptionHelper(DelegateExecuteLog delegateExecuteLog)
        {
            _delegateExecuteLog = delegateExecuteLog;
        }

        /// <summary>
        /// set the last error infomation
        /// </summary>
        protected void SetLastErrorMsg(string errMsg)
        {
            int i_Pos = errMsg.IndexOf("【");
            if (i_Pos > 0)
            {
                m_strLastError = errMsg.Substring(0, i_Pos);
                return;
            }
            m_strLastError = errMsg;
        }


        /// <summary>
        /// return the last error infomation
        /// </summary>
        public string GetLastErrorMsg()
        {
            return m_strLastError;
        }


        /// <summary>
        /// record the exception in file as log
        /// </summary>
        /// <param name="logMessage">exception infomation</param>
        protected void ExecuteLog(string logMessage)
        {
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\log"))
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\log");

            Console.WriteLine(logMessage);

            // Locks only this instance, so two instances can append to the same daily file at
            // once.
            lock (this)
            {
                // One file per local day, named yyyyMMdd.txt under the log folder.
                StreamWriter swSrc = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + "\\log\\" + DateTime.Now.Date.ToString("yyyyMMdd") + ".txt");
                swSrc.Write("Log Entry : ");
                swSrc.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
                swSrc.WriteLine("  :{0}", logMessage);
                swSrc.WriteLine("-------------------------------------------------------");
                swSrc.Flush();
                swSrc.Close();
            }
        }

        /// <summary>
        /// Dataset hold the warning exceptions
        /// </summary>
        private static DataSet _dsException = null;
        /// <summary>
        /// read the warning exceptions dataset from xml file
        /// </summary>
        protected void GetWarningExceptions()
        {
            // Loaded once per process; later edits to the XML are not reread until Dispose clears
            // the set.
            if (_dsException != null)
                return;
            if (File.Exists(m_xmlWarning))
            {
                _dsException = new DataSet();
                _dsException.ReadXml(m_xmlWarning);
            }
        }

        /// <summary>
        /// write the warning exceptions dataset to xml file
        /// </summary>
        protected void SetWarningExceptions()
        {
            _dsException.WriteXml(m_xmlWarning);
        }

        /// <summary>
        /// custom exception
        /// </summary>
        public class WarningException : Exception
        {
        }

        /// <summary>
        /// custom exception
        /// </summary>
        public class SeriousException : Exception
        {
        }

        /// <summary>
        /// static execute log method
        /// </summary>
        private static DelegateExecuteLog _delegateExecuteLog;

        /// <summary>
        /// catch the warning exceptions
        /// </summary>
        /// <param name="exInput">exception object</param>
        public void CatchWarningExceptions(Exception exInput)
        {
            GetWarningExceptions();
            if (_dsException == null)
                return;

            foreach (DataRow dr in _dsException.Tables[0].Rows)
            {
                // A rule matches when the exception type's full name ends with '.' plus the Class
                // column and IsOpen is "1"; only the first matching row is used.
                if (dr["IsOpen"].ToString() == "1" && exInput.GetType().ToString().EndsWith("." + dr["Class"].ToString()))
                {
                    // A SqlException rule applies only to serious errors (Class 20 or above);
                    // lesser ones stop the search without counting.
                    if (dr["Class"].ToString().ToUpper() == "SqlException".ToUpper() && !IsCatchSeriousSqlException(exInput))
                        break;
                    int iOccursCounter = Convert.ToInt32(dr["OccursCounter"]) + 1;
                    int iWarningNumber = Convert.ToInt32(dr["WarningNumber"]);
                    int iCatchPolicy = Convert.ToInt32(dr["CatchPolicy"]);
                    double dExceptionInterval = Convert.ToDouble(dr["ExceptionInterval"]);

                    // The counter is written back to the XML file on every match, so counts
                    // survive restarts.
                    dr["OccursCounter"] = iOccursCounter;
                    SetWarningExceptions();
                    _delegateExecuteLog(exInput.ToString() + ":" + exInput.Message);

                    // Interval columns are in seconds, e.g. 1.5 sleeps 1500 ms on the calling
                    // thread.
                    if (dExceptionInterval > 0)
                        Thread.Sleep(Convert.ToInt32(Math.Floor(dExceptionInterval * 1000)));

                    // A warning is raised only on every WarningNumber-th occurrence, e.g. 3 gives
                    // warnings at 3, 6, 9; a WarningNumber of 0 throws DivideByZeroException.
                    if (iOccursCounter % iWarningNumber != 0)
                        break;

                    BeginCatchPolicy(exInput, iCatchPolicy);

                    _delegateExecuteLog(dr["WarningMessage"].ToString() + "\r\n" + dr["Name"].ToString() + "引发" + iOccursCounter + "次!");
                    EndCatchPolicy(exInput, iCatchPolicy);
                    double dWarningInterval = Convert.ToDouble(dr["WarningInterval"]);
                    if (dWarningInterval > 0)
                        Thread.Sleep(Convert.ToInt32(Math.Floor(dWarningInterval * 1000)));
                    break;
                }
            }
        }

        /// <summary>
        /// begin to catch the warning exceptions
        /// </summary>
        /// <param name="exInput">exception object</param>
        /// <param name="policy">catch policy</param>
        protected void BeginCatchPolicy(Exception exInput, int policy)
        {
        }

        /// <summary>
        /// end to catch the warning exceptions
        /// </summary>
        /// <param name="exInput">exception object</param>
        /// <param name="policy">catch policy</param>
        protected void EndCatchPolicy(Exception exInput, int policy)
        {
            // Policy 1 and 3 rethrow the input when it is of that nested type, else throw a new one.
            if (policy == 1)
            {
                WarningException ex = exInput as WarningException ?? new WarningException();
                throw ex;
            }
            if (policy == 3)
            {
                SeriousException ex = exInput as SeriousException ?? new SeriousException();
                throw ex;
            }
        }

        /// <summary>
        /// if the exception object is serious SqlException
        /// </summary>
        /// <param name="exInput">exception object</param>
        /// <returns>true=serious SqlException</returns>
        protected bool IsCatchSeriousSqlException(Exception exInput)
        {
            // Class 20 and above are the SQL Server severities that end the connection.
            if (exInput is SqlException)
                if (((SqlException)exInput).Class >= 20)
                    return true;
            return false;
        }
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Clears the static set for every instance, forcing a reload from the file on next
            // use.
            if (_dsException != null)
                _dsException.Dispose();
            _dsException = null;
        }
    }

}
