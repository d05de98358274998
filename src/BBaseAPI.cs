using System;

namespace SelmeVio.Support.CommonAPI
{
    /// <summary>
    /// 基础类：保存最后一次错误信息并提供资源释放
    /// </summary>
    public class BBaseAPI : IDisposable
    {
        /// <summary>
        /// 最后一次错误信息
        /// </summary>
        protected string m_strLastError = "";

        /// <summary>
        /// 是否已经释放
        /// </summary>
        protected bool m_IsDisposed = false;

        /// <summary>
        /// set the last error infomation
        /// </summary>
        protected void SetLastErrorMsg(string errMsg)
        {
            this.m_strLastError = errMsg;
        }

        /// <summary>
        /// return the last error infomation
        /// </summary>
        public string GetLastErrorMsg()
        {
            return this.m_strLastError;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="disposing">是否由用户调用</param>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }
    }
}
