using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using static Terminal.Entities.Extentions;

namespace Terminal.Providers.Network.AsyncTelemetry
{
    /// <summary>
    /// Singleton that owns one TCP socket to the monitoring server; connecting, receiving, sending
    /// and the periodic health check each run on their own threads and share these fields.
    /// </summary>
    public class AsyncTcpClient : IDisposable
    {
        /// <summary>
        /// Static lock guarding _lastCurentMessageId, which Send writes and the receive callback
        /// compares against an incoming ack id.
        /// </summary>
        private static readonly object _lockingObj = new object();
        private const int _receivingBufferSize = 1024;
        private ulong _lastCurentMessageId;
        private byte _noAvailableDataTimes;
        /// <summary>
        /// Counts socket failures on connect; above 10 the domain is resolved again and rotation
        /// restarts from the first address.
        /// </summary>
        private byte _unSuccessfullyConnectedCounter;
        private byte[] _receivingBuffer;
        private IPAddress[] _addresses;
        private volatile bool _connecting;
        /// <summary>
        /// Ids already acknowledged by the server; Send returns true at once for any id in this
        /// list, so a resent event is not sent twice. Nothing removes entries.
        /// </summary>
        private List<ulong> _listMessagesId;
        private List<byte> _listReceivedBytes;
        private AutoResetEvent _resetEventHandler;
        private Socket _socket;
        private int _lastLengthSentData;
        private int _connectedCount;
        private int _port;
        private int _ipCounter;
        private IPEndPoint _remoteEP;
        public event Action<byte[]> OnReceivedData;
        private Thread _sendingThread;
        private Thread _receivingThread;
        private DateTime _lastConnected;
        public bool Connected => _socket != null && _socket.Connected;
        public static AsyncTcpClient Instance { get; private set; }
        static AsyncTcpClient()
        {
            Instance = new AsyncTcpClient();
        }

        private AsyncTcpClient()
        {
            _listMessagesId = new List<ulong>(300);
            _listReceivedBytes = new List<byte>(256);
            _resetEventHandler = new AutoResetEvent(false);
            // Starts at -1 so the first increment in ConnectNow picks address 0.
            _ipCounter = -1;
            // Set three minutes back so ConnectFromOuter's 120 second threshold is already passed
            // right after start.
            _lastConnected = DateTime.Now.AddMinutes(-3);
        }
        /// <summary>
        /// Blocks, retrying every 10 seconds, until the domain resolves to at least one address;
        /// then connects in the background and starts the health check loop.
        /// </summary>
        internal void ConnectInit()
        {
            while (true)
            {
                _addresses = Helper.ResolveDomain(ApplicationConfig.Instance.IP["Monitor1"].Domain);
                if (_addresses != null && _addresses.Any())
                    break;
                Logs.AMQ.Warning($"Не розрезолвилось {ApplicationConfig.Instance.IP["Monitor1"].Domain}");
                Thread.Sleep(10000);
            }
            _port = ApplicationConfig.Instance.IP["Monitor1"].Port;
            _remoteEP = new IPEndPoint(_addresses[0], _port);
            string threadName = Thread.CurrentThread.Name;
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName($"{threadName}/t_42");
                    Connect();
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
            });

