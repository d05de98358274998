/*
 * Wraps HTTP calls as static helpers. GET reads go through WebClient or HttpWebRequest, and POST
 * sends an ASCII-encoded form-urlencoded body with a fixed user agent. Most helpers catch failures
 * and return false, an empty string or null instead of throwing. Every POST helper also stores the
 * exception message in the static m_strLastError through SetLastErrorMsg, and the two
 * string-returning POST helpers store the response body there on success. GetLastErrorMsg reads
 * that one field, which all threads and calls share, so a later call overwrites it.
 * AcceptAllCertificatePolicy is an ICertificatePolicy whose check returns true.
 */
using System;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;


namespace SelmeVio.Support.CommonAPI
{
    /// <summary>
    /// Certificate policy that accepts every server certificate.
    /// </summary>
    public class AcceptAllCertificatePolicy : System.Net.ICertificatePolicy
    {
        public AcceptAllCertificatePolicy()
        {
        }

        #region ICertificatePolicy Members
        /// <summary>
        /// 证书检验规则
        /// </summary>
        public bool CheckValidationResult(ServicePoint sPoint, X509Certificate cert, WebRequest wRequest, int certProb)
        {
            // Accepts every certificate, whatever problem code the check reported.
            return true;
        }
        #endregion
    }

    /// <summary>
    /// All members are static, so instances carry no state of their own.
    /// </summary>
    public class WebClientHelper
    {
        /// <summary>
        /// It starts as an empty string rather than null, so GetLastErrorMsg(bool) can call IndexOf
        /// before any request has failed.
        /// </summary>
        private static string m_strLastError = "";
        /// <summary>
        /// class constructor
        /// </summary>
        public WebClientHelper()
        {
        }
        /// <summary>
        /// set the last error infomation
        /// </summary>
        protected static void SetLastErrorMsg(string errMsg)
        {
            // The net effect is that each backslash character is doubled; the second and third
            // Replace undo and redo each other on the text backslash-r-backslash-n. Example: the
            // text a\b\r\n, written with literal backslashes, becomes a\\b\\r\\n. Real
            // carriage-return and line-feed characters pass through unchanged. A null errMsg
            // throws here.
            m_strLastError = errMsg.Replace("\\", "\\\\").Replace("\\\\r\\\\n", "\\r\\n").Replace("\\r\\n", "\\\\r\\\\n");
        }


        /// <summary>
        /// return the last error infomation
        /// </summary>
        public static string GetLastErrorMsg()
        {
            return m_strLastError;
        }


        /// <summary>
        /// return the last error infomation
        /// </summary>
        /// <param name="isSubtract">is Subtract after character "【"</param>
        public static string GetLastErrorMsg(bool isSubtract)
        {
            // With isSubtract, only the text before the first 【 is returned, for example
            // "timeout【detail】" gives "timeout". When 【 is missing or sits at index 0, the whole
            // stored text is returned.
            int i_Pos = m_strLastError.IndexOf("【");
            if (isSubtract && i_Pos > 0)
                return m_strLastError.Substring(0, i_Pos);

            return m_strLastError;
        }

        /// <summary>
        /// Get All Content of the Url's Response
        /// </summary>
        /// <param name="Url">url</param>
        /// <param name="Encode">response text file's encoding</param>
        public static string GetResponseAllContent(string Url, Encoding Encode)
        {
            // Nothing here catches exceptions, so a failed read reaches the caller. The response
            // stream is closed when the reader that wraps it is disposed.
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                System.IO.Stream stream = wc.OpenRead(Url);
                using (System.IO.StreamReader sr = new System.IO.StreamReader(stream, Encode))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// post a http request
        /// </summary>
        public static bool PostRequest(string url, string postData)
        {
            // The response is fetched and closed, but its body is not read.
            return PostRequest(url, postData, false);
        }

        /// <summary>
        /// post a http requets
        /// </summary>
        public static bool PostRequest(string url, string postData, bool IsGetResponse)
        {
            try
            {
                // Only spaces are escaped, so "a b" becomes "a%20b". Other characters are sent as
                // given, and ASCII encoding turns any non-ASCII character into '?'.
                postData = postData.Replace(" ", "%20");

                byte[] Data = System.Text.Encoding.ASCII.GetBytes(postData);

                HttpWebRequest wr = (HttpWebRequest)HttpWebRequest.Create(url);
                wr.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0; Q312461; .NET CLR 1.0.3705)";

                wr.Method = "POST";
                wr.ContentType = "application/x-www-form-urlencoded";
                // ContentLength comes from the encoded byte count, which has to match the bytes
                // written to the request stream.
                wr.ContentLength = Data.Length;

                System.IO.Stream ws = wr.GetRequestStream();
                ws.Write(Data, 0, Data.Length);
                ws.Close();
                // The response is always fetched and closed, so an error status returns false; with
                // IsGetResponse its body is read and then dropped.
                HttpWebResponse wrp = (HttpWebResponse)wr.GetResponse();
                if (IsGetResponse)
                {
                    System.IO.StreamReader r = new System.IO.StreamReader(wrp.GetResponseStream(), Encoding.Default);
                    r.ReadToEnd();
                    r.Close();
                }
                wrp.Close();
                return true;
            }
            catch (Exception e)
            {
                // The stored message has its backslashes doubled by SetLastErrorMsg.
                SetLastErrorMsg(e.Message);

                return false;
            }

        }

