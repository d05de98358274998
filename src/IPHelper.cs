/*
 * Converts IPv4 addresses between dotted text and a number, and checks an address against an allow
 * list. An entry in the list may be an exact address, "*", or a dotted pattern with "*" parts.
 * IsValidIP runs the exact and catch-all tests on each entry first, then hands pattern entries to
 * IsMatchIP.
 */
using System;
using System.Net;

namespace SelmeVio.Support.CommonAPI
{
    /// <summary>
    /// 处理ip计算和判断的方法集合
    /// </summary>
    public class IPHelper
    {

        /// <summary>
        /// 构造函数IPHelper，禁止实例化
        /// </summary>
        private IPHelper()
        {
        }

        #region IPToLong
        /// <summary>
        /// 将字符串IP地址转换为长整数
        /// 例如：203.0.113.36
        /// 返回：3405803812
        /// </summary>
        public static long IPToLong(string strIP)
        {
            long intResult;
            try
            {
                string[] ip = strIP.Split('.');
                intResult = Convert.ToUInt32(ip[3]);
                intResult += Convert.ToUInt32(ip[2]) * 256;
                intResult += Convert.ToUInt32(ip[1]) * 256 * 256;
                intResult += Convert.ToUInt32(ip[0]) * 256 * 256 * 256;
                return intResult;
            }
            catch {
                return 0;
            }
        }
        #endregion

        #region LongToIP
        /// <summary>
        /// 把长整型数字转换成点分IP格式
        /// 例如：3405803812
        /// 返回：203.0.113.36
        /// </summary>
        public static string LongToIP(long strNum)
        {
            IPAddress _Address = new IPAddress(strNum);
            string[] ip = _Address.ToString().Split('.');
            //IP地址是以.分开的四组十进制数，按高位在前的顺序重新排列
            return ip[3] + "." + ip[2] + "." + ip[1] + "." + ip[0];
        }
        #endregion

        #region IsValidIP
        /// <summary>
        /// 判断是否是有效的IP
        /// </summary>
        /// <param name="accessIP">IP地址数组</param>
        /// <param name="webIP">IP地址</param>
        /// <returns>true/false</returns>
        public static bool IsValidIP(string[] accessIP, string webIP)
        {
            //如果非标准ip地址则，返回false
            string[] subWebIP = webIP.Split('.');
            // Only the number of parts is checked, not whether each part is a number.
            if (subWebIP.Length != 4)
            {
                return false;
            }

            // Entries are tried in order and the first hit wins. Each entry is trimmed, but webIP
            // is compared exactly as given.
            for (int i = 0; i < accessIP.Length; i++)
            {
                //在指定的ip列表中存在
                if (accessIP[i].Trim() == webIP)
                {
                    return true;
                }
                //如果指定的ip列表中存在*则全部通过
                if (accessIP[i].Trim() == "*")
                {
                    return true;
                }

                //如果指定的ip列表中的设置存在通配符*而不完全相同时
                if (accessIP[i].Trim().IndexOf('*') != -1)
                {
                    //循环匹配
                    if (IsMatchIP(accessIP[i].Trim(), subWebIP))
                    {
                        return true;
                    }
                }

            }
            return false;
        }
        #endregion

        #region IsMatchIp

        /// <summary>
        /// 判断是否有存在匹配
        /// </summary>
        /// <param name="accessIP">要被捕获的字符串</param>
        /// <param name="subWebIP">被匹配的字符串</param>
        /// <returns>true/false</returns>
        public static bool IsMatchIP(string accessIP, string[] subWebIP)
        {
            //按照.拆成数组
            string[] accessIPAry = accessIP.Trim().Split('.');
            for (int i = 0; i < accessIPAry.Length; i++)
            {
                if (accessIPAry[i].Trim() != "*")
                {
                    //不相同则匹配失败返回false
                    if (accessIPAry[i].Trim() != subWebIP[i].Trim())
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        #endregion
    }
}
