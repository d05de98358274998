/*
 * Runs a small TCP liveness listener. DoListener binds the configured port, sends each connecting
 * client a timestamped ASCII greeting and closes the connection, so a telnet connection shows the
 * program is up. DoListener blocks in its accept loop, so the caller gives it its own thread.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
namespace SelmeVio.Support.CommonAPI
{
    /// <summary>
    /// 服务端通过 telnet 127.0.0.1 1500 进行检测
    /// </summary>
    public class MonitorHelper
    {
        private bool _isStart;
        public bool IsStart { get { return _isStart; } }
        private int _Port = 1500;

        public MonitorHelper(int port)
        {
            _Port = port;
        }

        public void DoListener()
        {
            bool _stop = false;
            // A port below 1 returns before listening, and IsStart stays false.
            if (_Port < 1)
                return;

            TcpListener _listener = new TcpListener(_Port);
            _listener.Start();
            // IsStart becomes true only after Start has bound the port, because a failed bind
            // throws first.
            _isStart = true;
            while (!_stop)
            {
                // This blocks until a client connects, so clients are served one at a time.
                TcpClient client = _listener.AcceptTcpClient();
                NetworkStream ns = client.GetStream();
                byte[] bResult = ASCIIEncoding.ASCII.GetBytes(DateTime.Now.ToString() + " Program Connection !");

                try
                {
                    ns.Write(bResult, 0, bResult.Length);
                }
                catch
                {
                }
                finally
                {
                    // Closed even when the client left before the greeting was written.
                    ns.Close();
                    client.Close();
                }
                Thread.Sleep(100);
            }
            _listener.Stop();
        }
    }
}
