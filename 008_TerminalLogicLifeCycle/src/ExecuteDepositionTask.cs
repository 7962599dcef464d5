/*
 * Runs stored deposition tasks until they succeed or run out of attempts. Construction reports the
 * number of tasks already stored as a TASKS_54 event when ClientMQ exists. Each DoWork call
 * invokes one task. Success removes it. A failure bumps its try count in TaskDataStorage and
 * removes the task once the limit for its type is passed. Any exception removes it at once.
 */
using System;
using System.Threading;
using Terminal.Entities;
using Terminal.Providers.Network;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;

namespace Terminal.Logic.LifeCycle
{
    public class ExecuteDepositionTask : BaseThreadQueue<DepositionTask>
    {
        public static ExecuteDepositionTask Instance { get; }

        static ExecuteDepositionTask()
        {
            try
            {
                Instance = new ExecuteDepositionTask();
            }
            catch (Exception e)
            {
                Logs.AppError.Error(e.ToString());
            }
        }

        private ExecuteDepositionTask() : base(TotalStorage.Instance.TaskData)
        {
            // The event is skipped when nothing is stored or ClientMQ.Instance is null.
            var count = TotalStorage.Instance.TaskData.Count();

            if (count > 0 && ClientMQ.Instance != null)
                ClientMQ.Instance.Send(EventCreator.INSTANCE_TASKS, EventType.TASKS_54, count);
        }

        protected override TimeSpan GetTimeout()
        {
            return TimeSpan.FromSeconds(60);
        }

        protected override QueueItemState DoWork(DepositionTask item)
        {
            Thread.Sleep(2000);
            try
            {
                if (item.Invoke())
                {
                    _storage.Remove(item.Id);
                    return QueueItemState.Processed;
                }

                // Limits by type: CheckBill, TakeBill and TakeBillFile are dropped once the
                // returned count exceeds 9, and DepositToProvider once it exceeds 200. Other types
                // have no limit here and keep returning Repeat.
                var tries = (_storage as TaskDataStorage).UpdateTries(item.Id);

                switch (item.Type)
                {
                    case TaskType.CheckBill:
                    case TaskType.TakeBill:
                    case TaskType.TakeBillFile:
                        if (tries > 9)
                        {
                            _storage.Remove(item.Id);
                            return QueueItemState.Processed;
                        }
                        break;
                    case TaskType.DepositToProvider:
                        if (tries > 200)
                        {
                            _storage.Remove(item.Id);
                            return QueueItemState.Processed;
                        }
                        break;
                }
            }
            catch (Exception)
            {
                _storage.Remove(item.Id);
                return QueueItemState.Processed;
            }

            return QueueItemState.Repeat;
        }
    }
}
