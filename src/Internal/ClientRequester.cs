/*
 * Turns a protobuf request into an observable reply over a TCP transport. Init wires the
 * transport's connect, disconnect and data callbacks and hands the request collection two id
 * getters, so it must run before any send. ObservableSend registers the request and packs it:
 * protobuf bytes, then optional gzip, then CryptoEncode. It then polls each frame until the
 * registered holder completes or a timer fails it. OnDataReceived reverses the packing and either
 * passes a reply to the collection or, when its id is empty, hands it to OnReceive. After a
 * disconnect a repeating timer retries until OnConnected clears it or Dispose stops it.
 */
using System;
using org.ElvoMex.Internal.Transports;
using org.ElvoMex.Tools.Internal;
using org.ElvoMex.Tools.Internal.Proto.PHttp;
using org.ElvoMex.Tools.Utils;
using Google.Protobuf;
using log4net;
using UniRx;

namespace org.ElvoMex.Internal
{
    public abstract class ClientRequester<RQ, RS> : ITcpClient<RQ,RS> 
        where RQ : IMessage<RQ>
        where RS : IMessage<RS>, new()
    {
        private readonly ATcpTransport _transport;
        private readonly ClientRequestCollection<RQ, RS> _requests = new ClientRequestCollection<RQ, RS>();
        /// <summary>
        /// Holds the repeating reconnect subscription; it is cleared on connect and before each new
        /// loop is added, so at most one retry loop runs at a time.
        /// </summary>
        private CompositeDisposable _reconnectDisposables = new CompositeDisposable();
        protected ILog Log { get; private set; }

        private TcpConfig _config;
        private bool _shouldReconnect = true;

        public Action<RS> OnReceive { private get; set; }

        protected abstract ByteString GetTrx(RQ request);
        protected abstract ByteString GetTrx(RS response);

        protected ClientRequester()
        {
            // The transport is fixed here to TelepathyTransport whatever the config says.
            _transport = new TelepathyTransport();
        }

        public void Init(TcpConfig config, ILog logger)
        {
            _config = config;
            Log = logger;

            // Gives the collection the subclass's GetTrx overloads for reading transaction bytes
            // from requests and from responses.
            _requests.GetRequestId = GetTrx;
            _requests.GetResponseId = GetTrx;

            _transport.Init(config, OnConnected, OnDisconnected, OnDataReceived);
        }

        protected virtual PHTTPPacket CryptoEncode(PHTTPPacket pck)
        {
            return pck;
        }

        protected virtual PHTTPPacket CryptoDecode(PHTTPPacket pck)
        {
            return pck;
        }

        protected virtual RQ Prepare(RQ request)
        {
            return request;
        }

        protected virtual RS Prepare(RS response)
        {
            return response;
        }

        private void OnConnected()
        {
            _reconnectDisposables.Clear();
        }

        private void OnDisconnected()
        {
            if (!_shouldReconnect)
                return;
            
            _reconnectDisposables.Clear();

            // Repeat over a one-shot timer yields a tick every ReconnectDelayMls (2000 gives ticks
            // at 2 s, 4 s, ...). The filter skips ticks once the transport is connected or
            // reconnection has been switched off.
            Observable
                .Repeat(Observable.Timer(TimeSpan.FromMilliseconds(_config.ReconnectDelayMls)))
                .Where(_ => !_transport.IsConnected() && _shouldReconnect)
                .Subscribe(_ =>
                {
                    Log.Info("Attempting reconnect...");
                    _transport.Connect();
                })
                .AddTo(_reconnectDisposables);
        }

        public bool IsConnected()
        {
            return _transport.IsConnected();
        }

        public void Update()
        {
            _transport.Update();
        }

        public void Reconnect()
        {
            _transport.Disconnect();
            _transport.Connect();
        }

        public IObservable<RS> ObservableSend(RQ request)
        {
            return Observable.Create<RS>(observer =>
            {
                // This runs on each subscription, not when ObservableSend is called. If one
                // immediate connect attempt does not leave the transport connected, the observer
                // fails at once with a Connect error.
                if (!EnsureConnection())
                {
                    observer.OnError(new TcpException(ETcpExceptionType.Connect, "Not connected"));
                    return Disposable.Empty;
                }

                request = Prepare(request);
                
                var holder = _requests.Register(request);
                var timeout = _config.SendTimeoutMs;
                
                Log.Debug($"[REQUEST] {request.ToStringAsFormattedJson()}");
                _transport.Send(Pack(request));

                var disposables = new CompositeDisposable();
                // The timeout only sets an error on the holder, and the per-frame check below
                // delivers it. With 5000 ms, the observer sees the TimeoutException on the first
                // frame after 5 s.
                Observable.Timer(TimeSpan.FromMilliseconds(timeout))
                    .Where(_ => !holder.IsCompleted)
                    .Subscribe(_ => holder.SetError(new TimeoutException($"Request timeout ({timeout}ms)")))
                    .AddTo(disposables);

                // EveryUpdate polls on UniRx's main-thread loop, so observer callbacks run there
                // and not on the transport's thread; Take(1) ends polling after the first frame
                // that finds the holder completed.
                Observable.EveryUpdate()
                    .Where(_ => holder.IsCompleted)
                    .Take(1)
                    .Subscribe(_ =>
                    {
                        // Disposing here stops both the pending timeout and this poll before the
                        // observer is notified.
                        disposables.Dispose();
                        
                        if (holder.Error != null)
                            observer.OnError(holder.Error);
                        else if (holder.Response != null)
                        {
                            observer.OnNext(holder.Response);
                            observer.OnCompleted();
                        }
                        else
                            observer.OnError(new TcpException(ETcpExceptionType.ResponseIsNull, "Response is null"));
                    })
                    .AddTo(disposables);

                return disposables;
            });
        }

        /// <summary>
        /// Connect is tried once synchronously; a transport that connects asynchronously may still
        /// report false right after it.
        /// </summary>
        private bool EnsureConnection()
        {
            if (_transport.IsConnected())
                return true;

            _transport.Connect();

            return _transport.IsConnected();
        }

        private byte[] Pack(RQ request)
        {
            byte[] payloadBytes = request.ToByteArray();
            PHTTPPacket packet = new PHTTPPacket { Payload = ByteString.CopyFrom(payloadBytes) };

            // Gzip is used only when enabled and the raw payload is strictly larger than
            // CompressionFromSize. With 1024, a 1024-byte payload goes uncompressed and a
            // 1025-byte one is compressed.
            if (_config.Compression && payloadBytes.Length > _config.CompressionFromSize)
            {
                packet.Compression = PHTTPCompressionType.Gzip;
                packet.Payload = ByteString.CopyFrom(InternalUtils.Compress(payloadBytes));
            }

            // CryptoEncode wraps the already compressed packet, so Unpack must decode before it
            // decompresses.
            return CryptoEncode(packet).ToByteArray();
        }

        private void OnDataReceived(byte[] data)
        {
            try
            {
                RS response = Unpack(data);
                response = Prepare(response);

                ByteString responseId = GetTrx(response);
                // A response without transaction bytes is treated as a server-pushed event and is
                // never handed to the request collection.
                if (responseId == null || responseId.Length == 0)
                { // server event
                    OnReceive?.Invoke(response);
                    return;
                }
                
                _requests.ProcessResponse(response);
            }
            catch (Exception ex)
            {
                // Any parse or handling failure is logged and dropped, so a bad packet does not
                // propagate into the transport's callback.
                Log.Warn($"Receive error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        private RS Unpack(byte[] data)
        {
            // Reverses Pack in mirror order: decode the envelope, gunzip if the packet is flagged,
            // then merge into a fresh RS.
            PHTTPPacket packet = CryptoDecode(PHTTPPacket.Parser.ParseFrom(data));
            byte[] payload = packet.Payload.ToByteArray();

            if (packet.Compression == PHTTPCompressionType.Gzip)
            {
                payload = InternalUtils.Decompress(payload);
            }

            RS response = new RS();
            response.MergeFrom(payload);
            return response;
        }

        public void Dispose()
        {
            // Cleared first so that any disconnect callback arriving during teardown returns early
            // instead of starting a new retry loop.
            _shouldReconnect = false;
            _reconnectDisposables.Dispose();
            _requests.Dispose();
            _transport.Disconnect();
            _transport.Dispose();
        }
    }
}
