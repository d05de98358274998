using System;

namespace SelmeVio.Support.CommonAPI
{
    /// <summary>
    /// AppSetHelper
    /// 读取应用程序配置项
    /// </summary>
    public class AppSetHelper
    {

        /// <summary>
        /// 获取 key 的值
        /// </summary>
        /// <param name="key">要获取值的 key</param>
        /// <param name="defaultvalue">默认值</param>
        /// <returns>key 的值</returns>
        public static string GetValue(string key, string defaultvalue)
        {
            string _value = System.Configuration.ConfigurationSettings.AppSettings[key];
            // Only a missing key returns the default; an empty value is returned as an empty
            // string.
            if (_value == null)
            {
                return defaultvalue;
            }
            return _value;

        }
        /// <summary>
        /// 获取 key 的值
        /// </summary>
        /// <param name="key">要获取值的 key</param>
        /// <param name="defaultvalue">默认值</param>
        /// <returns>key 的值</returns>
        public static int GetValue(string key, int defaultvalue)
        {
            string _value = System.Configuration.ConfigurationSettings.AppSettings[key];
            // Here an empty value also gives the default; text that is not a number throws
            // FormatException.
            if (_value == null || _value == "")
            {
                return defaultvalue;
            }
            return System.Convert.ToInt32(_value);

        }
        /// <summary>
        /// 获取 key 的值
        /// </summary>
        /// <param name="key">要获取值的 key</param>
        /// <param name="defaultvalue">默认值</param>
        /// <returns>key 的值</returns>
        public static DateTime GetValue(string key, DateTime defaultvalue)
        {
            string _value = System.Configuration.ConfigurationSettings.AppSettings[key];
            if (_value == null || _value == "")
            {
                return defaultvalue;
            }
            // Parsed with the current culture, so the accepted date format depends on the machine.
            return System.Convert.ToDateTime(_value);

        }
    }
}
