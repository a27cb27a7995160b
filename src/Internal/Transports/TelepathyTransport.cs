/*
 * Adapts a Telepathy Client to ATcpTransport. Init creates the client and wires its connect, data
 * and disconnect events to the base callbacks; the other members forward straight to it. Init must
 * run before Connect, Send, Disconnect or IsConnected, since these use the client without a null
 * check.
 */
using System;
using Telepathy;
using org.ElvoMex.Tools.Internal;

namespace org.ElvoMex.Internal.Transports
{
    public class TelepathyTransport : ATcpTransport
    {

        private Client _telepathyClient;

        public override void Init(TcpConfig config, Action connect, Action disconnect, Action<byte[]> receive)
        {
            base.Init(config, connect, disconnect, receive);
            _telepathyClient = new Client
            {
                OnConnected = OnConnected,
                OnData = OnReceiveTelepathy,
                OnDisconnected = OnDisconnected
            };
        }

        public override void Connect()
        {
            _telepathyClient.Connect(Config.Host, Config.Port);
        }

        public override void Update()
        {
            // Telepathy raises its events from inside Tick, so callbacks run on the thread calling
            // Update; 100 is the limit passed for each tick.
            _telepathyClient?.Tick(100);
        }

        public override void Disconnect()
        {
            _telepathyClient.Disconnect();
        }

        public override void Send(byte[] data)
        {
            _telepathyClient.Send(new ArraySegment<byte>(data));
        }

        public override bool IsConnected()
        {
            return _telepathyClient.Connected;
        }

        public override void Dispose()
        {
            base.Dispose();
            
            if (_telepathyClient != null)
            {
                // Handlers are detached before Disconnect so the disconnect does not call back
                // into the owner during disposal.
                _telepathyClient.OnConnected = null;
                _telepathyClient.OnData = null;
                _telepathyClient.OnDisconnected = null;
                _telepathyClient.Disconnect();
            }

            _telepathyClient = null;
        }

        private void OnReceiveTelepathy(ArraySegment<byte> data)
        {
            // Copies the segment into a new array before handing it up.
            OnReceive(data.ToArray());
        }
    }
}
