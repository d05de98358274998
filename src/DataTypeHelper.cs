/*
 * Converts between DateTime values and Unix seconds counted from UnixEpoch, measures the gap
 * between two times, rewrites a MySQL ODBC style connection string into key=value pairs for a
 * MySQL client driver, and truncates strings. The time helpers work on raw tick counts, and only
 * ToUTCUnixTime and FromUnixTimeToLocalTime shift between local time and UTC. The
 * connection-string parser splits both of its input strings into one map with lower-cased keys. It
 * then walks a fixed translation table to build the output.
 */
using System;
using System.Collections.Generic;


namespace SelmeVio.Support.CommonAPI
{
    /// <summary>
    /// 数据类型转换辅助类
    /// </summary>
    public class DataTypeHelper
    {
        #region UNIX 时间转换

        /// <summary>
        /// Unix时间
        /// </summary>
        public static readonly DateTime UnixEpochDateTime =
            new DateTime(DataTypeHelper.UnixEpoch);

        /// <summary>
        /// Unix起始时间
        /// </summary>
        public const long UnixEpoch = 621355968000000000L;  // 1970-01-01 0:00:00 的 Ticks

        /// <summary>
        /// 一毫秒代表的tick数(tick：100纳秒)
        /// </summary>
        public const long TicksPerMs = 1000 * 10;

