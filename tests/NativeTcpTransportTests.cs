/*
 * Drives NativeTcpTransport against the echo server in one test. Small frames come back in send
 * order, a 9000-byte frame never comes back, and after the server restarts on the same port the
 * transport reconnects and works again. The finally block disposes both even when an assertion
 * fails.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using Example;
using GameServer;
using org.ElvoMex.Internal.Transports;
using Xunit;

namespace Tests
{
    public class NativeTcpTransportTests
    {
        [Fact]
        public void SendsFramesBackInOrderDropsOversizedOnesAndReconnects()
        {
            EchoServer server = new EchoServer();
            server.Start();
            ConcurrentQueue<byte[]> frames = new ConcurrentQueue<byte[]>();
            NativeTcpTransport transport = new NativeTcpTransport();
            try
            {
                transport.Init(Program.NewConfig(server.Port), null, null, frames.Enqueue);
                Assert.True(Program.WaitFor(transport.IsConnected, transport.Update));

                transport.Send(Encoding.UTF8.GetBytes("one"));
                // The test expects this oversized payload never to return: the check below
                // requires exactly "one" and "two".
                transport.Send(new byte[9000]);
                transport.Send(Encoding.UTF8.GetBytes("two"));
                Assert.True(Program.WaitFor(() => frames.Count >= 2, transport.Update));
                Assert.Equal(new[] { "one", "two" }, frames.Select(Encoding.UTF8.GetString));

                server.Stop();
                Assert.True(Program.WaitFor(() => !transport.IsConnected(), transport.Update));
                server.Start(server.Port);
                Assert.True(Program.WaitFor(transport.IsConnected, transport.Update, 1000));
                transport.Send(Encoding.UTF8.GetBytes("three"));
                // A count of exactly three means the 9000-byte frame still never arrived.
                Assert.True(Program.WaitFor(() => frames.Count == 3, transport.Update));
            }
            finally
            {
                transport.Dispose();
                server.Stop();
            }
        }
    }
}