        /// <summary>
        /// 获取网页返回值
        /// </summary>
        public static string ReceiveSecurityResponse(string Url, string Data)
        {
            try
            {

                // Unlike PostRequest, Data is sent exactly as given, with no escaping of spaces.
                byte[] Data1 = System.Text.Encoding.ASCII.GetBytes(Data);
                HttpWebRequest loHttp1 = (HttpWebRequest)HttpWebRequest.Create(Url);
                loHttp1.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0; Q312461; .NET CLR 1.0.3705)";

                loHttp1.Method = "POST";
                loHttp1.ContentType = "application/x-www-form-urlencoded";
                loHttp1.ContentLength = Data1.Length;

                System.IO.Stream poPost1 = loHttp1.GetRequestStream();
                poPost1.Write(Data1, 0, Data1.Length);
                poPost1.Close();

                HttpWebResponse wrp = (HttpWebResponse)loHttp1.GetResponse();
                // The body is decoded with Encoding.Default, the system's default code page, not a
                // charset taken from the response.
                System.IO.StreamReader r = new System.IO.StreamReader(wrp.GetResponseStream(), Encoding.Default);
                string strResult = r.ReadToEnd();
                r.Close();
                wrp.Close();
                // On success the response body goes into the last-error field too, so
                // GetLastErrorMsg returns the body with its backslashes doubled.
                SetLastErrorMsg(strResult);
                return strResult;
            }
            catch (Exception e)
            {
                SetLastErrorMsg(e.Message);
                // A failure returns "", the same as an empty body. Only the stored message tells
                // the two apart.
                return "";
            }
        }

