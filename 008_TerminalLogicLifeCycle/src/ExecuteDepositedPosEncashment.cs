/*
 * Keeps a singleton queue that sends POS encashment records to billing. Records that are ready are
 * loaded from storage when the instance is built, and each item counts as done only when billing
 * accepts it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Terminal.Entities;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;

namespace Terminal.Logic.LifeCycle
{
    public class ExecuteDepositedPosEncashment : BaseThreadQueue<PosEncashment>
    {
        
        public static ExecuteDepositedPosEncashment Instance { get; }
        
        private BillingProtocol _protocolJson;
        
        static ExecuteDepositedPosEncashment()
        {
            try
            {
                // If construction throws, the error is logged and Instance stays null.
                Instance = new ExecuteDepositedPosEncashment();
            }
            catch (Exception exc)
            {
                Logs.AppError.Warning(exc.ToString());
            }
        }
        
        private ExecuteDepositedPosEncashment()
        {
            IEnumerable<PosEncashment> items = TotalStorage.Instance.PosEncashmentData.LoadReady();
            _protocolJson = new BillingProtocol();
            foreach (PosEncashment item in items)
            {
                Enqueue(item);
            }
        }
        
        protected override TimeSpan GetTimeout()
        {
            return TimeSpan.FromSeconds(0);
        }
        
        protected override QueueItemState DoWork(PosEncashment item)
        {
            // Every send is preceded by a one-second pause, which runs on the queue's worker.
            Thread.Sleep(1000);
            PaymentStatus result = _protocolJson.PosEncashment(item);
            if (result == PaymentStatus.Success)
            {
                // On success the record is stored as Closed; any other status returns PostPoned to
                // the base queue, and the stored record is left unchanged.
                item.Status = IncassationStatus.Closed;
                TotalStorage.Instance.PosEncashmentData.Store(item);
                return QueueItemState.WellDone;
            }
            else
                return QueueItemState.PostPoned;
        }
    }
}
