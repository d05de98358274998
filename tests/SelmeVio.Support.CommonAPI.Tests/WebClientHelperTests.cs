/*
 * Tests WebClientHelper's GET, POST, redirect and error handling against an HttpListener on a free
 * loopback port, served on a background thread for the life of each test instance. The server
 * answers each GET with the same two-line body and echoes a POST body after "posted ". It returns
 * 500 for /error and redirects /redirect. Dispose closes the listener, which ends the serving
 * loop.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using SelmeVio.Support.CommonAPI;
using Xunit;

namespace SelmeVio.Support.CommonAPI.Tests
{
    public class WebClientHelperTests : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly string m_Url;

        public WebClientHelperTests()
        {
            this.m_Url = "http://127.0.0.1:" + LogAndMonitorTests.FreePort() + "/";
            this.m_Listener.Prefixes.Add(this.m_Url);
            this.m_Listener.Start();
            Thread server = new Thread(this.Serve);
            server.IsBackground = true;
            server.Start();
        }

        public void Dispose()
        {
            this.m_Listener.Close();
        }

        /// <summary>
        /// Answers one request at a time until the listener is closed, when GetContext throws one
        /// of the two caught exceptions.
        /// </summary>
        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = this.m_Listener.GetContext();
                    string body = "first line\nsecond line";
                    if (context.Request.HttpMethod == "POST")
                    {
                        body = "posted " + new StreamReader(context.Request.InputStream).ReadToEnd();
                    }
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/error" ? 500 : 200;
                    if (context.Request.Url.AbsolutePath == "/redirect")
                    {
                        // Redirect replaces the status just set with 302 and adds a Location
                        // header pointing at done?x=1.
                        context.Response.Redirect(this.m_Url + "done?x=1");
                    }
                    byte[] bytes = Encoding.ASCII.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }
            catch (HttpListenerException)
            {
                // The listener was closed.
            }
            catch (ObjectDisposedException)
            {
                // The listener was closed.
            }
        }

        [Fact]
        public void GetCallsReturnTheBody()
        {
            string body = "first line\nsecond line";
            // ReceiveResponse, with or without an encoding, and GetResponseAllContent all return
            // the whole body. GetResponseFirstLine stops at the first newline.
            Assert.Equal(body, WebClientHelper.ReceiveResponse(this.m_Url));
            Assert.Equal(body, WebClientHelper.ReceiveResponse(this.m_Url, Encoding.UTF8));
            Assert.Equal(body, WebClientHelper.GetResponseAllContent(this.m_Url));
            Assert.Equal("first line", WebClientHelper.GetResponseFirstLine(this.m_Url));
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The folder does not exist yet, so GetResponseToFile has to create it.
            Assert.True(WebClientHelper.GetResponseToFile("page.txt", folder, this.m_Url));
            Assert.Equal(body, File.ReadAllText(Path.Combine(folder, "page.txt")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PostCallsSendTheData()
        {
            Assert.True(WebClientHelper.PostRequest(this.m_Url, "a=1 b", true));
            Assert.Equal("posted a=1", WebClientHelper.ReceiveResponse(this.m_Url, "a=1"));
            Assert.Equal("posted b=2", WebClientHelper.ReceiveSecurityResponse(this.m_Url, "b=2"));
            // After a successful call, GetLastErrorMsg holds the response body rather than an
            // error.
            Assert.Equal("posted b=2", WebClientHelper.GetLastErrorMsg());
            using (StreamReader reader = WebClientHelper.ReceiveResponseStream(this.m_Url, "c=3"))
            {
                Assert.Equal("posted c=3", reader.ReadToEnd());
            }
            for (int i = 0; i < 3; i++)
            {
                // GetResponseQueryString follows the redirect and returns the query of the final
                // address, ?x=1, not the request's ?y=2. The loop checks that repeated calls give
                // the same result.
                Assert.Equal("?x=1", WebClientHelper.GetResponseQueryString(this.m_Url + "redirect?y=2", "d=4"));
            }
            // A 500 status makes PostRequest return false.
            Assert.False(WebClientHelper.PostRequest(this.m_Url + "error", "e=5"));
        }

        [Fact]
        public void PostToNothingFailsWithTheReason()
        {
            // The port has just been released, so nothing is listening on it and the connection is
            // refused.
            Assert.False(WebClientHelper.PostRequest("http://127.0.0.1:" + LogAndMonitorTests.FreePort() + "/", "a=1"));
            Assert.Contains("refused", WebClientHelper.GetLastErrorMsg());
            // ReceiveResponse returns an empty string on failure instead of throwing.
            Assert.Equal("", WebClientHelper.ReceiveResponse("http://127.0.0.1:" + LogAndMonitorTests.FreePort() + "/"));
        }

        [Fact]
        public void AcceptAllCertificatePolicyAcceptsProblemCertificates()
        {
            // -2146762487 is CERT_E_UNTRUSTEDROOT, the problem of a self-signed certificate.
            Assert.True(new AcceptAllCertificatePolicy().CheckValidationResult(null, null, null, -2146762487));
        }
    }
}
