// Stand-in for the Telepathy library's TCP client (not served by any registry here): real TCP,
// frames of a 4-byte little-endian length and the payload. Connect returns with the socket open;
// a reader thread queues data and disconnect events, and Tick delivers them on the caller's thread.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Telepathy
{
    public class Client
    {
        public Action OnConnected;
        public Action<ArraySegment<byte>> OnData;
        public Action OnDisconnected;

        private readonly ConcurrentQueue<Action> _events = new ConcurrentQueue<Action>();
        private readonly object _sendLock = new object();
        private TcpClient _client;

        public bool Connected => _client != null;

        public void Connect(string host, int port)
        {
            if (Connected)
                return;

            TcpClient client = new TcpClient { NoDelay = true };
            try
            {
                client.Connect(host, port);
            }
            catch (SocketException)
            {
                client.Dispose();
                _events.Enqueue(() => OnDisconnected?.Invoke());
                return;
            }

            _client = client;
            _events.Enqueue(() => OnConnected?.Invoke());
            new Thread(() => Receive(client)) { IsBackground = true }.Start();
        }

        public void Tick(int processLimit)
        {
            for (int i = 0; i < processLimit && _events.TryDequeue(out Action next); i++)
                next();
        }

        public void Send(ArraySegment<byte> message)
        {
            TcpClient client = _client;
            if (client == null)
                return;

            byte[] frame = new byte[4 + message.Count];
            // Writes the length little-endian, unlike Telepathy, whose header is big-endian.
            BinaryPrimitives.WriteInt32LittleEndian(frame, message.Count);
            message.CopyTo(frame, 4);
            try
            {
                lock (_sendLock)
                {
                    client.GetStream().Write(frame, 0, frame.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // the reader thread reports the disconnect
            }
        }

        public void Disconnect()
        {
            Interlocked.Exchange(ref _client, null)?.Close();
        }

        private void Receive(TcpClient client)
        {
            byte[] header = new byte[4];
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    stream.ReadExactly(header);
                    // Takes the header length as it stands with no limit, unlike Telepathy, which
                    // disconnects when a header exceeds MaxMessageSize.
                    byte[] payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
                    stream.ReadExactly(payload);
                    _events.Enqueue(() => OnData?.Invoke(new ArraySegment<byte>(payload)));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }

            Interlocked.CompareExchange(ref _client, null, client);
            client.Close();
            _events.Enqueue(() => OnDisconnected?.Invoke());
        }
    }
}
