/*
 * Carries length-prefixed byte messages over a raw TcpClient and keeps the link alive on its own.
 * Init and Connect only queue a connect attempt on the thread pool. The worker opens the socket,
 * publishes the stream under _clientLock and starts a background reader thread, which polls the
 * socket, appends bytes to a CircularBuffer and cuts them into frames for OnReceive. Update,
 * called by the owner, retries with jittered backoff while disconnected, notices a dead reader and
 * runs a periodic socket health check. Disconnect and Dispose set flags that every loop checks,
 * then close the socket and briefly join the reader.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using org.ElvoMex.Tools.Internal;

namespace org.ElvoMex.Internal.Transports
{
    // Чистый TCP транспорт с обработкой реконнектов и работы с байтами
    public class NativeTcpTransport : ATcpTransport
    {
        // Константы для таймаутов и производительности
        private const int CONNECTION_TIMEOUT_MS = 5000;        // Таймаут подключения
        /// <summary>
        /// Upper bound on waiting for the reader thread in CloseConnection, so closing does not
        /// stall on a reader that will not stop.
        /// </summary>
        private const int THREAD_JOIN_TIMEOUT_MS = 2000;       // Таймаут ожидания завершения потока
        private const int READER_SLEEP_MS = 0;                 // Задержка в reader cycle (0 = максимальная производительность)
        /// <summary>
        /// Update runs the socket health check at most once per this interval.
        /// </summary>
        private const int KEEPALIVE_INTERVAL_MS = 30000;       // Интервал keepalive проверки
        private const int POLL_TIMEOUT_MICROSECONDS = 100;     // Timeout для Socket.Poll в микросекундах
        /// <summary>
        /// Largest payload in either direction: Send drops larger data, and ProcessMessages treats
        /// a larger length header as a corrupt stream.
        /// </summary>
        private const int MAX_MESSAGE_SIZE = 8192;             // Максимальный размер одного сообщения

        private TcpClient _client;
        private NetworkStream _stream;
        /// <summary>
        /// Base backoff indexed by attempt count; the sixth and later attempts all use the last
        /// entry, 1000 ms.
        /// </summary>
        private static readonly int[] RECONNECT_BASE_DELAYS = { 50, 100, 200, 500, 1000 }; // В миллисекундах
        /// <summary>
        /// Guards _stream and the closing of the client across the connect worker, the reader, Send
        /// and CloseConnection.
        /// </summary>
        private readonly object _clientLock = new object();
        /// <summary>
        /// Serializes Send so concurrent callers never interleave bytes in the shared _sendBuffer
        /// or on the stream.
        /// </summary>
        private readonly object _sendLock = new object();
        private DateTime _lastReconnectAttempt = DateTime.MinValue;
        private readonly Random _jitterRandom = new Random();
        /// <summary>
        /// Accumulates raw reader bytes until whole frames are present; it grows when a read does
        /// not fit.
        /// </summary>
        private readonly CircularBuffer _messageBuffer = new CircularBuffer(16384);
        private readonly byte[] _readBuffer = new byte[MAX_MESSAGE_SIZE];
        /// <summary>
        /// Reused frame buffer sized for the largest allowed frame: a 4-byte header plus
        /// MAX_MESSAGE_SIZE.
        /// </summary>
        private byte[] _sendBuffer = new byte[MAX_MESSAGE_SIZE + 4];
        private Thread _readerThread;
        private CancellationTokenSource _cancellationTokenSource;
        private volatile bool _disposed;
        /// <summary>
        /// Set by Disconnect or Dispose; while true, reconnects, sends and the reader loop all
        /// stop. Only Connect clears it.
        /// </summary>
        private volatile bool _userDisconnected;
        private volatile bool _shouldBeConnected;
        private int _reconnectAttempts;
        private DateTime _lastKeepaliveCheck = DateTime.Now;
        /// <summary>
        /// True while a connect worker is queued or running, which keeps Update and TryConnect from
        /// queuing a second one.
        /// </summary>
        private volatile bool _isReconnecting;

        public override void Init(TcpConfig config, Action connect, Action disconnect, Action<byte[]> receive)
        {
            // Init starts the first connect attempt immediately, so the connect callback can fire
            // on a pool thread before Update is ever called.
            base.Init(config, connect, disconnect, receive);
            _cancellationTokenSource = new CancellationTokenSource();
            _userDisconnected = false;
            _shouldBeConnected = true;

            // Одно место для начального подключения
            TryConnect();
        }

        public override void Connect()
        {
            _userDisconnected = false;
            _shouldBeConnected = true;
            // Resetting the attempt count makes later Update retries start again from the 50 ms
            // step.
            _reconnectAttempts = 0;
            TryConnect();
        }

        public override void Update()
        {
            // After Disconnect nothing here reconnects; only Connect re-enables the loop.
            if (_disposed || _userDisconnected) return;
            
            DateTime now = DateTime.Now;

            // Всегда проверяем реконнект если должны быть подключены
            if (_shouldBeConnected && !IsConnected() && !_isReconnecting)
            {
                // Each Update only checks whether the backoff delay has passed; the actual connect
                // runs on the thread pool.
                CheckAndTriggerReconnect();
            }

            // Проверяем состояние reader thread
            if (_shouldBeConnected && _readerThread != null && !_readerThread.IsAlive && !_isReconnecting)
            {
                // A reader that has exited while a connection is still wanted means the link is
                // gone, so it is closed and reported.
                HandleConnectionLost();
            }

            // Keepalive проверка только периодически, а не каждый Update
            if (IsConnected() && (now - _lastKeepaliveCheck).TotalMilliseconds > KEEPALIVE_INTERVAL_MS)
            {
                // At t=0 a check runs, and the next one happens on the first Update after t=30 s
                // while still connected.
                _lastKeepaliveCheck = now;
                if (!IsConnectionHealthy())
                {
                    HandleConnectionLost();
                }
            }
        }

        public override void Disconnect()
        {
            _userDisconnected = true;
            _shouldBeConnected = false;
            _isReconnecting = false;
            _cancellationTokenSource?.Cancel();
            CloseConnection();
        }

        // Отправка с сериализацией длины сообщения
        public override void Send(byte[] data)
        {
            // Sends are dropped silently when disposed, user-disconnected, empty or not connected;
            // nothing tells the caller.
            if (_disposed || _userDisconnected || data == null || data.Length == 0) return;
            // Payloads over 8192 bytes are discarded without sending.
            if (data.Length > MAX_MESSAGE_SIZE) return; // Проверяем размер сообщения

            // Используем отдельный lock для отправки, чтобы не блокировать другие операции
            lock (_sendLock)
            {
                // Используем существующий переиспользуемый буфер
                int requiredSize = data.Length + 4; // 4 байта длина + данные
                
                // Подготавливаем буфер только если нужно, избегаем выделения памяти
                if (_sendBuffer.Length < requiredSize)
                {
                    int newSize = Math.Max(requiredSize, _sendBuffer.Length * 2);
                    _sendBuffer = new byte[newSize];
                }

                // Send takes _sendLock and then _clientLock; holding _clientLock keeps
                // CloseConnection from closing the stream mid-write.
                lock (_clientLock)
                {
                    if (_stream != null && IsConnected())
                    {
                        try
                        {
                            // Записываем длину сообщения (LittleEndian) напрямую
                            int length = data.Length;
                            // Little-endian length header: a 300-byte payload (0x12C) is written
                            // as 2C 01 00 00.
                            _sendBuffer[0] = (byte)(length & 0xFF);
                            _sendBuffer[1] = (byte)((length >> 8) & 0xFF);
                            _sendBuffer[2] = (byte)((length >> 16) & 0xFF);
                            _sendBuffer[3] = (byte)((length >> 24) & 0xFF);

                            // Копируем данные в существующий буфер без выделения памяти
                            Buffer.BlockCopy(data, 0, _sendBuffer, 4, length);
                            
                            // Отправляем
                            _stream.Write(_sendBuffer, 0, 4 + length);
                            _stream.Flush();
                        }
                        catch (Exception)
                        {
                            // Write errors are swallowed; a broken link is noticed by the reader
                            // loop or the Update health check.
                            return;
                        }
                    }
                }
            }
        }

        public override bool IsConnected()
        {
            // Returns false after Disconnect even if the socket is still open, which is what stops
            // the reader loop and sends.
            if (_disposed || _userDisconnected || _client == null) return false;
            
            try
            {
                // Both TcpClient.Connected and the socket's Connected reflect the last I/O
                // operation and can lag a silent drop, hence the separate health check.
                return _client.Connected && _stream != null && _client.Client != null && _client.Client.Connected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses zero-wait polls: the socket counts as healthy only if it is writable and has no
        /// pending error condition.
        /// </summary>
        private bool IsConnectionHealthy()
        {
            if (!IsConnected()) return false;

            try
            {
                // Проверяем базовое состояние сокета без блокирующего чтения
                Socket socket = _client?.Client;
                if (socket == null) return false;

                // Быстрая проверка на ошибки сокета
                bool writeReady = socket.Poll(0, SelectMode.SelectWrite);
                bool hasError = socket.Poll(0, SelectMode.SelectError);

                return !hasError && writeReady; // hasError=false means no error, writeReady=true means connection open
            }
            catch
            {
                return false;
            }
        }

        private void CheckAndTriggerReconnect()
        {
            DateTime now = DateTime.Now;

            // Экспоненциальный backoff с полным jitter (миллисекунды)
            int baseDelayMs = RECONNECT_BASE_DELAYS[Math.Min(_reconnectAttempts, RECONNECT_BASE_DELAYS.Length - 1)];

            // Full Jitter: ±25% от базовой задержки (миллисекунды)
            int jitterMs = (int)(baseDelayMs * 0.25 * (_jitterRandom.NextDouble() * 2 - 1)); // ±25%
            // After 2 failed attempts the base is 200 ms and the jitter falls within ±50 ms, so a
            // retry waits 150–250 ms after the last attempt. The 10 ms floor is not reached with
            // these bases.
            TimeSpan delay = TimeSpan.FromMilliseconds(Math.Max(baseDelayMs + jitterMs, 10)); // минимум 10мс

            if (now - _lastReconnectAttempt >= delay)
            {
                TryConnect();
            }
        }

        private void HandleConnectionLost()
        {
            // Returns early when the drop was requested, so a Disconnect or Dispose is not
            // reported as a lost connection through here.
            if (_userDisconnected || _disposed) return;

            CloseConnection();
            OnDisconnected();
        }

        // Connect без дублирования вызовов и без блокировки Update
        private void TryConnect()
        {
            // Single gate for every connect attempt: it is ignored while a worker is in flight,
            // after a user disconnect or after disposal.
            if (_disposed || _userDisconnected || !_shouldBeConnected || _isReconnecting) return;

            // Проверяем соединение ДО попытки подключения
            if (IsConnected())
            {
                _reconnectAttempts = 0; // Сразу сбрасываем попытки
                return;
            }

            _lastReconnectAttempt = DateTime.Now;
            // Set before queuing, so Update calls made before the worker's finally do not queue
            // another attempt.
            _isReconnecting = true;

            // ВСЕ блокирующие операции в фоновом потоке, Update никогда не блокируется
            ThreadPool.QueueUserWorkItem(_ => ConnectWorker());
        }

        private void ConnectWorker()
        {
            try
            {
                // Clears any previous socket and reader before building a new client. This runs on
                // the pool thread, so its join does not block Update.
                CloseConnection();

                _client = new TcpClient
                {
                    NoDelay = true, // Отключаем алгоритм Нейгла для снижения latency
                    SendTimeout = Config.SendTimeoutMs,
                    ReceiveTimeout = Config.ReadTimeoutMs
                };
                
                // Включаем keepalive на уровне сокета
                _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                
                // Отключаем Nagle algorithm для снижения latency
                _client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, true);

                // Неблокирующее подключение с таймаутом

                IAsyncResult result = _client.BeginConnect(Config.Host, Config.Port, null, null);
                // Waits up to 5000 ms; a timeout counts as a failed attempt and feeds the backoff.
                bool success = result.AsyncWaitHandle.WaitOne(CONNECTION_TIMEOUT_MS);

                if (!success)
                {
                    _reconnectAttempts++;
                    CloseConnection();
                    return;
                }

                // EndConnect raises the connect error, which the catch turns into another failed
                // attempt.
                _client.EndConnect(result);
                // The stream is published under _clientLock because Send and the reader read it
                // under the same lock.
                lock (_clientLock)
                {
                    _stream = _client.GetStream();
                    _stream.ReadTimeout = Config.ReadTimeoutMs;
                    _stream.WriteTimeout = Config.SendTimeoutMs;
                }

                // Leftover bytes from a previous connection are discarded, so no frame spans two
                // sockets.
                _messageBuffer.Clear();

                // Запускаем reader thread
                _readerThread = new Thread(ReaderWorker)
                {
                    Name = $"NativeTcp-Reader-{_reconnectAttempts + 1}",
                    IsBackground = true
                };
                // The reader is a background thread, so it does not keep the process alive. Its
                // name uses the attempt count before that count is reset.
                _readerThread.Start();

                // Успешное подключение
                _reconnectAttempts = 0;
                _lastKeepaliveCheck = DateTime.Now;
                // The connect callback runs on this pool thread, not on the caller's thread.
                OnConnected();
            }
            catch (Exception)
            {
                _reconnectAttempts++;
                CloseConnection();
            }
            finally
            {
                // Always released, so a failed or thrown attempt lets Update schedule the next
                // one.
                _isReconnecting = false;
            }
        }

        // Reader с обработкой таймаутов
        private void ReaderWorker()
        {
            try
            {
                // Loops until a stop flag is set or an error or closed socket breaks out; every
                // exit reaches the finally below.
                while (!_disposed && !_userDisconnected && _shouldBeConnected)
                {
                    try
                    {
                        // Проверяем что соединение еще активно
                        if (!IsConnected()) break;

                        NetworkStream currentStream;
                        // Snapshot under the lock so a concurrent CloseConnection cannot null the
                        // stream between the check and the read.
                        lock (_clientLock) currentStream = _stream;

                        if (currentStream == null) break;

                        Socket socket = _client?.Client;
                        if (socket == null) break;

                        // НЕБЛОКИРУЮЩЕЕ ЧТЕНИЕ с минимальным timeout для максимальной скорости
                        bool hasData = socket.Poll(POLL_TIMEOUT_MICROSECONDS, SelectMode.SelectRead);

                        // SelectRead is true both when data is waiting and when the peer has
                        // closed; an Available of zero marks the close.
                        if (hasData)
                        {
                            // Есть данные - читаем их
                            if (socket.Available > 0)
                            {
                                // Reads whatever has arrived, up to 8192 bytes, which may hold
                                // part of a frame or several frames.
                                int bytesRead = currentStream.Read(_readBuffer, 0, _readBuffer.Length);
                                if (bytesRead > 0)
                                {
                                    _messageBuffer.Write(_readBuffer, 0, bytesRead);
                                    ProcessMessages();
                                }
                                else
                                {
                                    // Нет данных - соединение закрыто
                                    break;
                                }
                            }
                            else
                            {
                                // Нет данных - соединение закрыто
                                break;
                            }
                        }
                        else
                        {
                            // Нет данных - проверяем соединение
                            if (!IsConnectionHealthy())
                            {
                                break;
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Any exception ends the loop; recovery is left to the reconnect path in
                        // the finally.
                        break;
                    }
                    catch (System.IO.IOException)
                    {
                        break;
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    catch (Exception) // Другие ошибки, включая NullReferenceException
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Всегда запускаем reconnect, даже если соединение обрывается
                if (!_disposed && !_userDisconnected && _shouldBeConnected)
                {
                    // This runs on the reader thread, and CloseConnection skips joining the
                    // current thread, so it does not wait on itself.
                    HandleConnectionLost();
                }
            }
        }

        private void ProcessMessages()
        {
            // Extracts every complete frame now buffered; a partial frame stays for the next read.
            while (_messageBuffer.AvailableToRead >= 4) // Минимум для длины
            {
                // Читаем длину
                byte[] lengthBytes = new byte[4];
                _messageBuffer.Peek(lengthBytes, 0, 4);
                int messageLength = BitConverter.ToInt32(lengthBytes, 0);

                // An out-of-range length means the stream is out of sync, so everything buffered
                // is dropped rather than parsed.
                if (messageLength < 0 || messageLength > MAX_MESSAGE_SIZE) // Проверка на отрицательную длину и максимальный размер
                {
                    _messageBuffer.Clear(); // Очищаем испорченный буфер
                    return;
                }

                // A header for 10 with 14 bytes buffered yields one 10-byte message; with only 13
                // bytes buffered the loop stops and waits.
                int totalMessageSize = 4 + messageLength;
                if (_messageBuffer.AvailableToRead < totalMessageSize)
                {
                    // Недостаточно данных для полного сообщения - сообщение может быть фрагментировано
                    // Просто выходим и ждем следующих данных
                    break;
                }

                // Пропускаем заголовок длины
                _messageBuffer.Skip(4);

                // Читаем данные
                byte[] messageData = new byte[messageLength];
                _messageBuffer.Read(messageData, 0, messageLength);

                // Frames are delivered on the reader thread, one callback per frame, in arrival
                // order.
                OnReceive(messageData);
            }
        }

        private void CloseConnection()
        {
            Thread readerThread;
            // Используем существующий _clientLock для thread safety
            lock (_clientLock)
            {
                // Takes the reader reference under the lock but joins outside it, because the
                // reader takes _clientLock on every loop and would block on it.
                readerThread = _readerThread;
                _readerThread = null;
                try
                {
                    _stream?.Close();
                    _stream?.Dispose();
                    _stream = null;

                    _client?.Close();
                    _client?.Dispose();
                    _client = null;
                }
                catch
                {
                    // Игнорируем ошибки закрытия
                }
            }

            // Never joins the current thread (a reader closing itself), and waits at most 2000 ms.
            if (readerThread != null && readerThread.IsAlive && readerThread != Thread.CurrentThread)
            {
                readerThread.Join(THREAD_JOIN_TIMEOUT_MS); // Timeout для graceful shutdown
            }
        }

        public override void Dispose()
        {
            if (_disposed) return;
            // Set first so a second Dispose returns immediately and the reader loop and Update
            // stop.
            _disposed = true;

            base.Dispose();
            _shouldBeConnected = false;
            _userDisconnected = true;
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            CloseConnection();
        }
    }

    // Circular buffer для высокопроизводительного TCP-транспорта
    // Использует кольцевой алгоритм вместо постоянного копирования данных
    internal class CircularBuffer
    {
        /// <summary>
        /// Ring invariant: the _count readable bytes start at _readPos and wrap at _capacity, and
        /// _writePos equals (_readPos + _count) mod _capacity. Every public member locks _lock.
        /// </summary>
        private byte[] _buffer;
        private int _capacity;
        private int _readPos;
        private int _writePos;
        private int _count;
        private readonly object _lock = new object();

        public CircularBuffer(int initialCapacity)
        {
            _capacity = initialCapacity;
            _buffer = new byte[initialCapacity];
        }

        // Количество доступных для чтения байт
        public int AvailableToRead
        {
            get
            {
                lock (_lock)
                {
                    return _count;
                }
            }
        }

        // Количество свободного места для записи без изменения размера буфера
        public int AvailableToWrite
        {
            get
            {
                lock (_lock)
                {
                    return _capacity - _count;
                }
            }
        }

        // Запись данных с увеличением буфера
        public void Write(byte[] data, int offset, int count)
        {
            if (data == null || count <= 0) return;

            lock (_lock)
            {
                // Grows before writing whenever free space is short, so a write never overwrites
                // unread bytes; AvailableToWrite re-enters the lock, which Monitor allows.
                if (count > AvailableToWrite)
                {
                    ExpandBuffer(count);
                }

                // Capacity 16, _writePos 12, a 6-byte write: 4 bytes go to 12–15 and 2 to 0–1, and
                // _writePos becomes 2. A write ending exactly at 16 wraps _writePos to 0.
                if (_writePos + count <= _capacity)
                {
                    // Копируем без обертывания
                    Buffer.BlockCopy(data, offset, _buffer, _writePos, count);
                    _writePos = (_writePos + count) % _capacity;
                }
                else
                {
                    // Нужно обернуться: копируем частями
                    int firstPart = _capacity - _writePos;
                    Buffer.BlockCopy(data, offset, _buffer, _writePos, firstPart);
                    Buffer.BlockCopy(data, offset + firstPart, _buffer, 0, count - firstPart);
                    _writePos = count - firstPart;
                }

                _count += count;
            }
        }

        // Чтение данных из буфера (с изменением состояния)
        public int Read(byte[] data, int offset, int count)
        {
            if (data == null || count <= 0) return 0;

            lock (_lock)
            {
                // Copies fewer bytes than requested when less is buffered; the return value is the
                // number copied.
                int available = Math.Min(count, _count);
                
                if (_readPos + available <= _capacity)
                {
                    // Копируем без обертывания
                    Buffer.BlockCopy(_buffer, _readPos, data, offset, available);
                    _readPos = (_readPos + available) % _capacity;
                }
                else
                {
                    // Нужно обернуться: копируем частями
                    int firstPart = _capacity - _readPos;
                    Buffer.BlockCopy(_buffer, _readPos, data, offset, firstPart);
                    Buffer.BlockCopy(_buffer, 0, data, offset + firstPart, available - firstPart);
                    _readPos = available - firstPart;
                }
                
                _count -= available;
                return available;
            }
        }

        // Просмотр данных без изменения состояния буфера
        public void Peek(byte[] data, int offset, int count)
        {
            if (data == null || count <= 0) return;

            lock (_lock)
            {
                // Copies at most the buffered count and leaves _readPos alone; callers check
                // AvailableToRead first to know the request will be filled.
                int available = Math.Min(count, _count);
                
                if (_readPos + available <= _capacity)
                {
                    // Копируем без обертывания
                    Buffer.BlockCopy(_buffer, _readPos, data, offset, available);
                }
                else
                {
                    // Нужно обернуться: копируем частями
                    int firstPart = _capacity - _readPos;
                    Buffer.BlockCopy(_buffer, _readPos, data, offset, firstPart);
                    Buffer.BlockCopy(_buffer, 0, data, offset + firstPart, available - firstPart);
                }
            }
        }

        // Пропуск определенного количества байт в буфере
        public void Skip(int count)
        {
            lock (_lock)
            {
                int available = Math.Min(count, _count);
                
                _readPos = (_readPos + available) % _capacity;
                _count -= available;
            }
        }

        // Очистка буфера
        public void Clear()
        {
            lock (_lock)
            {
                _readPos = 0;
                _writePos = 0;
                _count = 0;
            }
        }

        // Внутреннее расширение буфера
        private void ExpandBuffer(int additionalCapacity)
        {
            // At least doubles: capacity 16384 holding 16000 bytes plus a 1000-byte write gives
            // max(32768, 17384) = 32768.
            int newCapacity = Math.Max(_capacity * 2, _capacity + additionalCapacity);
            byte[] newBuffer = new byte[newCapacity];
            
            // Unwraps the readable bytes to the start of the new array, which is why _readPos
            // resets to 0 and _writePos to _count.
            if (_count > 0)
            {
                // Копируем существующие данные в новый буфер
                if (_readPos + _count <= _capacity)
                {
                    Buffer.BlockCopy(_buffer, _readPos, newBuffer, 0, _count);
                }
                else
                {
                    int firstPart = _capacity - _readPos;
                    Buffer.BlockCopy(_buffer, _readPos, newBuffer, 0, firstPart);
                    Buffer.BlockCopy(_buffer, 0, newBuffer, firstPart, _count - firstPart);
                }
            }
            
            _buffer = newBuffer;
            _capacity = newCapacity;
            _readPos = 0;
            _writePos = _count;
        }
    }
}
