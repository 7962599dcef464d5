/*
 * Schedules a shutdown tied to a configured time. When the screen is not on the pre-screen, it
 * first waits on LockerWaiting, then checks the point settings and builds today's date with the
 * configured hh:mm. Without hibernation it reports the change and records a ProblemWithInternet
 * entry. A background task then sends an event, waits five seconds and synchronises the clock to
 * that moment, while Execute itself blocks for fifteen seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.ManagerApplication;
using Terminal.Providers.Network;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Providers.Network
{
    [System.Serializable]
    public class PartialShutdownCommand : ICommand
    {
        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        public bool NeedLockScreen { get; }
        public byte CommandType => (byte)Providers.Network.CommandType.PartialShutdown;
        public void Execute()
        {
            if (InterfaceSettings.CurentPage != InterfacePage.PreScreen)
                LockerWaiting.Wait();

            // Starting from NeedTryAgayn means the parse-failure return below leaves the command
            // retriable, whereas a disabled setting marks it Failed outright.
            State = CommandState.NeedTryAgayn;

            RuntimeMessage = "Тимчасове вимкнення";

            if (!ApplicationConfig.Instance.Point.NeedShutdowByLock)
            {
                State = CommandState.Failed;
                RuntimeMessage += " -> Не налаштована антизалипайка";
                return;
            }

            TimeSpan ts;

            if (!TimeSpan.TryParse(ApplicationConfig.Instance.Point.TimeSynchronizeNeccesary, out ts))
            {
                RuntimeMessage += " -> Не коректно налаштована антизалипайка";
                return;
            }

            // dtF is today's date followed by the configured time, e.g. a setting of 03:30 gives
            // today's date plus " 03:30", which is parsed back into dt below.
            string dtF = DateTime.Now.ToString("yyyy-MM-dd") + " " + ts.ToString("hh\\:mm");

            // With hibernation enabled, no event is sent and no ProblemWithInternet record is
            // stored, but the clock is still synchronised below.
            if (!ApplicationConfig.Instance.OtherSettings.UseHibernationInsteadShutdown)
            {
                ClientMQ.Instance.Send(EventCreator.ClientTerminal, EventType.TImeChangedPartialShutdown, DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " -> " + dtF);

                ProblemWithInternet problemWithInternet = new ProblemWithInternet();
                problemWithInternet.Time = DateTime.Now;
                problemWithInternet.IsShutdowned = true;

                TotalStorage.Instance.SettingsData.Store(problemWithInternet);
            }

            State = CommandState.Executed;

            DateTime dt = DateTime.Parse(dtF);

            string threadName = Thread.CurrentThread.Name;
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_34");
                    ClientMQ.Instance.Send(EventCreator.ClientTerminal, EventType.ShutdowunWithCorrectTime);

                    Thread.Sleep(5000);

                    // dt is captured by the task and used only after the five-second pause; any
                    // exception from the send or the sync is only logged as a warning.
                    Manager.SynchronizeTime(dt, SyncType.ByServer);
                }
                catch(Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            });

            // Keeps the caller for 15 s, longer than the task's 5 s pause before the sync call.
            Thread.Sleep(15000);
        }

        public System.TimeSpan Timeout => System.TimeSpan.FromSeconds(0);
        public string RuntimeMessage { get; set; }
        public System.Collections.Generic.Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
    }
}
