/*
 * Resends failed encashment records to the billing server. On construction, every Incassation
 * stored with Failed status is loaded and enqueued. DoWork then submits them one at a time: on
 * success the record is marked Ok and stored, and otherwise Repeat is returned.
 */
using System;
using System.Threading;
using Terminal.Entities;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;

namespace Terminal.Logic.LifeCycle
{
    public class ExecuteDepositionIncassation : BaseThreadQueue<Incassation>
    {
        private BillingProtocol _protocolJson;

        static ExecuteDepositionIncassation() {
            try
            {
                Instance = new ExecuteDepositionIncassation();
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
            }
        }
        
        public static ExecuteDepositionIncassation Instance { get; }

        /// <summary>
        /// No storage is passed to the base here; the queue is filled from the Failed records
        /// through Enqueue.
        /// </summary>
        private ExecuteDepositionIncassation()
        {
            var queue = TotalStorage.Instance.MoneyEncashmentData.Load(IncassationStatus.Failed);

            _protocolJson = new BillingProtocol();

            foreach (var item in queue)
                Enqueue(item);
        }
         
        protected override TimeSpan GetTimeout()
        {
            return TimeSpan.FromSeconds(0);
        }

        protected override QueueItemState DoWork(Incassation item)
        {
            Thread.Sleep(1000);
            
            var result = _protocolJson.Incassation(item);

            // Any answer other than Ok leaves the stored record as it was.
            if (result == PaymentStatus.Ok)
            {
                item.Status = IncassationStatus.Ok;
                TotalStorage.Instance.MoneyEncashmentData.Store(item);
                return QueueItemState.Processed;
            }
            return QueueItemState.Repeat;
        }
    }
}
