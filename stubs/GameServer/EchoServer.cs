// Stand-in for the game's server: an echo server on loopback that sends every frame back to its
// sender unchanged (frames pass through byte for byte, so their 4-byte length framing is kept).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GameServer
{
    public class EchoServer
    {
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;

        public int Port { get; private set; }

        public void Start(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            TcpListener listener = _listener;
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                    client.Close();
                _clients.Clear();
            }
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }

                    new Thread(() => Echo(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private static void Echo(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                stream.CopyTo(stream);
            }
            catch (Exception)
            {
                // the client left, or the server was stopped
            }

            client.Close();
        }
    }
}
