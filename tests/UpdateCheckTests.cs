using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MimeRex.Tests
{
    public class UpdateCheckTests
    {
        /// <summary>
        /// Port 0 lets the system pick a free port. Stopping the probe leaves that port for the
        /// listener.
        /// </summary>
        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void OnlyANewerVersionIsAnnounced()
        {
            int port = FreePort();
            string url = "http://127.0.0.1:" + port + "/version.txt";
            // Nothing listens on the port yet. The call returns null rather than throwing.
            Assert.Null(UpdateCheck.NewerVersion(url, "v.1.0.0"));     // no answer

            string offered = null;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // The loop answers every request with the current offered text. Once Stop is called,
            // GetContext throws and the loop ends.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    byte[] body = Encoding.UTF8.GetBytes(offered);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            try
            {
                string Ask(string version) { offered = version; return UpdateCheck.NewerVersion(url, "v.1.0.0"); }
                Assert.Equal("v.1.2.0", Ask("1.2.0\n"));
                Assert.Equal("v.1.0.1", Ask("v.1.0.1"));
                Assert.Null(Ask("1.0.0.0"));
                Assert.Null(Ask("0.9.5"));
                Assert.Null(Ask("<html>not found</html>"));
            }
            finally { listener.Stop(); }
        }
    }
}
