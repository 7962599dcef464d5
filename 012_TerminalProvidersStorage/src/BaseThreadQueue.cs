using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    /// <summary>
    /// Представление класса очередности и записи в хранилище данных
    /// </summary>
    public abstract class BaseThreadQueue<T> : IThreadQueue<T>
    {
        /// <summary>
        /// Items are only taken off this queue by Processor; anything added while no worker runs
        /// stays here until Enqueue or Start launches one.
        /// </summary>
        private ConcurrentQueue<T> _queue;
        private Thread _workerThread;
        /// <summary>
        /// Указывает: в работе очередь или не в работе. В работе - true; не в работе - false
        /// </summary>
        private bool _isWork;

        /// <summary>
        /// Объект для работы с базой данных
        /// </summary>
        protected readonly IStorage<T> _storage;
        /// <summary>
        /// Представляет интервал времени между двух последовательных вызовов метода записи данных DoWork
        /// </summary>
        /// <returns>Интервал времени</returns>
        protected abstract TimeSpan GetTimeout(); 
        /// <summary>
        /// Представление интерфейса метода, который вызывается в цикле обработки данных
        /// </summary>
        /// <param name="item">Данные для записи в хранилище данных</param>
        protected abstract QueueItemState DoWork(T item); 
        
        /// <summary>
        /// Событие, указывающее на то, что очередь закончила свою работу
        /// </summary>
        protected event Action SendEventFinished;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="store">Объект для работы с базой данных</param>
        protected BaseThreadQueue(IStorage<T> store)
        {
            // Loading stored items runs on a pool task, so the constructor returns before the
            // queue is filled and Start called right after may find it empty.
            _queue = new ConcurrentQueue<T>();
            _isWork = false;
            _storage = store;
            string threadName = Thread.CurrentThread.Name;
            Task.Run(() => 
            {
                try
                {
                    // The suffix lets log lines from this loader be told apart from the worker
                    // threads.
                    Thread.CurrentThread.SetName(threadName + "/t_43");
                    var items = _storage.Load();
                    foreach (var item in items)
                    {
                        _queue.Enqueue(item);
                    }
                }
                catch(ThreadAbortException e)
                {
                    // Any failure while loading is only logged; the queue then starts empty and
                    // nothing is retried.
                    Logs.AppError.Warning(e.ToShortString());
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
            });
        }

        /// <summary>
        /// Метод для проверки записей в базе данных на предмет пропущенных и записи не обработанных событий терминала
        /// или не обработанных командлов банка
        /// </summary>
        public void VerifyDB()
        {
            // Items are appended without checking what is already queued, so calling this while
            // stored items are still queued puts duplicates in the queue.
            var items = _storage.Load();
            Logs.AMQ.Debug("Получаем застрявшие события из базы");
            foreach (var item in items)
            {
                try
                {
                    _queue.Enqueue(item);
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.Message);
                }
            }
        }

        /// <summary>
        /// Конструктор. Создает очередь.
        /// </summary>
        protected BaseThreadQueue()
        {
            this._queue = new ConcurrentQueue<T>();
            this._isWork = false;
        }
        /// <summary>
        /// Добавляет элемент в очередь
        /// </summary>
        /// <param name="item">Элемент который требуется добавить в очередь</param>
        public void Enqueue(T item)
        {
            string typeName = typeof(T).Name;
            // Only these three type names are written to storage before queuing, so only they
            // survive a restart through Load; other types live in memory only.
            if (typeName == "CommandAnswer" || typeName == "Event" || typeName == "DepositionTask")
            {
                try
                {
                    // A failed write is logged and the item is still queued, so it is processed
                    // but will not be restored after a restart.
                    _storage.Store(item);
                }
                catch (Exception ex)
                {
                    Logs.AppError.Error("Не удалось сохранить в БД {0}. Ошибка: {1}", typeName, ex.ToString());
                }
            }

            _queue.Enqueue(item);

            // _isWork is read and set under the queue lock, the one under which the worker clears
            // it, so an item added as the worker ends still gets a worker.
            lock (_queue)
            {
                if (!_isWork)
                {
                    _isWork = true;
                    _workerThread = new Thread(Processor);
                    _workerThread.IsBackground = true;
                    _workerThread.Name = Thread.CurrentThread.Name + "/t_196";
                    _workerThread.Start();
                }
            }
        }

        /// <summary>
        /// Закрывает очередь
        /// </summary>
        public void Stop()
        {
            if (_isWork)
            {
                _isWork = false;
                if (_workerThread.IsAlive)
                {
                    // The worker gets up to 5 seconds to finish its current step before it is
                    // aborted; it may be sleeping for up to 180 seconds between retries.
                    _workerThread.Join(5000);
#if NETFRAMEWORK
                    _workerThread.Abort();
#endif
                }
            }
        }
        /// <summary>
        /// Запускает очередь
        /// </summary>
        public void Start()
        {
            // A worker starts only when there is something to process and no live worker exists.
            if (!_isWork && !_queue.IsEmpty && (_workerThread == null || !_workerThread.IsAlive))
            {
                this._workerThread = new Thread(Processor);
                _workerThread.IsBackground = true;
                _workerThread.Name = Thread.CurrentThread.Name + "/t_197";
                _workerThread.Start();
            }
            else if (typeof(T).Name == "EventStruct")
                SendEventFinished?.Invoke();
        }
        /// <summary>
        /// Представление цикла, в котором вызывается метод работы с базой данных
        /// </summary>
        private void Processor()
        {
            // Set here as well because Start launches the worker without setting the flag itself.
            _isWork = true;
            try
            {
                // Each item runs on its own thread so that a hung DoWork can be cut off by the
                // timeout instead of blocking the whole queue.
                while (!_queue.IsEmpty)
                {
                    if (!_isWork)
                    {
                        break;
                    }
                    T item;
                    if (!_queue.TryDequeue(out item))
                    {
                        continue;
                    }
                    // If the work thread is aborted before it assigns a result, the item counts as
                    // failed and is retried.
                    QueueItemState itemState = QueueItemState.ErrorAndTryAgain;
                    bool shouldRepeat = false;
                    Thread thread = new Thread(obj =>
                    {                        
                        itemState = DoWork((T)obj);
                    });
                    thread.IsBackground = true;
                    thread.Name = Thread.CurrentThread.Name + "/t_198";
                    shouldRepeat = true;
                    thread.Start(item);
                    // A zero or negative timeout from GetTimeout falls back to a 60 second limit
                    // below.
                    if (GetTimeout().Ticks > TimeSpan.FromSeconds(0).Ticks)
                    {
                        thread.Join(GetTimeout());
                        if (thread.IsAlive)
                        {
                            Logs.Main.Info("Возвращаем елемент {0} в очередь", typeof(T).Name);
                            // The item is queued again before the abort (.NET Framework only; on .NET the thread is
                            // left to end on its own), so it is retried at the
                            // back of the queue even if DoWork had partly completed.
                            _queue.Enqueue(item);
#if NETFRAMEWORK
                            thread.Abort();
#endif
                            shouldRepeat = false;
                        }
                        else if (itemState == QueueItemState.ErrorAndTryAgain)
                        {
                            Logs.Main.Info("Возвращаем елемент {0} в очередь", typeof(T).Name);
                            _queue.Enqueue(item);
                            shouldRepeat = false;
                        }
                    }
                    else
                    {
                        thread.Join(60000);
                        if (thread.IsAlive)
                        {
                            Logs.Main.Info("Возвращаем елемент {0} в очередь", typeof(T).Name);
                            _queue.Enqueue(item);
#if NETFRAMEWORK
                            thread.Abort();
#endif
                            shouldRepeat = false;
                        }
                        else if (itemState == QueueItemState.ErrorAndTryAgain)
                        {
                            Logs.Main.Info("Возвращаем елемент {0} в очередь", typeof(T).Name);
                            _queue.Enqueue(item);
                            shouldRepeat = false;
                        }
                    }
                    // Stop clears _isWork; checking after each item keeps the worker from sleeping
                    // when a stop was asked for.
                    if (!_isWork)
                    {
                        break;
                    }
                    // A pause follows only a failure or timeout: 180 seconds for these payment and
                    // cash types, 60 seconds for the rest. Successful items go straight on to the
                    // next one.
                    if (!shouldRepeat)
                    {
                        switch (typeof(T).Name)
                        {
                            case "Payment":
                            case "PaymentsInBasket":
                            case "DepositionTask":
                            case "Incassation":
                            case "PosEncashment":
                                Thread.Sleep(180_000);
                                break;
                            default:
                                Thread.Sleep(60_000);
                                break;
                        }

                    }
                }
                if (typeof(T).Name == "EventStruct")
                    SendEventFinished?.Invoke();
            }
            catch (ThreadAbortException e)
            {
                Logs.AppError.Warning(e.ToShortString());
            }
            catch (Exception e)
            {
                Logs.AppError.Warning((e == null ? null : e.ToString()) + " " + this); 
            }
            // Cleared under the queue lock on every exit path so that the next Enqueue or Start
            // can launch a new worker; an item added after the last check gets a new worker here
            // unless Stop was asked for.
            lock (_queue)
            {
                if (_isWork && !_queue.IsEmpty)
                {
                    _workerThread = new Thread(Processor);
                    _workerThread.IsBackground = true;
                    _workerThread.Name = Thread.CurrentThread.Name;
                    _workerThread.Start();
                }
                else
                    _isWork = false;
            }
        }
    }
}
