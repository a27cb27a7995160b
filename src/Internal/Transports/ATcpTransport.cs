/*
 * Abstract base for TCP transports that leaves connecting, sending and polling to subclasses,
 * while its protected hooks log and forward events to the callbacks stored by Init. Init must run
 * before events arrive, and Dispose clears the callbacks so later events are dropped.
 */
using System;
using log4net;
using org.ElvoMex.Tools.Internal;

namespace org.ElvoMex.Internal.Transports
{
    public abstract class ATcpTransport
    {
        /// <summary>
        /// One log4net logger, named "Internal", shared by every transport.
        /// </summary>
        protected readonly ILog Log = LogManager.GetLogger("Internal");
        protected TcpConfig Config { get; private set; }

        private Action _onConnect;
        private Action _onDisconnect;
        private Action<byte[]> _onReceive;

        public abstract void Update();
        public abstract void Connect();
        public abstract void Disconnect();
        public abstract void Send(byte[] data);
        public abstract bool IsConnected();

        public virtual void Init(TcpConfig config, Action connect, Action disconnect, Action<byte[]> receive)
        {
            Config = config;
            _onConnect = connect;
            _onDisconnect = disconnect;
            _onReceive = receive;
        }

        public virtual void Dispose()
        {
            _onConnect = null;
            _onDisconnect = null;
            _onReceive = null;
        }

        protected virtual void OnConnected()
        {
            Log.Info("<color=green>Connected to server</color>");
            _onConnect?.Invoke();
        }

        protected virtual void OnReceive(byte[] data)
        {
            // The null-conditional call drops received data when no callback is set, before Init
            // or after Dispose.
            _onReceive?.Invoke(data);
        }

        protected virtual void OnDisconnected()
        {
            Log.Info("<color=red>Disconnected from server</color>");
            _onDisconnect?.Invoke();
        }
    }
}
