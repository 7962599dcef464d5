/*
 * Polls the dealer balance from the billing server on a timer and reacts to the answer. Each check
 * compares the server time with the local clock. It blocks payments when the balance is below its
 * minimum, and otherwise plans the next check from how fast the balance fell since the previous
 * one. GetBalance stops the timer while it works and restarts it in its finally block, so the next
 * Elapsed comes after the interval chosen by that check. BeginVerify runs the first check directly
 * and EndVerify stops polling.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Service.Loging;

namespace Terminal.Logic.LifeCycle
{
    public static class VerifyBalance
    {
        private static Timer _timer;
        private static BillingProtocol _paymentProtocol;
        private static Balance _balance;

        /// <summary>
        /// Upper bound for the check interval in milliseconds (45 minutes); it is also used
        /// whenever a computed interval falls out of range.
        /// </summary>
        private static ulong _standartInterval = 2700000;
        private static float _koeficient;
        /// <summary>
        /// Balance seen at the previous check; zero means none has been recorded yet.
        /// </summary>
        private static decimal _lastbalance;

        public static bool FinanceBlocked { get; set; }

        public static event Action BlockPayments;
        public static event Action OnDateVerified;

        static VerifyBalance()
        {
            _paymentProtocol = new BillingProtocol();
            // One-minute first interval; several branches of GetBalance replace it.
            _timer = new Timer(60000);
            _timer.Elapsed += Timer_Elapsed;
            _koeficient = 0.9F;
        }

        public static void BeginVerify()
        {
            GetBalance();
        }

        private static void Timer_Elapsed(object sender, ElapsedEventArgs args)
        {
            try { GetBalance(); }
            catch (Exception e) { Logs.AppError.Warning("Timer exception {0}", e.ToString()); }
        }        

        private static void GetBalance()
        {
            _timer.Stop();

            _balance = _paymentProtocol.CheckBallance();

            try
            {
                if (_balance != null)
                {
                    var date = DateTime.Parse(_balance.Time);
                    
                    // If the clocks differ by more than three minutes in either direction, an
                    // event and a SynchronizeTime command carrying the server time are sent;
                    // otherwise OnDateVerified is raised.
                    var diff = Math.Abs((date - DateTime.Now).TotalMinutes);
                    
                    if (diff > 3)
                    {
                        var current = DateTime.Now;

                        if (ClientMQ.Instance != null) ClientMQ.Instance.Send(EventCreator.INSTANCE_KEY_00, EventType.PHASE_09, current.ToString("yyyy-MM-dd HH:mm") + " -> " + _balance.Time);

                        var parameters = new Dictionary<string, string>(1);
                        parameters.Add("date", _balance.Time);
                        parameters.Add("current", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                        ClientMQ.AddAnyCommand(CommandType.SynchronizeTime, parameters);
                    }
                    else
                        OnDateVerified?.Invoke();

                    // Below the minimum, payments are blocked and the next check is set five
                    // minutes away.
                    if (_balance.TotalBalance < _balance.MinBalance)
                    {
                        BlockPayments?.Invoke();
                        _timer.Interval = 300000;
                    }
                    else
                    {
                        FinanceBlocked = false;

                        if (Terminal.Entities.InterfaceSettings.CurentPage == InterfacePage.BlackOut)
                            Terminal.Entities.InterfaceSettings.SetCurentPage(InterfacePage.MainMenu);

                        // A first reading or a rise only records the balance. The interval stays
                        // as it was, and the finally block still restarts the timer.
                        if (_lastbalance == 0 || _lastbalance < _balance.TotalBalance)
                        {
                            _lastbalance = _balance.TotalBalance;

                            return;
                        }
                        else
                        {
                            // BalancePerHour holds the drop since the previous check. Example:
                            // total 600, min 500 and previous 1100 give a drop of 500, so 100 *
                            // 3600000 / 500 = 720000 ms, which is in range and becomes 648000 ms
                            // after the 0.9 factor. With total 501 and a drop of 100 the result is
                            // 36000, below 120000, so the 45-minute standard is used.
                            _balance.BalancePerHour = _lastbalance - _balance.TotalBalance;

                            ulong interval = 0;

                            if (_balance.BalancePerHour > 1)
                                interval = (ulong)((_balance.TotalBalance - _balance.MinBalance) * 3600000 / _balance.BalancePerHour);
                            else
                                interval = (ulong)((_balance.TotalBalance - _balance.MinBalance) * 3600000);


                            if (interval < 120000 || interval > _standartInterval)
                                _timer.Interval = _standartInterval;
                            else
                                _timer.Interval = (int)((float)interval * _koeficient);

                            _lastbalance = _balance.TotalBalance;
                        }
                    }
                }
                else
                    _timer.Interval = 120000;
            }
            catch (Exception e)
            {
                NetworkCommons.SendBug(e, true, "Ошибка в получении баланса диллера");
            }
            finally
            {
                _timer.Start();
            }
        }

        public static void EndVerify()
        {
            _timer.Stop();
        }

        /// <summary>
        /// Raises BlockPayments and sets the five-minute interval without running a check or
        /// restarting the timer.
        /// </summary>
        public static void Block()
        {
            BlockPayments?.Invoke();
            _timer.Interval = 300000;
        }
    }
}
