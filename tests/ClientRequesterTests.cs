/*
 * Tests EchoClient against the loopback echo server. xUnit builds this class for each test and
 * calls Dispose after it, so each test gets a fresh server and client. WatchedClient records the
 * compression of every outgoing packet. The Send helper subscribes and returns closures to poll.
 * The three tests check that responses match their requests by Trx, that an empty Trx reaches
 * OnReceive, and that the client reconnects after the server restarts.
 */
using System;
using System.Collections.Generic;
using Example;
using GameServer;
using Google.Protobuf;
using log4net;
using org.ElvoMex.Internal;
using org.ElvoMex.Tools.Internal.Proto.PHttp;
using Xunit;

namespace Tests
{
    public class ClientRequesterTests : IDisposable
    {
        private class WatchedClient : EchoClient
        {
            public readonly List<PHTTPCompressionType> Sent = new List<PHTTPCompressionType>();

            /// <summary>
            /// Returns the packet unchanged without calling the base, so only the compression is
            /// recorded.
            /// </summary>
            protected override PHTTPPacket CryptoEncode(PHTTPPacket pck)
            {
                Sent.Add(pck.Compression);
                return pck;
            }
        }

        private readonly EchoServer _server = new EchoServer();
        private readonly WatchedClient _client = new WatchedClient();

        public ClientRequesterTests()
        {
            _server.Start();
            _client.Init(Program.NewConfig(_server.Port), LogManager.GetLogger(typeof(ClientRequesterTests)));
        }

        public void Dispose()
        {
            _client.Dispose();
            _server.Stop();
        }

        /// <summary>
        /// Returns closures over locals that the callbacks set; done turns true once either a
        /// response or an error arrives. An empty trx string gives an empty ByteString.
        /// </summary>
        private (Func<bool> done, Func<EchoResponse> response, Func<Exception> error) Send(string trx, string text)
        {
            EchoResponse response = null;
            Exception error = null;
            EchoRequest request = new EchoRequest { Trx = ByteString.CopyFromUtf8(trx), Text = text };
            _client.ObservableSend(request).Subscribe(r => response = r, e => error = e);
            return (() => response != null || error != null, () => response, () => error);
        }

        [Fact]
        public void EachRequestGetsItsOwnResponseAndLargeOnesGoCompressed()
        {
            // 500 bytes of text put the message above the 64-byte CompressionFromSize from
            // NewConfig, while "small" stays below it.
            string large = new string('x', 500);
            var small = Send("a", "small");
            var big = Send("b", large);

            Assert.True(Program.WaitFor(() => small.done() && big.done(), _client.Update));
            Assert.Equal("small", small.response().Text);
            Assert.Equal(large, big.response().Text);
            // Packets are expected in send order: the small one uncompressed, then the large one
            // gzipped.
            Assert.Equal(new[] { PHTTPCompressionType.None, PHTTPCompressionType.Gzip }, _client.Sent);
        }

        [Fact]
        public void MessageWithEmptyTrxGoesToOnReceiveAndItsRequestTimesOut()
        {
            EchoResponse received = null;
            _client.OnReceive = r => received = r;
            // The echoed message has an empty Trx. The test expects it to reach OnReceive and the
            // request to fail with TimeoutException within WaitFor's 5 s, so the client's request
            // timeout must be shorter than that.
            var sent = Send("", "event");

            Assert.True(Program.WaitFor(sent.done, _client.Update));
            Assert.Equal("event", received.Text);
            Assert.IsType<TimeoutException>(sent.error());
        }

        [Fact]
        public void FailsWithoutServerThenReconnectsByItself()
        {
            // A first round trip makes sure the connection is up before the server goes away.
            Assert.True(Program.WaitFor(Send("a", "first").done, _client.Update));
            _server.Stop();
            Assert.True(Program.WaitFor(() => !_client.IsConnected(), _client.Update));

            var refused = Send("b", "refused");
            Assert.True(Program.WaitFor(refused.done, _client.Update));
            // While the server is down, a send fails with a Connect TcpException instead of
            // waiting.
            Assert.Equal(ETcpExceptionType.Connect, Assert.IsType<TcpException>(refused.error()).Type);

            // Restarts on the same port so that the client's config still reaches it; with a 100
            // ms ReconnectDelayMls the reconnect must succeed within 2 s.
            _server.Start(_server.Port);
            Assert.True(Program.WaitFor(_client.IsConnected, _client.Update, 2000));
            var again = Send("c", "again");
            Assert.True(Program.WaitFor(again.done, _client.Update));
            Assert.Equal("again", again.response().Text);
        }
    }
}
