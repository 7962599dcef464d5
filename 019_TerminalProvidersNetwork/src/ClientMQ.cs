/*
 * Links the terminal to its server over two channels: AsyncTcpClient is the first path, and an
 * ActiveMQ broker reached through Apache.NMS is the fallback for events and a second source of
 * commands. A single instance is built by the static constructor. Its constructor starts the TCP
 * connect, a one-shot 60-second reconnect timer that drives Connect, a per-minute ping loop and a
 * delayed database check. Commands from either channel go to one shared CommandProcessor. Events
 * and command answers go either straight to SendEventPrivate or through two storage-backed retry
 * queues whose DoWork locks the same ClientMQ instance. The answer queue is started after each
 * successful broker connect and also whenever the event queue signals it finished.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Terminal.Service.Loging;
using System.Collections.Generic;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.Service.Settings;
using Terminal.Providers.Storage;
using Terminal.Providers.Network.AsyncTelemetry;
using Apache.NMS;

using Timer = System.Timers.Timer;
using Message = Terminal.Providers.Network.AsyncTelemetry.Message;
using MessageType = Terminal.Providers.Network.AsyncTelemetry.MessageType;
using System.Threading.Tasks;
using Terminal.ManagerApplication;

namespace Terminal.Providers.Network
{
    public class ClientMQ
    {
        /// <summary>
        /// If the private constructor throws, the type initializer fails and every later access to
        /// ClientMQ raises TypeInitializationException.
        /// </summary>
        public static ClientMQ Instance { get; }
        private readonly ushort _pointId;
        private readonly ushort _memberId;
        /// <summary>
        /// One-shot (AutoReset false) timer whose Elapsed runs Connect; each failure path starts it
        /// again, so attempts repeat roughly every 60 s plus the 20 s pause inside Connect.
        /// </summary>
        private readonly Timer _reconectTimer;
        private readonly IThreadQueue<CommandAnswer> _deliveryCommandAnswer;
        private readonly IThreadQueue<Event> _deliveryEvent;
        /// <summary>
        /// Ping threshold in minutes, counted by Timer_Elapsed; never below 10.
        /// </summary>
        private readonly Byte _pingInterval;
        private readonly string _domain;
        private readonly string _telemetry;
        private readonly int _port;
        private ISession _session;
        private IConnectionFactory _factory;
        private IConnection _connection;
        private IMessageConsumer _commandConsumer;
        private IMessageProducer _telemetryProducer;
        /// <summary>
        /// Minutes since the counter was last zeroed; Timer_Elapsed increments it and
        /// SendEventPrivate resets it.
        /// </summary>
        private Byte _tickForPing;
        /// <summary>
        /// Restart requests over the process lifetime; AddCommandRestart kills the process on the
        /// 11th.
        /// </summary>
        private static byte _tryExecutingCommand;
        /// <summary>
        /// True while Connect builds the broker connection; SendEventPrivate checks it before
        /// starting the timer or using the producer.
        /// </summary>
        private bool _connectingAMQ;
        private static CommandProcessor _commandProcessor;
        /// <summary>
        /// Seconds since midnight at the start of the last connect attempt.
        /// </summary>
        private double _lastTime;
        /// <summary>
        /// Ids of commands already received over TCP, so OnReceivedCommand can acknowledge repeats
        /// without running them again.
        /// </summary>
        private List<uint> _commandsFromServer;

        static ClientMQ()
        {
            Instance = new ClientMQ();
        }

        private ClientMQ()
        {
            try
            {
                Logs.AMQ.Info("Вызов конструктора");
                _telemetry = "";
                _commandsFromServer = new List<uint>(5);
                // TCP commands are handled by OnReceivedCommand, subscribed before the thread
                // below starts the TCP connect.
                AsyncTcpClient.Instance.OnReceivedData += OnReceivedCommand;
                string thname = Thread.CurrentThread.Name;
                var t2 = new Thread(() =>
                {
                    try
                    {
                        Thread.CurrentThread.SetName(thname + "/t_39");
                        // The TCP connect only runs when a point with a non-zero id is configured;
                        // failures are only logged.
                        if (ApplicationConfig.Instance.Point != null && ApplicationConfig.Instance.Point.Id != 0)
                            AsyncTcpClient.Instance.ConnectInit();
                    }
                    catch (Exception e1)
                    {
                        Logs.AppError.Warning(e1.ToString());
                    }
                }) { IsBackground = true };
                t2.Start();

                IP_address mqIP = ApplicationConfig.Instance.IP["MQ"];
                _domain = mqIP.Domain;
                _port = mqIP.Port;

                // When network settings exist but have no telemetry topic, the default is written
                // back to settings storage; with no settings at all the default is used without
                // storing.
                if (ApplicationConfig.Instance.NetworkSettings != null &&
                    String.IsNullOrEmpty(ApplicationConfig.Instance.NetworkSettings.TelemetryTopic))
                {
                    _telemetry = "TelemetryB";
                    NetworkSettings ns = ApplicationConfig.Instance.NetworkSettings;
                    ns.TelemetryTopic = _telemetry;
                    TotalStorage.Instance.SettingsData.Store(ns);
                }
                else
                    _telemetry = ApplicationConfig.Instance.NetworkSettings?.TelemetryTopic ?? "TelemetryB";
                _reconectTimer = new Timer(60000) { AutoReset = false };
                _reconectTimer.Elapsed += Connect;
                // Items stay in the given storage until DoWork removes them after a successful
                // send.
                _deliveryCommandAnswer = new DeliveryCommandAnswerQueue(this, TotalStorage.Instance.CommandsAnswer);
                _deliveryEvent = new DeliveryEventQueue(this, TotalStorage.Instance.EventsData, StartAnswerQueue);
                _commandProcessor = new CommandProcessor(this);
                // Started before the ids below are read; Connect only runs 60 s later.
                _reconectTimer.Start();

                _pointId = (ushort)(ApplicationConfig.Instance.Point?.Id ?? 0);
                _memberId = (ushort)(ApplicationConfig.Instance.Point?.MemberId ?? 0);
                // A missing point or a PingInterval under 10 gives 10; for example 5 becomes 10
                // and 15 stays 15.
                _pingInterval = (Byte)((ApplicationConfig.Instance.Point?.PingInterval ?? 0) < 10
                    ? 10
                    : ApplicationConfig.Instance.Point.PingInterval);
            }
            catch (Exception e)
            {
                Logs.AppError.Fatal(e.ToString());
                throw;
            }

            // The ping loop never returns, so it holds one thread-pool thread for the process
            // lifetime.
            Task.Run(() =>
            {
                try
                {
                    Timer_Elapsed();
                }
                catch (ThreadAbortException e1)
                {
                    Logs.AppError.Warning(e1.ToShortString());
                }
                catch (Exception e1)
                {
                    Logs.AppError.Warning(e1.ToString());
                }
            });

            string thname1 = Thread.CurrentThread.Name;
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(thname1 + "/t_40");
                    // VerifyDB on the event queue runs once, two minutes after construction.
                    Thread.Sleep(120000);
                    _deliveryEvent.VerifyDB();
                }
                catch (ThreadAbortException e1)
                {
                    Logs.AppError.Warning(e1.ToShortString());
                }
                catch (Exception e1)
                {
                    Logs.AppError.Warning(e1.ToString());
                }
            });
        }

        private void StartAnswerQueue()
        {
            _deliveryCommandAnswer.Start();
        }

        /// <summary>
        /// Runs on the timer's thread. It disposes any previous consumer, producer, session and
        /// connection, logging errors only, then waits 20 s and opens a new connection and
        /// subscriptions. The queues and command processor start only after a successful connect
        /// and a further 6 s pause. Any exception clears _connectingAMQ and starts the reconnect
        /// timer again.
        /// </summary>
        private void Connect([CanBeNull]object sender, System.Timers.ElapsedEventArgs e)
        {
            _connectingAMQ = true;
            try
            {
                Logs.AMQ.Info("Пытаемся подключиться к AMQ");
                try
                {
                    if (_commandConsumer != null) _commandConsumer.Dispose();
                    if (_telemetryProducer != null) _telemetryProducer.Dispose();
                    if (_session != null) _session.Dispose();
                    if (_connection != null) _connection.Dispose();
                }
                catch (Exception e1)
                {
                    Logs.AMQ.Warning("Ошибка освобождения ресурсов (Dispose) {0}", e1.Message);
                }
                Thread.Sleep(20000);
                // Read by the 60-second guard in SendEventPrivate; an attempt at 10:00:00 stores
                // 36000.
                _lastTime = DateTime.Now.TimeOfDay.TotalSeconds;
                _factory = new NMSConnectionFactory(new Uri("activemq:tcp://" + _domain + ":" + _port+ "?wireFormat.maxInactivityDuration=300000"));
                _connection = _factory.CreateConnection();
                _connection.ClientId = "Point_" + _pointId;
                _connection.ExceptionListener += ConnectionExceptionListener;
                _connection.ConnectionInterruptedListener += ConnectionInterruptedListener;
                _connection.ConnectionResumedListener += ConnectionResumedListener;
                _connection.Start();
                _session = _connection.CreateSession();
                // Topics are per member and point; member 7, point 42 and the default prefix give
                // TelemetryB.7.42.
                var telemetryTopic = _session.GetTopic($"{_telemetry}.{_memberId}.{_pointId}");
                _telemetryProducer = _session.CreateProducer(telemetryTopic);
                var commandTopic = _session.GetTopic($"CommandR.{_memberId}.{_pointId}");
                // Durable subscription named TerminalN.member.point under this ClientId, with
                // selector "2 > 1", which matches every message, and noLocal false.
                _commandConsumer = _session.CreateDurableConsumer(commandTopic, $"TerminalN.{_memberId}.{_pointId}", "2 > 1",
                    false);
                _commandConsumer.Listener += CommandConsumerListener;
                _session.GetTopic($"AnswerO.{_memberId}.{_pointId}");
                Logs.AMQ.Info("Подключились к AMQ");
                _connectingAMQ = false;
                Thread.Sleep(6000);
                _deliveryEvent.Start();
                _deliveryCommandAnswer.Start();
                _commandProcessor.Start();
            }
            catch (NMSConnectionException e1)
            {
                _connectingAMQ = false;
                Logs.AMQ.Warning("NMSConnectionException {0}", e1.Message);
                _reconectTimer.Start();
            }
            catch (Exception e1)
            {
                _connectingAMQ = false;
                Logs.AMQ.Warning("Exception in connection to AMQ {0}", e1.Message);
                _reconectTimer.Start();
            }
        }

        private void ConnectionResumedListener()
        {
        }

        private void ConnectionInterruptedListener()
        {
        }

        /// <summary>
        /// Only starts the reconnect timer; Connect does the disposal and reconnect.
        /// </summary>
        private void ConnectionExceptionListener(Exception exception)
        {
            Logs.AMQ.Warning("ConnectionException {0}" + exception.Message);
            _reconectTimer.Start();
        }

        /// <summary>
        /// Adds one each minute and sends a Ping once the count reaches _pingInterval. With
        /// interval 10, a ping goes out at minute 10 and then every minute until SendEventPrivate
        /// zeroes the counter.
        /// </summary>
        private void Timer_Elapsed()
        {
            while (true)
            {
                if (++_tickForPing >= _pingInterval)
                    Send(EventCreator.Terminal, EventType.Ping);
                Thread.Sleep(60000); // 1 минута
            }
        }

        /// <summary>
        /// Broker commands arrive as JSON text, and the cast requires an ITextMessage; unlike
        /// OnReceivedCommand, there is no duplicate check or acknowledgement here.
        /// </summary>
        private static void CommandConsumerListener(IMessage message)
        {
            string commands = ((ITextMessage)message).Text;
            _commandProcessor.Enqueue(JsonConvert.DeserializeObject<CommandExecuter>(commands));
        }

        // Получение данных и десериализация
        private void OnReceivedCommand(byte[] buff)
        {
            var command = ProtobufConvertor.Deserialize<CommandExecuter>(buff);
            // A null result is dropped without acknowledgement.
            if (command == null) return;
            Logs.AMQ.Info("Поступила команда: " + JsonConvert.SerializeObject(command));
            // A repeated id is acknowledged again but not queued again; id 17 arriving twice runs
            // once and is acknowledged twice.
            if (_commandsFromServer.Contains(command.CommandId))
            {
                Logs.AMQ.Warning("Команда "+ command.CommandId+" уже выполнялась ранее");
                SendSubmitCommand(command.CommandId);
            }
            else
            {
                _commandsFromServer.Add(command.CommandId);
                _commandProcessor.Enqueue(command);
                Logs.AMQ.Debug("Command type " + command.CommandType);
                SendSubmitCommand(command.CommandId);
            }
        }

        /// <summary>
        /// Acknowledges on a separate task so the caller does not wait. It sends a CommandAck
        /// message carrying an Answer with this id and Success true, tried up to 3 times with 5 s
        /// after each failed try.
        /// </summary>
        private static void SendSubmitCommand(uint commandId)
        {
            string thname = Thread.CurrentThread.Name;
            Task.Run(() =>
           {
               try
               {
                   Thread.CurrentThread.SetName(thname + "/t_41");

                   var answerMessage = new Message
                   {
                       Type = MessageType.CommandAck
                   };

                   var commandAnswer = new Answer
                   {
                       Id = commandId,
                       Success = true
                   };

                   answerMessage.Data = ProtobufConvertor.Serialize(commandAnswer);

                   Logs.AMQ.Debug(answerMessage.Data.ToHexString());

                   for (byte i = 0; i < 3; i++)
                   {
                       var bufferAnswer = ProtobufConvertor.Serialize(answerMessage);

                       Logs.AMQ.Debug("Повний Message " + bufferAnswer.ToHexString());

                       if (AsyncTcpClient.Instance.Send(bufferAnswer))
                       {
                           Logs.AMQ.Info("Подтвердили получение команды");
                           break;
                       }

                       Thread.Sleep(5000);
                   }
               }
               catch (Exception e1)
               {
                   Logs.AppError.Warning(e1.ToString());
               }
           });
        }

        /// <summary>
        /// Посылает или кладет в очередь ответ на команду
        /// </summary>
        public bool SendCommandAnswer(CommandAnswer answer)
        {
            // Returns true once queued; the send happens later in
            // DeliveryCommandAnswerQueue.DoWork.
            _deliveryCommandAnswer.Enqueue(answer);
            Logs.AMQ.Info("Ответ на команду добавлен");
            return true;
        }

        /// <summary>
        /// Wraps the answer as a SendAnswerCommand event and sends it synchronously; the result
        /// tells the answer queue whether to remove it from storage.
        /// </summary>
        internal bool SendCommandAnswerPrivate(CommandAnswer answer)
        {
            var @event = new Event(ApplicationConfig.Instance.Point.Id)
            {
                Creator = EventCreator.Terminal,
                Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Type = EventType.SendAnswerCommand,
                Value = answer,
                PointId = _pointId,
                MemberId = _memberId,
            };
            return SendEventPrivate(@event);
        }

        /// <summary>
        /// Отсылает событие на сервер.
        /// </summary>
        private void SendEvent(Event @event)
        {
            // Start-transaction, ping, log-range and money-collection events go straight to
            // SendEventPrivate with no storage or queue retry; all others go to the event queue.
            var t = new Thread(() =>
            {
                try
                {
                    // The Log..LogTrasactions test depends on the numeric order of EventType
                    // values.
                    if (@event.Type == EventType.StartTransaction ||
                        @event.Type == EventType.Ping ||
                        (@event.Type >= EventType.Log && @event.Type <= EventType.LogTrasactions) ||
                        @event.Type == EventType.MoneyCollection)
                        SendEventPrivate(@event);
                    else
                        _deliveryEvent?.Enqueue(@event);
                }
                catch (ThreadAbortException e1)
                {
                    Logs.AppError.Warning(e1.ToShortString());
                }
                catch (Exception e1)
                {
                    Logs.AppError.Warning(e1.ToString());
                }
            }) {IsBackground = true, Name = Thread.CurrentThread.Name + "/t_169"};
            try
            {
                t.Start();
            }
            catch (Exception e1)
            {
                Logs.AppError.Warning(e1.ToString());
            }
        }

        /// <summary>
        /// Отсылает событие на сервер.
        /// </summary>
        /// <returns>True - если получилось отсылка, иначе - false</returns>
        internal bool SendEventPrivate(Event @event)
        {
            // Always stamps this client's point and member ids, replacing any set by the caller.
            @event.PointId = _pointId;
            @event.MemberId = _memberId;
            if (@event.Type == EventType.Ping)
                @event.Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string eventString = @event.ToString();

            Message message = new Message();
            message.Type = MessageType.Event;

            // With a Value, a copy of the event is sent with Value serialized separately into
            // Buff; ID, date, creator, type and ids are copied.
            if (@event.Value != null)
            {
                Event ev = new Event(0u)
                {
                    Creator = @event.Creator,
                    Date = @event.Date,
                    ID = @event.ID,
                    MemberId = @event.MemberId,
                    PointId = @event.PointId,
                    Type = @event.Type,
                    Buff = ProtobufConvertor.Serialize(@event.Value)
                };

                message.Data = ProtobufConvertor.Serialize(ev);
            }
            else
                message.Data = ProtobufConvertor.Serialize(@event);

            var bufferEvent = ProtobufConvertor.Serialize(message);
            // Events that cannot be serialized are dropped from storage: for a command answer
            // every stored answer is removed, otherwise only this event's record.
            if (bufferEvent == null)
            {
                if (@event.Type == EventType.SendAnswerCommand) TotalStorage.Instance.CommandsAnswer.RemoveAll();
                else TotalStorage.Instance.EventsData.Remove(@event.ID);
                return false;
            }
            else
            {
                Logs.AMQ.Debug("\nСериализовали {0} в protobuff " + bufferEvent.ToHexString(), eventString);
            }

            bool result = false;
            // Up to three TCP attempts with 10 s after each failure, including the last, so a full
            // failure costs about 30 s.
            for (byte i = 0; i < 3; i++)
            {
                result = AsyncTcpClient.Instance.Send(bufferEvent, @event.ID);
                if (result)
                {
                    break;
                }
                Thread.Sleep(10000);
            }

            if (result)
            {
                Logs.AMQ.Info("Событие {0} получено сервером\n", eventString);
                // The ping counter resets only for types numerically above AddMoney; command
                // answers never notify the watchdog.
                if (@event.Type > EventType.AddMoney) _tickForPing = 0;
                if (@event.Type != EventType.SendAnswerCommand)
                    Entities.TcpClientForWatchdog.Send();

                return true;
            }

            // Undeliverable events older than two days count as sent so the queue removes them; an
            // event dated three days ago returns true here.
            var eventDate = DateTime.Parse(@event.Date);
            if (eventDate.AddDays(2) < DateTime.Now)
                return true;
            // Money-collection events never fall back to the broker.
            if (@event.Type == EventType.MoneyCollection)
                return false;
            // No producer yet: start a reconnect unless one is running, pause 5 s, and report
            // failure.
            if (_telemetryProducer == null)
            {
                if (!_connectingAMQ)
                    _reconectTimer.Start();

                Thread.Sleep(5000);
                return false;
            }
            // A producer exists but a reconnect is in progress: wait 20 s and report failure.
            if (_connectingAMQ)
            {
                Thread.Sleep(20000);
                return false;
            }
            try
            {
                var textMessage = _telemetryProducer.CreateTextMessage();
                textMessage.NMSMessageId = ApplicationConfig.Instance.Point.Id +
                                           DateTime.Now.Subtract(new DateTime(2015, 1, 1)).Milliseconds.ToString();
                // Sent persistent with normal priority and a 5-minute time-to-live; the body is
                // the event's ToString text.
                textMessage.NMSDeliveryMode = MsgDeliveryMode.Persistent;
                textMessage.Text = eventString;
                textMessage.NMSPriority = MsgPriority.Normal;
                textMessage.NMSTimestamp = DateTime.Now;
                textMessage.NMSType = "EventStruct";
                _telemetryProducer.Send(textMessage, MsgDeliveryMode.Persistent, MsgPriority.Normal,
                    new TimeSpan(0, 5, 0));
                if (@event.Type > EventType.AddMoney) _tickForPing = 0;
                Logs.AMQ.Info("Событие {0} отправлено через amq", textMessage.Text);
                if (@event.Type != EventType.SendAnswerCommand)
                    Entities.TcpClientForWatchdog.Send();

                return true;
            }
            catch (Exception e1)
            {
                Logs.AMQ.Error("Ошибка {0} отправки события {1}", e1.Message, eventString);
                // An error mentioning the DateUtils initializer queues a program restart.
                if (e1.Message.Contains("initializer for Apache.NMS.Util.DateUtils"))
                {
                    AddCommandRestart("проблемы с AMQ");
                }
                // A reconnect starts when the connection is reported closed, or when more than 60
                // s have passed since the last attempt (_lastTime 36000, now 36061). In both cases
                // this happens only if no connect is running.
                if ((e1.Message == "The connection is already closed!" && !_connectingAMQ) ||
                    (!_connectingAMQ && _lastTime + 60 < DateTime.Now.TimeOfDay.TotalSeconds))
                {
                    _reconectTimer.Start();
                }
                Thread.Sleep(15000);
            }
            return false;
        }

        /// <summary>
        /// Truncates string values to 500 characters, so an 800-character message keeps its first
        /// 500. It stamps local time as yyyy-MM-dd HH:mm:ss and hands off to SendEvent, so the
        /// caller never waits for delivery.
        /// </summary>
        public void Send(EventCreator creator, EventType type, object value = null)
        {
            string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            string s = value as string;
            if (s != null && s.Length > 500)
                value = s.Substring(0, 500);

            // Requires ApplicationConfig.Instance.Point to be set.
            var ev = new Event(ApplicationConfig.Instance.Point.Id)
            { Creator = creator, Type = type, Value = value, Date = date };
            SendEvent(ev);
        }

        /// <summary>
        /// Counts calls only while a command processor exists, and the 11th call kills the process.
        /// A reason equal to the literal compared below also kills the process right after logging.
        /// </summary>
        public static void AddCommandRestart(string reason)
        {
            if (_commandProcessor != null)
            {
                if(++_tryExecutingCommand > 10)
                {
                    Process.GetCurrentProcess().Kill();
                    return;
                }
                Logs.Main.Info("Перезагружаем программу по причине {0}", reason);
                if (reason == "проблемы с отправкой пинга")
                    Process.GetCurrentProcess().Kill();
                // Local commands get a 32-bit id from the first four bytes of a new GUID.
                var command = new CommandExecuter
                {
                    CommandId = BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0),
                    CommandType = CommandType.Restart
                };
                _commandProcessor?.Enqueue(command);
            }
        }

        /// <summary>
        /// Queues a Reboot command; there is no call counter or kill path, and nothing happens
        /// before the processor exists.
        /// </summary>
        public static void AddCommandReboot(string reason)
        {
            if (_commandProcessor != null)
            {
                Logs.Main.Info("Перезагружаем терминал по причине {0}", reason);
                var command = new CommandExecuter
                {
                    CommandId = BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0),
                    CommandType = CommandType.Reboot
                };
                _commandProcessor.Enqueue(command);
            }
        }

        public static void AddCommandShutdown(string reason = "")
        {
            if (_commandProcessor != null)
            {
                // An empty reason only suppresses the log line; the command is queued either way.
                if (reason != "") Logs.Main.Info("Выключаем терминал по причине {0}", reason);
                var command = new CommandExecuter
                {
                    CommandId = BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0),
                    CommandType = CommandType.Shutdown
                };
                _commandProcessor?.Enqueue(command);
            }
        }


        /// <summary>
        /// Queues any command type with optional parameters under a fresh GUID-derived id; does
        /// nothing until the command processor exists.
        /// </summary>
        public static void AddAnyCommand(CommandType typeCommand, Dictionary<string, string> param = null)
        {
            if (_commandProcessor != null)
            {
                var command = new CommandExecuter
                {
                    CommandId = BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0),
                    CommandType = typeCommand,
                    Params = param
                };
                _commandProcessor?.Enqueue(command);
            }
        }
    }

    public class DeliveryCommandAnswerQueue : BaseThreadQueue<CommandAnswer>
    {
        private readonly ClientMQ _client;

        public DeliveryCommandAnswerQueue(ClientMQ client, IStorage<CommandAnswer> storage) : base(storage)
        {
            _client = client;
        }

        /// <summary>
        /// Timeout handed to the base queue: 60 s for answers against 90 s for events.
        /// </summary>
        protected override TimeSpan GetTimeout()
        {
            return TimeSpan.FromSeconds(60);
        }

        protected override QueueItemState DoWork(CommandAnswer item)
        {
            // Both delivery queues lock the same ClientMQ instance, so they never send at the same
            // time.
            lock (_client)
            {
                try
                {
                    Thread.Sleep(100);
                    if (_client.SendCommandAnswerPrivate(item))
                    {
                        try
                        {
                            _storage.Remove(item.CommandId, (int)item.State);
                        }
                        catch (ThreadAbortException)
                        {
                            Logs.DataBase.Warning("Проблемы с удалением отправленных событий");
                            Logs.Main.Warning("Перезагружаем терминал из-за проблем с железом");
                            Manager.Reboot();
                        }
                        return QueueItemState.Success;
                    }
                }
                catch (ThreadAbortException e1)
                {
                    Logs.AppError.Warning(e1.ToShortString());
                }
                catch (Exception e1)
                {
                    Logs.AppError.Warning(e1.ToString());
                }
                // Both a failed send and an exception ask the base queue to retry the item.
                return QueueItemState.ErrorAndTryAgain;
            }
        }
    }

    public class DeliveryEventQueue : BaseThreadQueue<Event>
    {
        private readonly ClientMQ _client;
        private Action _callBackStartAnswersQueue;

        public DeliveryEventQueue(ClientMQ client, IStorage<Event> storage, Action callBackStartAnswersQueue) : base(storage)
        {
            _client = client;
            // When the base queue raises SendEventFinished, the ClientMQ callback starts the
            // answer queue.
            base.SendEventFinished += SendEventFinishedThis;
            _callBackStartAnswersQueue = callBackStartAnswersQueue;
        }

        protected override TimeSpan GetTimeout()
        {
            return TimeSpan.FromSeconds(90);
        }

        private void SendEventFinishedThis()
        {
            _callBackStartAnswersQueue();
        }

        protected override QueueItemState DoWork(Event item)
        {
            lock (_client)
            {
                try
                {
                    Thread.Sleep(100);
                    if (_client.SendEventPrivate(item))
                    {
                        try
                        {
                            // Also removes events that SendEventPrivate reported as sent because
                            // they were older than two days.
                            _storage.Remove(item.ID);
                        }
                        catch (ThreadAbortException)
                        {
                            Logs.DataBase.Warning("Проблемы с удалением отправленных событий");
                            Logs.Main.Warning("Перезагружаем терминал из-за проблем с железом");
                            Manager.Reboot();
                        }

                        return QueueItemState.Success;
                    }
                }
                catch (ThreadAbortException e1)
                {
                    Logs.AppError.Warning(e1.ToShortString());
                }
                catch (Exception e1)
                {
                    Logs.AppError.Warning(e1.ToString());
                }
                return QueueItemState.ErrorAndTryAgain;
            }
        }
    }
}