        /// <summary>
        /// 获取网页QueryString的内容
        /// </summary>
        public static string GetResponseQueryString(string Url, string Data)
        {

            // The request is created outside the try so that the catch can read its RequestUri. An
            // invalid Url therefore throws to the caller.
            HttpWebRequest loHttp = (HttpWebRequest)HttpWebRequest.Create(Url);
            try
            {

                byte[] Data1 = System.Text.Encoding.ASCII.GetBytes(Data);

                loHttp.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0; Q312461; .NET CLR 1.0.3705)";

                loHttp.Method = "POST";
                loHttp.ContentType = "application/x-www-form-urlencoded";
                loHttp.ContentLength = Data1.Length;

                System.IO.Stream poPost1 = loHttp.GetRequestStream();
                poPost1.Write(Data1, 0, Data1.Length);
                poPost1.Close();

                HttpWebResponse loWebResponse = (HttpWebResponse)loHttp.GetResponse();

                string strQuery = loWebResponse.ResponseUri.Query;
                loWebResponse.Close();
                return strQuery;

            }
            catch (Exception e)
            {
                SetLastErrorMsg(e.Message);
                // On failure, the query of the Url that was requested is returned in place of the
                // response query.
                return loHttp.RequestUri.Query;
            }
        }

        /// <summary>
        /// 获取网页返回值
        /// </summary>
        public static string ReceiveResponse(string Url, string Data)
        {
            try
            {
                byte[] Data1 = System.Text.Encoding.ASCII.GetBytes(Data);
                HttpWebRequest loHttp1 = (HttpWebRequest)HttpWebRequest.Create(Url);
                loHttp1.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0; Q312461; .NET CLR 1.0.3705)";

                loHttp1.Method = "POST";
                loHttp1.ContentType = "application/x-www-form-urlencoded";
                loHttp1.ContentLength = Data1.Length;

                System.IO.Stream poPost1 = loHttp1.GetRequestStream();
                poPost1.Write(Data1, 0, Data1.Length);
                poPost1.Close();

                HttpWebResponse wrp = (HttpWebResponse)loHttp1.GetResponse();
                // Unlike ReceiveSecurityResponse, this overload decodes the body as UTF-8.
                System.IO.StreamReader r = new System.IO.StreamReader(wrp.GetResponseStream(), Encoding.UTF8);
                string strResult = r.ReadToEnd();
                r.Close();
                wrp.Close();
                SetLastErrorMsg(strResult);
                return strResult;
            }
            catch (Exception e)
            {
                SetLastErrorMsg(e.Message);
                return "";
            }
        }

        /// <summary>
        /// 获取网页返回的流
        /// </summary>
        public static System.IO.StreamReader ReceiveResponseStream(string Url, string Data)
        {
            try
            {

                byte[] Data1 = System.Text.Encoding.ASCII.GetBytes(Data);
                HttpWebRequest loHttp1 = (HttpWebRequest)HttpWebRequest.Create(Url);
                loHttp1.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0; Q312461; .NET CLR 1.0.3705)";

                loHttp1.Method = "POST";
                loHttp1.ContentType = "application/x-www-form-urlencoded";
                loHttp1.ContentLength = Data1.Length;

                System.IO.Stream poPost1 = loHttp1.GetRequestStream();
                poPost1.Write(Data1, 0, Data1.Length);
                poPost1.Close();

                HttpWebResponse wrp = (HttpWebResponse)loHttp1.GetResponse();
                // The reader wraps the open response stream, and the caller owns it. Closing the
                // reader closes that stream.
                System.IO.StreamReader r = new System.IO.StreamReader(wrp.GetResponseStream(), Encoding.Default);
                return r;
            }
            catch (Exception e)
            {
                // Failures return null; the reason is kept for GetLastErrorMsg.
                SetLastErrorMsg(e.Message);
                return null;
            }
        }

        /// <summary>
        /// 获取网页返回值(GET方式)
        /// </summary>
        public static string ReceiveResponse(string Url)
        {
            try
            {
                System.Net.HttpWebRequest wr = (System.Net.HttpWebRequest)HttpWebRequest.Create(Url);
                wr.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0; Q312461; .NET CLR 1.0.3705)";
                wr.Method = "GET";
                // The GET overloads record no error, so a failure returns "" and leaves
                // m_strLastError as it was.
                HttpWebResponse wrp = (HttpWebResponse)wr.GetResponse();
                System.IO.StreamReader r = new System.IO.StreamReader(wrp.GetResponseStream(), Encoding.Default);
                string strResult = r.ReadToEnd();
                r.Close();
                wrp.Close();
                return strResult;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 获取网页返回值(GET方式)
        /// </summary>
        public static string ReceiveResponse(string Url, Encoding Encode)
        {
            try
            {
                System.Net.HttpWebRequest wr = (System.Net.HttpWebRequest)HttpWebRequest.Create(Url);
                wr.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0; Q312461; .NET CLR 1.0.3705)";
                wr.Method = "GET";
                HttpWebResponse wrp = (HttpWebResponse)wr.GetResponse();
                // The body is decoded with the caller's Encode, whatever charset the server
                // declares.
                System.IO.StreamReader r = new System.IO.StreamReader(wrp.GetResponseStream(), Encode);
                string strResult = r.ReadToEnd();
                r.Close();
                wrp.Close();
                return strResult;
            }
            catch
            {
                return "";
            }

        }
        /// <summary>
        /// GB2312 Char The first byte ranges from 0xA1 - 0xf7, the second byte is from 0x - 0xfe. For Unicode system to decode GBK characters, it frequently results in the loss of some of the data (? mark) or it throw an exception,
        /// </summary>
        public static string GetResponseAllContent(string Url)
        {

            // GB2312 is the default decoding for this overload; a failure still throws to the
            // caller.
            return GetResponseAllContent(Url, Encoding.GetEncoding("GB2312"));
        }

        /// <summary>
        /// Get the first line of the String
        /// </summary>
        /// <param name="Url">GET方式的URL地址</param>
        /// <param name="Encode">请求字符的编码</param>
        /// <returns>第一行String</returns>
        public static string GetResponseFirstLine(string Url, Encoding Encode)
        {

            try
            {
                using (WebClient wc = new WebClient())
                {
                    System.IO.Stream stream = wc.OpenRead(Url);
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(stream, Encode))
                    {
                        // ReadLine returns null for an empty response, so the result may be null.
                        // A failure returns "".
                        return sr.ReadLine();
                    }
                }
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Get the first line of the String
        /// </summary>
        public static string GetResponseFirstLine(string Url)
        {

            // This uses the same GB2312 default as GetResponseAllContent(Url).
            return GetResponseFirstLine(Url, Encoding.GetEncoding("GB2312"));
        }

        /// <summary>
        /// The folder is created if it is missing, and the file is saved to FilePath + "/" +
        /// FullFileName. Any failure returns false with no error recorded.
        /// </summary>
        public static bool GetResponseToFile(string FullFileName, string FilePath, string url)
        {
            try
            {
                if (System.IO.Directory.Exists(FilePath) == false)
                {
                    System.IO.Directory.CreateDirectory(FilePath);
                }
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadFile(url, FilePath + "/" + FullFileName);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