            VerifyConnection();
        }
        ~AsyncTcpClient()
        {
            Dispose();
        }
        /// <summary>
        /// Forces a reconnect only when the last successful connect is over 120 seconds old and
        /// none is in progress. The health check then notices the dropped socket.
        /// </summary>
        public void ConnectFromOuter()
        {
            if ((DateTime.Now - _lastConnected).TotalSeconds > 120 && !_connecting)
                Disconnect();
        }
        /// <summary>
        /// Retries ConnectNow every 5 seconds until it succeeds. While _connecting is true, Send
        /// refuses and the error paths skip Disconnect, so reconnects do not overlap.
        /// </summary>
        private void Connect()
        {
            if (_connecting || _remoteEP == null)
            {
                Logs.AMQ.Debug($"Уже происходит подключение к серверу");
                return;
            }


            _connecting = true;
            // Releases any Send blocked waiting for an ack, so it stops waiting during the
            // reconnect.
            _resetEventHandler.Set();
            while (true)
            {
                Logs.AMQ.Info($"Вызов подключения из {Environment.StackTrace}");
                try
                {
                    if (_unSuccessfullyConnectedCounter > 10)
                    {
                        Logs.AMQ.Info($"Обновляем адреса серверов");
                        var addresses = Helper.ResolveDomain(ApplicationConfig.Instance.IP["Monitor1"].Domain);
                        if (addresses.Any())
                            _addresses = addresses;
                        _ipCounter = -1;
                        _unSuccessfullyConnectedCounter = 0;
                    }
                    if (ConnectNow())
                        break;
                }
                catch (ThreadAbortException z)
                {
                    Logs.AMQ.Warning(z.ToString());
                    _socket = null;
                }
                catch (ExecutionEngineException)
                {
                    Logs.Main.Info($"Перезавантажуємо термінал через внутрішню помилку моно");
                    System.Diagnostics.Process.Start("reboot");
                }
                catch (Exception e)
                {
                    Logs.AMQ.Warning(e.ToString());
                    _socket = null;
                }
                Thread.Sleep(5000);
            }
            _resetEventHandler.Reset();
            new Thread(() =>
            {
                try
                {
                    Receive();
                }
                catch (Exception e)
                {
                    Logs.AMQ.Warning(e.ToString());
                }
            })
            { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_170" }.Start();
            // Gives the receive loop time to start before the ConnectedAfterDisconnect event is
            // sent, because that event waits for an ack.
            Thread.Sleep(2000);
            new Thread(() =>
            {
                try
                {
                    Event e = new Event(ApplicationConfig.Instance.Point.Id)
                    {
                        Creator = EventCreator.System,
                        Type = EventType.ConnectedAfterDisconnect,
                        Value = ++_connectedCount,
                        Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    };
                    ClientMQ.Instance.SendEventPrivate(e);
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
            })
            { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_171" }.Start();
            _connecting = false;
        }
        /// <summary>
        /// Runs one connect attempt on a separate thread and gives it up after 60 seconds, so a hung
        /// Connect cannot stall the retry loop (aborted on .NET Framework; on .NET it is left to end,
        /// and the next attempt closes its socket).
        /// </summary>
        private bool ConnectNow()
        {
            bool result = false;
            Thread s = new Thread(() =>
            {
                _noAvailableDataTimes = 0;
                try
                {
                    if (_socket != null)
                    {
                        Disconnect();
                        // Waits 20 seconds after dropping an old socket before opening a new one.
                        Thread.Sleep(20000);
                    }
                    _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    _socket.DontFragment = true;
                    // Round robin over the resolved addresses; each attempt moves to the next one
                    // and wraps to 0.
                    if (++_ipCounter >= _addresses.Length)
                        _ipCounter = 0;
                    _remoteEP = new IPEndPoint(_addresses[_ipCounter], _port);
                    Logs.AMQ.Info($"Намагаємось підключитись до сервера");
                    _socket.Connect(_remoteEP);
                    Logs.AMQ.Info($"Підключились до сервера");
                    _lastConnected = DateTime.Now;
                    _unSuccessfullyConnectedCounter = 0;
                    result = true;
                }
                catch (ThreadAbortException z)
                {
                    _socket = null;
                    Logs.AMQ.Warning(z.ToString());
                }
                catch (Exception e)
                {
                    Logs.AMQ.Error(e.ToString());
                    if (e.Message.Contains("Network subsystem is down"))
                    {
                        Logs.Main.Info($"Перезавантажуємо термінал через проблеми з мережевою підсистемою");
                        System.Diagnostics.Process.Start("reboot");
                        return;
                    }

                    if (e is SocketException)
                    {
                        // Only socket errors count toward re-resolving the domain; other errors
                        // just wait one second.
                        _unSuccessfullyConnectedCounter++;
                        Thread.Sleep(5000);
                    }
                    else
                        Thread.Sleep(1000);
                    _socket = null;
                    result = false;
                }
            })
            { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_172" };
            s.Start();
            s.Join(60000);
            if (s.IsAlive)
            {
#if NETFRAMEWORK
                s.Abort();
#endif
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Clears any partly received frame and, on .NET Framework, aborts the threads blocked in Send
        /// or Receive (other than the calling one) so that they do not keep using the closed socket (on
        /// .NET Send's waits end by their 45 second limits or Connect's release).
        /// </summary>
        private void Disconnect()
        {
            Logs.AMQ.Debug($"Виклик розривання сокета з {Environment.NewLine}{Environment.StackTrace}");
            _listReceivedBytes.Clear();
            try
            {
                _socket.Shutdown(SocketShutdown.Both);
                _socket.Close();
                _socket.Dispose();
            }
            catch (Exception) { }
#if NETFRAMEWORK
            try
            {
                if (_sendingThread != null && _sendingThread != Thread.CurrentThread && _sendingThread.IsAlive) _sendingThread.Abort();
                if (_receivingThread != null && _receivingThread != Thread.CurrentThread && _receivingThread.IsAlive) _receivingThread.Abort();
            }
            catch (Exception) { }
#endif
            _socket = null;
        }



        /// <summary>
        /// Posts one asynchronous read of up to 1024 bytes. ReceiveCallback calls Receive again, so
        /// reads keep going until the socket is dropped.
        /// </summary>
        private void Receive()
        {

            _receivingThread = Thread.CurrentThread;
            try
            {
                _receivingBuffer = new byte[_receivingBufferSize];
                // ReceiveCallback is invoked by BeginReceive itself, also when it completes synchronously.
                _socket.BeginReceive(_receivingBuffer, 0, _receivingBufferSize, SocketFlags.None, ReceiveCallback, null);
            }
            catch (SocketException e)
            {
                Logs.AMQ.Error(e.ToString());
                Thread.Sleep(1100);
                if (!_connecting)
                    Disconnect();
            }
            catch (Exception e)
            {
                Logs.AMQ.Error(e.ToString());
            }
        }
        private void ReceiveCallback(IAsyncResult ar)
        {
            if (!Connected)
                return;
            try
            {
                // When no bytes are waiting, polls up to 15 times at 200 ms for the count to
                // settle; after 6 such empty callbacks in a row the connection is treated as dead.
                if (_socket.Available == 0)
                {
                    var available = _socket.Available;
                    for (byte i = 0; i < 15; i++)
                    {
                        Thread.Sleep(200);
                        if (available == _socket.Available)
                            break;
                        available = _socket.Available;
                    }
                    if (++_noAvailableDataTimes > 6)
                    {
                        if (!_connecting)
                            Disconnect();
                        return;
                    }
                }
                int bytesRead = _socket.EndReceive(ar);
                if (bytesRead > 0)
                {
                    Logs.AMQ.Debug($"Прийшов пакет з сервера");
                    _noAvailableDataTimes = 0;
                    byte[] buffer = new byte[bytesRead];
                    Array.Copy(_receivingBuffer, buffer, bytesRead);
                    _listReceivedBytes.AddRange(buffer);
                    // A frame is 0xFF 0xFF, a 2 byte length in machine byte order, then the
                    // payload. For example FF FF 05 00 followed by 5 bytes holds a 5 byte protobuf
                    // Message. One read may bring several frames (a command and an ack): each complete one is handled.
                    while (_listReceivedBytes.Count >= 4 && _listReceivedBytes[0] == 0xFF && _listReceivedBytes[1] == 0xFF)
                    {
                        ushort length = BitConverter.ToUInt16(new byte[] { _listReceivedBytes[2], _listReceivedBytes[3] }, 0);
                        // Lengths of 1024 or more are rejected and the buffered bytes are thrown
                        // away.
                        if (length < _receivingBufferSize)
                        {
                            if (length <= _listReceivedBytes.Count - 4)
                            {
                                buffer = new byte[length];
                                Array.Copy(_listReceivedBytes.ToArray(), 4, buffer, 0, length);
                                // Removes only the frame just consumed. Bytes of a following frame
                                // stay at the head of the list for the next pass.
                                if (length == (_listReceivedBytes.Count - 4))
                                    _listReceivedBytes.Clear();
                                else _listReceivedBytes.RemoveRange(0, length + 4);
                            }
                            else
                            {
                                // The frame is incomplete, so the bytes are kept and the next read
                                // adds to them.
                                Logs.Networking.Debug($"Заявлена довжина пакету менше за реальну довжину");
                                break;
                            }
                            var receivedData = ProtobufConvertor.Deserialize<Message>(buffer);
                            if (receivedData != null)
                            {
                                if (receivedData.Type == MessageType.Command)
                                    OnReceivedData?.Invoke(receivedData.Data);
                                else if (receivedData.Type == MessageType.EventAck)
                                {
                                    var answer = ProtobufConvertor.Deserialize<Answer>(receivedData.Data);
                                    if (answer != null)
                                    {
                                        lock (_lockingObj)
                                            if (_lastCurentMessageId == answer.Id)
                                            {
                                                Logs.AMQ.Debug($"Отримали підтвердження сервера про отримання події");
                                                _resetEventHandler.Set();
                                            }
                                            else
                                                Logs.AMQ.Debug($"Підтвердження не відноситься до поточної події");
                                        if (!_listMessagesId.Contains(answer.Id))
                                            _listMessagesId.Add(answer.Id);
                                    }
                                    else
                                        Logs.AMQ.Debug($"Підтвердження з сервера не розпарсилось");
                                }
                            }
                            else
                                Logs.AMQ.Debug($"Пакет з сервера не розпарсився");
                        }
                        else
                        {
                            Logs.AMQ.Debug($"Довжина пакету з сервера не відповідає заявленій");
                            _listReceivedBytes.Clear();
                        }
                    }
                    if (_listReceivedBytes.Count > 1 && (_listReceivedBytes[0] != 0xFF || _listReceivedBytes[1] != 0xFF))
                    {
                        Logs.AMQ.Debug($"Початок пакету від сервера не валідний");
                        _listReceivedBytes.Clear();
                    }
                }
                else
                {
                    Logs.AMQ.Debug($"Отримано 0 байтів від сервера");
                    Thread.Sleep(1000);
                }
            }
            catch (SocketException e)
            {
                Logs.AMQ.Error(e.ToString());
                Thread.Sleep(1200);
                if (!_connecting)
                    Disconnect();
                return;
            }
            catch (Exception e)
            {
                Logs.AMQ.Error(e.ToString());
            }
            Receive();
        }
        /// <summary>
        /// Synchronized, so only one frame is on the wire and only one ack is awaited at a time.
        /// Returns true only when the whole frame went out and, for a non-zero id, a matching ack
        /// arrived within 45 seconds.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool Send(byte[] buff, ulong id = 0)
        {
            if (!Connected)
            {
                Logs.AMQ.Debug($"Отмена отправки из-за отсутствия подключения");
                return false;
            }
            if (_connecting)
            {
                Logs.AMQ.Debug($"Отмена отправки из-за происходящего подключения");
                return false;
            }
            _sendingThread = Thread.CurrentThread;
            // An id of 0 marks a message that needs no acknowledgement.
            if (id != default(ulong))
            {
                if (_listMessagesId.Contains(id))
                    return true;
                lock (_lockingObj)
                {
                    _lastCurentMessageId = id;
                    // Clears any earlier signal before the frame goes out, so that only an ack
                    // for this send can release the wait, however soon it arrives.
                    _resetEventHandler.Reset();
                }
            }
            List<byte> listBytes = new List<byte>();
            listBytes.Add(255);
            listBytes.Add(255);
            // The length is cast to ushort, so a payload of 65536 bytes or more gets a wrapped
            // length in its header.
            listBytes.AddRange(BitConverter.GetBytes((ushort)buff.Length));
            listBytes.AddRange(buff);
            buff = listBytes.ToArray();

            try
            {
                var result = _socket.BeginSend(buff, 0, buff.Length, SocketFlags.None, null, null);
                if (result == null)
                    return false;
                if (result.CompletedSynchronously)
                {
                    Logs.AMQ.Debug($"Пакет відправився синхронно");
                    SendCallback(result);
                }
                else
                {
                    Logs.AMQ.Debug($"Очікуємо завершення асинхронного відправлення");
                    if (!result.AsyncWaitHandle.WaitOne(45000))
                    {
                        Logs.AMQ.Debug($"Пакет не відправився асинхронно");
                        Thread.Sleep(1300);
                        if (!_connecting)
                            Disconnect();
                        return false;
                    }
                    Logs.AMQ.Debug($"Пакет відправився асинхронно");
                    SendCallback(result);
                }
            }
            catch (SocketException e)
            {
                Logs.AMQ.Warning(e.ToString());
                Thread.Sleep(1500);
                if (!_connecting)
                    Disconnect();
                return false;
            }
            catch (ThreadAbortException aex)
            {
                Logs.AppError.Warning(aex.ToShortString());
            }
            catch (Exception ex)
            {
                Logs.AMQ.Error(ex.ToString());
                Thread.Sleep(1600);
                return false;
            }
            // _lastLengthSentData is set by SendCallback; a partial or failed send is reported as
            // false.
            if (_lastLengthSentData == buff.Length)
            {
                if (id != default(ulong))
                {
                    Logs.AMQ.Debug($"Очікуємо підтвердження про отримання події сервером");
                    bool result = _resetEventHandler.WaitOne(45000);
                    if (!result)
                    {
                        Thread.Sleep(1700);
                        if (!_connecting)
                            Disconnect();
                    }
                    else if (_connecting)
                        return false;
                    return result;
                }
                else
                    return true;
            }
            else
            {
                Thread.Sleep(2000);
                return false;
            }
        }
        private void SendCallback(IAsyncResult ar)
        {
            if (_socket == null)
                return;
            try
            {
                _lastLengthSentData = _socket.EndSend(ar);
            }
            catch (SocketException e)
            {
                Logs.AMQ.Error(e.ToString());
                _lastLengthSentData = 0;
                Thread.Sleep(1700);
                if (!_connecting)
                    Disconnect();
            }
            catch (Exception e)
            {
                Logs.AMQ.Error(e.ToString());
                _lastLengthSentData = 0;
            }
        }

        /// <summary>
        /// Every 61 seconds, reconnects if the socket is down, or if it is up but Poll reports an
        /// error on it.
        /// </summary>
        private void VerifyConnection()
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Thread.Sleep(61000);
                        if (!Connected)
                        {
                            if (!_connecting)
                            {
                                Connect();
                            }
                            else
                                Logs.AMQ.Warning("Подключение отсутствует");
                        }
                        else
                        {
                            bool result = false;
                            try
                            {
                                // A 1000 microsecond poll, i.e. 1 ms, for an error state on the
                                // socket.
                                if ((_socket.Poll(1000, SelectMode.SelectError)))
                                {
                                    result = true;
                                    Logs.AMQ.Debug("This Socket has an error.");
                                }
                            }
                            catch (SocketException e)
                            {
                                result = true;
                                Logs.AMQ.Error("Error code " + e.ErrorCode);
                            }
                            catch (Exception e)
                            {
                                Logs.AMQ.Error(e.ToString());
                                result = false;
                            }
                            if (result)
                            {
                                Thread.Sleep(1800);
                                Connect();
                            }
                        }
                    }
                }
                catch (ThreadAbortException aex)
                {
                    Logs.AppError.Warning(aex.ToShortString());
                }
                catch (Exception e)
                {
                    Logs.AMQ.Error(e.ToString());
                }
            })
            { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_173" }.Start();
        }
        public void Dispose()
        {
            Logs.AMQ.Debug($"Звільнення сокета через деструктор");
            if (_socket == null)
                return;
            var source = Environment.StackTrace;
            try
            {
                try
                {
                    _socket.Shutdown(SocketShutdown.Both);
                }
                catch (ObjectDisposedException) { }
                catch (Exception e)
                {
                    Logs.AMQ.Error(e + Environment.NewLine + source);
                }
            }
            finally
            {
                if (_socket.Connected)
                    _socket.Close();
                _socket.Dispose();
                _socket = null;
            }
        }
    }

    /// <summary>
    /// Failures are logged and return null or default(T); callers must check for that rather than
    /// catch exceptions.
    /// </summary>
    public static class ProtobufConvertor
    {
        public static byte[] Serialize(object obj)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    ProtoBuf.Serializer.Serialize(stream, obj);
                    return stream.ToArray();
                }
            }
            catch (Exception e)
            {
                Logs.AMQ.Warning(e + Environment.NewLine + JsonConvert.SerializeObject(obj));
            }
            return null;
        }
        /// <summary>
        /// Only ProtoException is caught here; other exceptions reach the caller.
        /// </summary>
        public static T Deserialize<T>(byte[] buff)
        {
            var source = Environment.StackTrace;
            T result = default(T);
            using (MemoryStream stream = new MemoryStream(buff))
            {
                try
                {
                    result = ProtoBuf.Serializer.Deserialize<T>(stream);
                }
                catch (ProtoBuf.ProtoException e)
                {
                    Logs.AMQ.Error("Ошибка десериализации объекта <{0}> " + e + Environment.NewLine + source, typeof(T).Name);
                }
            }
            return result;
        }
    }



    /// <summary>
    /// Envelope inside each frame; Data holds a protobuf Answer for EventAck and the raw command
    /// bytes for Command.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class Message
    {
        [ProtoBuf.ProtoMember(1)]
        public MessageType Type { get; set; }
        [ProtoBuf.ProtoMember(2)]
        public byte[] Data { get; set; }
    }

    [ProtoBuf.ProtoContract]
    public class Answer
    {
        [ProtoBuf.ProtoMember(1)]
        public ulong Id { get; set; }
        [ProtoBuf.ProtoMember(2)]
        public bool Success { get; set; }
        [ProtoBuf.ProtoMember(3)]
        public string Message { get; set; }
    }
}
