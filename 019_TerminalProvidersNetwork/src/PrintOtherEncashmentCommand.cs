/*
 * Fetches the other-encashment tickets for a request id from billing and hands those that carry
 * both point ids to whoever subscribes to the print event. Execute checks the RequestId parameter,
 * then polls BillingProtocol.GetOtherEncashments until it reports Complete. It then filters the
 * tickets, sets RuntimeMessage to describe any that were dropped and raises the static event with
 * the kept tickets. State becomes Complete only on that last path; every early return or caught
 * exception leaves it at Executed with a message.
 */
namespace Terminal.Providers.Network
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Terminal.Entities;
    using Terminal.Providers.Processing;
    using Terminal.Providers.Processing.Galmevo;
    using Terminal.Service.Loging;

    public class PrintOtherEncashmentCommand : ICommand
    {
        /// <summary>
        /// The event is static, so subscribers get the tickets from any instance's Execute. With no
        /// subscribers the null-conditional invoke does nothing and the command still reports
        /// Complete.
        /// </summary>
        public static event Action<OtherEncashmentComponents[]> OnRequestToPtintOtherIncass;

        #region ICommand properties

        public uint CommandId { get; set; }

        public CommandState State { get; set; }

        public bool NeedLockScreen { get; }

        public string RuntimeMessage { get; set; }

        public Dictionary<string, string> Params { get; set; }

        public int Tryes { get; set; }

        public bool NeedRestart { get; set; }

        public bool NeedReboot { get; set; }

        #endregion

        /// <summary>
        /// Identifies this command by the byte value of its CommandName member.
        /// </summary>
        public byte CommandType => (byte)CommandName.PrintAnFooOtherEncashment;

        public void Execute()
        {
            // State is set to Executed first so that every early return and the outer catch leave
            // it there. Only the successful end of the method raises it to Complete.
            this.State = CommandState.Executed;
            try
            {
                // A null dictionary, an empty one or one without the RequestId key all end here
                // with the same message and no billing call.
                if (this.Params == null || !this.Params.Any() || !this.Params.ContainsKey("RequestId"))
                {
                    this.RuntimeMessage = "Відсутній параметр команди RequestId";
                    return;
                }

                uint requestId;
                // The value must parse as an unsigned 32-bit integer, so "-1", "12a" or anything
                // above 4294967295 stop here.
                if (!UInt32.TryParse(this.Params["RequestId"], out requestId))
                {
                    this.RuntimeMessage = "RequestId не являється числом";
                    return;
                }


                BillingProtocol protocol = new BillingProtocol();

                OtherEncashmentsResponce responce = null;

                // The loop polls up to five times. A Complete response breaks out at once. Any
                // other status is written to RuntimeMessage and followed by a 5-second sleep,
                // except after the fifth try, so the waiting adds up to at most 20 seconds plus
                // the calls themselves.
                for (byte j = 0; j < 5; j++)
                {
                    try
                    {
                        responce =protocol.GetOtherEncashments(requestId);

                        if (responce.Result == PaymentStatus.Complete)
                            break;

                        this.RuntimeMessage = "Статус завантаження: " + responce.Result;
                        if (j < 4)
                            System.Threading.Thread.Sleep(5000);
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Error("Ошибка получения версии ПО. {0}", ex);
                        // Exceptions on tries one to four are only logged and the loop goes on. A
                        // failure on the fifth try sets the message and ends the command.
                        if (j == 4)
                        {
                            this.RuntimeMessage = "Помилка отримання версії ПЗ";
                            return;
                        }
                    }
                }

                // A non-Complete last response stops here with its status already in
                // RuntimeMessage; a missing response sets no RuntimeMessage.
                if (responce == null || responce.Result != PaymentStatus.Complete)
                    return;


                //Ответ не валидный
                if (responce.Tickets == null || !responce.Tickets.Any())
                {
                    this.RuntimeMessage = "Відповідь сервера не валідна";
                    return;
                }


                //Получаем все с указанным внешним номером точки и внутренними
                var listTickets = new List<OtherEncashmentComponents>(responce.Tickets.Length);
                // A ticket is kept only when both InternalPointId and ExternalPointId are
                // non-zero. For example, out of three tickets where one has ExternalPointId 0, two
                // are kept.
                foreach (var otherEncashmentComponentse in responce.Tickets)
                {
                    if(otherEncashmentComponentse.InternalPointId != 0 && otherEncashmentComponentse.ExternalPointId != 0) 
                        listTickets.Add(otherEncashmentComponentse);
                }

                //Все без id точки
                if (!listTickets.Any())
                {
                    this.RuntimeMessage = "По всім інкасаціям не вказані номера ПТКС. Вони не були надруковані";
                    return;
                }

                //Есть инкасы без внешних номеров точки
                if (listTickets.Count != responce.Tickets.Length)
                {
                    this.RuntimeMessage = "По деяким інкасаціям не вказані номера ПТКС. По них не були надруковані талони";
                }
                else
                    this.RuntimeMessage = null;

                // Subscribers receive a fresh array built from the filtered list.
                OnRequestToPtintOtherIncass?.Invoke(listTickets.ToArray());

                this.State = CommandState.Complete;
            }
            catch (Exception e)
            {
                Logs.Updater.Info("Ошибка "+e);
                this.RuntimeMessage = "Виникла вийняткова ситуація в Execute()";
            }
        }

        private void Helper_LoadProcessOnChanged(string text, string fileName, string error)
        {
            ClientMQ.Instance.Send(EventCreator.LoadProcess, EventType.LoadProcess, String.Format(text, fileName, error));
        }

        public TimeSpan Timeout => TimeSpan.FromMinutes(3);
    }
}