        /// <summary>
        /// 将时间转换为UTC Unix时间
        /// </summary>
        /// <param name="dateTime">本地时间</param>
        /// <returns>Unix时间</returns>
        public static long ToUTCUnixTime(DateTime dateTime)
        {
            // ToUniversalTime treats a Kind of Local or Unspecified as local time and leaves a Utc
            // value unchanged. The tick gap from UnixEpoch is then cut to whole seconds, rounding
            // toward zero, so a time before the epoch gives a negative or zero count.
            return (dateTime.ToUniversalTime().Ticks - UnixEpoch) / TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// 将自然时间转换为Unix时间
        /// </summary>
        /// <param name="dateTime">本地时间</param>
        /// <returns>Unix时间</returns>
        public static long ToUnixTime(DateTime dateTime)
        {
            // There is no time-zone shift: the ticks are used as they stand, so the result equals
            // ToUTCUnixTime only for a value that is already UTC. Example: 1970-01-01 00:01:30
            // gives 900000000 ticks / 10000000 = 90.
            return (dateTime.Ticks - UnixEpoch) / TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// 将Unix时间转换为本地时间
        /// </summary>
        /// <param name="unixTime">Unix时间</param>
        /// <returns>本地时间</returns>
        public static DateTime FromUnixTimeToLocalTime(double unixTime)
        {
            // UnixEpochDateTime has Kind Unspecified, which ToLocalTime reads as UTC, so the sum
            // is taken as a UTC instant and shifted into the machine's zone.
            return (UnixEpochDateTime + TimeSpan.FromSeconds(unixTime)).ToLocalTime();
        }

        /// <summary>
        /// 将Unix时间转换为本地时间
        /// </summary>
        /// <param name="unixTime">Unix时间</param>
        /// <returns>本地时间</returns>
        public static DateTime FromUnixTimeToLocalTime(long unixTime)
        {
            // This does the same conversion as the double overload, for whole seconds.
            return (UnixEpochDateTime + TimeSpan.FromSeconds(unixTime)).ToLocalTime();
        }

        /// <summary>
        /// 将Unix时间戳转换为DateTime类型时间
        /// </summary>
        /// <param name="unixTime">Unix时间戳</param>
        /// <returns>DateTime时间</returns>
        public static DateTime FromUnixTime(long unixTime)
        {
            // Returns the epoch plus the seconds with no zone shift and Kind Unspecified, so it
            // inverts ToUnixTime rather than ToUTCUnixTime.
            return UnixEpochDateTime + TimeSpan.FromSeconds(unixTime);
        }

        /// <summary>
        /// 计算两个DateTime时间差
        /// </summary>
        /// <param name="dateFrom">起始时间</param>
        /// <param name="dateTo">结束时间</param>
        /// <returns>两个DateTime时间的时间差</returns>
        public static TimeSpan GetTimeSpan(DateTime dateFrom, DateTime dateTo)
        {
            // Both values are reduced to raw ticks, so Kind is ignored and a Local value and a Utc
            // value are compared as if they were in one zone. The result is negative when dateTo
            // is earlier than dateFrom. Example: 10:00 to 11:30 on the same day gives 1 hour 30
            // minutes.
            TimeSpan ts1 = new TimeSpan(dateTo.Ticks);
            TimeSpan ts2 = new TimeSpan(dateFrom.Ticks);
            return ts1.Subtract(ts2);
        }

        /// <summary>
        /// 计算今前过了多久分钟
        /// </summary>
        /// <param name="dateFrom">起始时间</param>
        /// <param name="dateTo">结束时间</param>
        /// <returns>今前多久的时间（分钟为单位）</returns>
        public static double GetMinutesSpan(DateTime dateFrom, DateTime dateTo)
        {
            // TotalMinutes keeps the fraction: a 90-second gap gives 1.5.
            return GetTimeSpan(dateFrom, dateTo).TotalMinutes;
        }

        /// <summary>
        /// 计算今前过了多久分钟
        /// </summary>
        /// <param name="dateFrom">开始时间</param>
        /// <returns>今前多久的时间（分钟为单位）</returns>
        public static double GetMinutesSpanToNow(DateTime dateFrom)
        {
            // The gap is measured against the local DateTime.Now, so dateFrom should be a local
            // time; a dateFrom in the future gives a negative result.
            return GetMinutesSpan(dateFrom, DateTime.Now);
        }
        #endregion

        /// <summary>
        /// 扩展 将mysqlodbc数据库连接串转换为mysqlclient数据库连接串
        /// </summary>
        /// <param name="connectionString">要转换的mysqlodbc数据库连接串，例 Database=test;Data Source=127.0.0.1;User Id=root;Password=root;</param>
        /// <returns>mysqlclient连接字符串(组织超过1000分子字符串时请考虑使用attributeString参数)</returns>
        public static string Parse_MYSQLODBC_2_MYSQLCLIENT(string connectionString)
        {
            // The empty attribute string splits into one item with no '=', so it adds nothing.
            return DataTypeHelper.Parse_MYSQLODBC_2_MYSQLCLIENT(connectionString, string.Empty);
        }

        /// <summary>
        /// 扩展 将mysqlodbc数据库连接串转换为mysqlclient数据库连接串
        /// 对于mysql的字符编码类型对象进行“parse”
        /// mysql连接字符串(mysqlodbc)charset=gbk或stmt:("SET NAMES 'gbk'")与 mysql连接字符串(mysqlclient)中charset对应
        /// </summary>
        /// <param name="connectionString">要转换的mysqlodbc数据库连接串，例 Database=test;Data Source=127.0.0.1;User Id=root;Password=root;</param>
        /// <param name="attributeString">转换后的mysqlclient连接字符附属属性串。例 Min Pool Size=10;Max Pool Size=500;Allow Batch=true;</param>
        /// <returns>mysqlclient连接字符串</returns>
        public static string Parse_MYSQLODBC_2_MYSQLCLIENT(string connectionString, string attributeString)
        {
            //例子 Database=test;Data Source=127.0.0.1;User Id=root;Password=root;stmt=SET NAMES 'gbk';Port=3306;Pooling = true;Min Pool Size=0;Max Pool Size=100;Connection Lifetime=180;
            if (string.IsNullOrEmpty(connectionString))
            {
                // Null or empty input returns an empty string, not null.
                return "";
            }
            // The test is case-insensitive and matches anywhere in the string. Any other string,
            // including one already in client form, comes back unchanged.
            if (connectionString.ToLower().IndexOf("MySQL ODBC".ToLower()) == -1)
            {
                return connectionString;
            }
            // Set once a SET NAMES stmt has been turned into a charset pair, so that a separate
            // charset key is not written a second time.
            bool parseflag = false;//odbc取得charset是否参与了charset="xxx"级别的修改，对xxx初始化。
            // Holds every pair from both input strings under trimmed, lower-cased keys.
            Dictionary<string, string> keyvalue = new Dictionary<string, string>();

            // The output always starts with this pair, and each mapped pair is appended after it
            // with a trailing ';'.
            string parse_connectionString = "Persist Security Info=False;";//保留输入值

            //参数对照字典
            Dictionary<string, string> odbcmysql_client = new Dictionary<string, string>();
            // Maps lower-cased input keys to the key names written out. Input keys missing from
            // this table are dropped. Both "user" and "user id" map to "User ID".
            odbcmysql_client.Add("server", "Server");
            odbcmysql_client.Add("database", "Database");
            odbcmysql_client.Add("user", "User ID");
            odbcmysql_client.Add("password", "Password");
            odbcmysql_client.Add("port", "Port");

            //stmt出现在mysqlodbc中 并解析得到charset进行赋值
            odbcmysql_client.Add("stmt", "charset");
            odbcmysql_client.Add("keep connection", "Keep Connection");
            odbcmysql_client.Add("pooling", "Pooling");
            odbcmysql_client.Add("min pool size", "Min Pool Size");
            odbcmysql_client.Add("max pool size", "Max Pool Size");
            odbcmysql_client.Add("connection lifetime", "Connection Lifetime");
            odbcmysql_client.Add("charset", "charset");

            //附属对照字典
            odbcmysql_client.Add("data source", "Data Source");
            odbcmysql_client.Add("user id", "User ID");
            odbcmysql_client.Add("treat blobs as utf8", "Treat Blobs As UTF8");
            odbcmysql_client.Add("treat tiny as boolean", "Treat Tiny As Boolean");
            odbcmysql_client.Add("respect binary flags", "Respect Binary Flags");

            string[] arr_keyvalue1, arr_keyvalue2;
            string temp_stmt;
            // Pairs without '=' are dropped; a pair splits at its first '=', so a value may hold '='.
            // Keys and values are trimmed. Later duplicates overwrite earlier ones.
            foreach (string item in connectionString.Trim(';').Split(';'))
            {
                arr_keyvalue1 = item.Split(new char[] { '=' }, 2);
                if (arr_keyvalue1.Length == 2)
                {
                    keyvalue[arr_keyvalue1[0].Trim().ToLower()] = arr_keyvalue1[1].Trim();
                }
            }
            // Parsed after the connection string, so an attribute with the same key replaces the
            // connection-string value. A null attributeString makes Trim throw; the one-argument
            // overload passes an empty string instead.
            foreach (string item in attributeString.Trim(';').Split(';'))
            {
                arr_keyvalue2 = item.Split(new char[] { '=' }, 2);
                if (arr_keyvalue2.Length == 2)
                {
                    keyvalue[arr_keyvalue2[0].Trim().ToLower()] = arr_keyvalue2[1].Trim();
                }
            }
            // Each table key that appears in the input yields one pair, and table keys missing
            // from the input yield nothing.
            foreach (string key in odbcmysql_client.Keys)
            {
                if (keyvalue.ContainsKey(key))
                {
                    if (key != "stmt" && key != "charset")
                    {
                        parse_connectionString += odbcmysql_client[key] + "=" + keyvalue[key] + ";";
                    }

                    if (key == "stmt")
                    {
                        // Spaces are removed and the text is lower-cased, so "SET NAMES 'gbk'"
                        // becomes "setnames'gbk'" and the written pair is "charset='gbk';" with
                        // the quotes kept. A stmt that does not start with SET NAMES is dropped.
                        temp_stmt = keyvalue[key].Replace(" ", "").ToLower();//SET NAMES 'gbk'
                        if (temp_stmt.StartsWith("setnames"))
                        {
                            parseflag = true;
                            parse_connectionString += odbcmysql_client[key] + "=" + temp_stmt.Replace("setnames", "") + ";";
                        }
                    }

                    //参与了charset="xxx"解析修改 key="charset"已经被前面添加
                    if (key == "charset" && !(parseflag))
                    {
                        // A plain charset value is written only when no SET NAMES stmt has already
                        // been turned into a charset pair before this key is reached.
                        parse_connectionString += odbcmysql_client[key] + "=" + keyvalue[key] + ";";
                    }
                }

            }


            //以上属性全部都MYSQLODBC可选，mysqlclient可选

            return parse_connectionString;

        }

        /// <summary>
        /// 格式化字符串长度
        /// </summary>       
        public static string FormatLength(string sInput, int length)
        {
            // A null sInput throws here, and a negative length makes Substring throw.
            if (sInput.Length <= length)
            {
                return sInput;
            }
            // Keeps only the first length characters, so "abcdef" with 3 gives "abc"; a string no
            // longer than length comes back as the same instance.
            return sInput.Substring(0, length);
        }
    }
}
