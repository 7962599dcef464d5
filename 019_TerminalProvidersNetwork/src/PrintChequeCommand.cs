/*
 * Prints a cheque identified by the "Cheque" parameter, using two static hooks assigned elsewhere:
 * Print sends text to the printer and CreateCheque builds cheque text from a local Payment. The
 * server copy is requested up to three times. When one arrives, it is printed with any parking
 * ticket appended after a tear line. Otherwise a payment found in local storage is formatted
 * locally, but only when its GroupId is zero.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Terminal.Entities;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Providers.Network
{
    [System.Serializable]
    public class PrintChequeCommand : ICommand
    {
        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        /// <summary>
        /// While this hook is null, Execute asks for a retry; its bool result only chooses the
        /// final RuntimeMessage.
        /// </summary>
        public static Func<string, bool> Print { get; set; }
        public static PaymentLogic_CreatorCheque CreateCheque { get; set; }

        public byte CommandType => (byte)Providers.Network.CommandType.PrintCheque;

        public bool NeedLockScreen => true;

        public void Execute()
        {
            if (Print == null)
            {
                State = CommandState.NeedTryAgayn;
                RuntimeMessage = "Принтер несправний чи не підключений";
                return;
            }

            // Exactly one parameter is accepted, and it is read as Params["Cheque"] below.
            if (Params.Count != 1)
            {
                State = CommandState.NeedTryAgayn;
                RuntimeMessage = "Не вказаний ідентифікатор";
                return;
            }

            if (CreateCheque == null)
            {
                State = CommandState.NeedTryAgayn;
                RuntimeMessage = "Помилка програми";
                return;
            }

            string cheque = null;
            BillingProtocol bp = new BillingProtocol();
            try
            {
                    byte trys = 0;
                    // A reply counts only when its Result is Successfully and its cheque text is
                    // non-empty. A failing reply or an exception moves on to the next attempt, so
                    // at most three requests are made. The state set on the third exception is
                    // overwritten later whenever printing happens.
                    while (trys < 3)
                    {
                        try
                        {
                            PaymentResponce pr = bp.GetRemoteCheque(ApplicationConfig.Instance.Point.Id.ToString(), Params["Cheque"]);
                            if(pr != null && pr.Result == PaymentStatus.Successfully && !String.IsNullOrEmpty(pr.Cheque))
                            {
                                cheque = pr.Cheque;
                                if(!String.IsNullOrEmpty(pr.ParkingTicket))
                                    cheque += "\n\n---------лінія відриву----------\n\n" + pr.ParkingTicket;
                                break;
                            }
                        }
                        catch
                        {
                            if (trys == 2)
                            {
                                State = CommandState.NeedTryAgayn;
                                RuntimeMessage = "Не вдалося завантажити чек з серверу";
                            }
                        }
                        trys++;
                    }
            }
            catch (Exception ex)
            {
                State = CommandState.NeedTryAgayn;
                RuntimeMessage = "Платіж не знайдено за вказаним ідентифікатором";
                return;
            }

            Payment payment = null;
            try
            {
                // A lookup failure is swallowed and leaves payment null, which matters only when
                // no server cheque was obtained.
                payment = TotalStorage.Instance.PaymentsData.LoadByCheque(Params["Cheque"]);
            }
            catch(Exception ex)
            { }

            StringBuilder sb = new StringBuilder(3000);

            bool lResult;

            if (cheque != null)
                lResult = Print(cheque);
            else
            {
                if (payment == null)
                {
                    RuntimeMessage = "Помилка отримання чека з серверу і в локальній БД відсутній платіж";
                    State = CommandState.NeedTryAgayn;
                    return;
                }

                // A non-zero GroupId forbids rebuilding the cheque from the local record, so the
                // command stays retriable.
                if(payment.GroupId != 0)
                {
                    RuntimeMessage = "Помилка отримання чека з серверу. З локальної БД брати дані заборонено для цього платежу";
                    State = CommandState.NeedTryAgayn;
                    return;
                }

                string chequeNumberComission = string.Empty;
                string hash;
                // The local cheque is built with "UA" as the third argument, and only its Text is
                // sent to the printer.
                lResult = Print(CreateCheque(payment, ref chequeNumberComission, "UA", out hash).Text);
            }

            // Executed is set whatever Print returned; false only changes the message to say a
            // print was attempted.
            RuntimeMessage = lResult ? "Друк успішний" : "Була спроба друку чека";
            State = CommandState.Executed;
        }

        public System.TimeSpan Timeout => System.TimeSpan.FromSeconds(60);
        public string RuntimeMessage { get; set; }
        public System.Collections.Generic.Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
    }
}
