/*
 * Polls the billing server for the status of an identification with the given id, blocking the
 * calling thread until a final answer arrives or the session lifetime runs out. Each pass calls
 * GetDiiaStatus. A DataHasNotYetBeenEntered answer waits 5 seconds and asks again. Done or
 * TokenErrorUpdate ends the loop with that answer. Any other status is logged and returned as
 * received.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Terminal.Entities;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Service.Loging;

namespace Terminal.Mediator
{
    public class DiyaActions
    {

        /// <summary>
        /// Запрос информации об окончании процедуры идентификации
        /// </summary>
        /// <remarks>
        /// Родитель вызова этой функции должен поток, т.к он зависает на ожидание выполнения операции
        /// </remarks>
        public  DiiaStatus GetStatusDocumentsTransfer(int sessionLifetime, UInt64 diiaId)
        {
            DiiaStatus result = null;
            Stopwatch waitChange = new Stopwatch();
            waitChange.Start();
            BillingProtocol billing = new BillingProtocol();
            // The lifetime is taken as seconds, so 60 gives 60000 ms, which allows about 12 polls
            // at 5 seconds each.
            long countMSWait = sessionLifetime *1000;
            bool loop = true;
            do
            {
                if (countMSWait > waitChange.ElapsedMilliseconds)
                {
                    result = billing.GetDiiaStatus( diiaId);
                    // A null answer skips the switch and goes straight to the time check for
                    // another poll.
                    if (result  == null)
                        continue;

                    switch (result.Result )
                    {
                        case PaymentStatus.DataHasNotYetBeenEntered:
                            {
                            // ↓↓↓  Таймаут рукопожатия для повторения опроса с сервера  ↓↓↓
                            Thread.Sleep(5000);
                                break;
                            }
                        case PaymentStatus.TokenErrorUpdate:
                        case PaymentStatus.Done:
                            {
                                loop = false;
                                break;
                            }
                        default:
                            {
                                Logs.Payments.Info("Ответ сервера не соответствует протоколу DiiaIdentification {0} {1}",new object[]{diiaId, result.Result });
                                loop = false;
                                break;
                            }
                    }
                }
                else
                {
                    loop = false;
                    // On timeout the last answer received is returned, for example still
                    // DataHasNotYetBeenEntered. A LackOfConnetionWithESPB status is built only
                    // when no answer was ever received.
                    if (result == null)
                    {
                        result = new DiiaStatus();
                        result.Result = PaymentStatus.LackOfConnetionWithESPB;
                    }
                }

            } while (loop);

            waitChange?.Stop();

            return result;
        }
    }
}
