/*
 * Contract for a TCP client of request and response messages: Init configures it, Update pumps it,
 * and Reconnect restarts the connection.
 */
using System;
using log4net;
using org.ElvoMex.Tools.Internal;

namespace org.ElvoMex.Internal
{
    public interface ITcpClient<RQ, RS> : IDisposable
    {
        Action<RS> OnReceive { set; }

        void Init(TcpConfig config, ILog logger);
        bool IsConnected();
        void Update();
        void Reconnect();
        IObservable<RS> ObservableSend(RQ request);
    }
}
