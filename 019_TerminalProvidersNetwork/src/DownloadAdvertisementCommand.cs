/*
 * Downloads the screen-saver template from the billing protocol, with up to three attempts, stores
 * its slides and then runs the slide download under this command's id. The command starts out
 * Faulted and becomes Done only after a non-empty template has been stored and DownloadSlides.Run
 * has returned. Its timeout depends on the time of day.
 */
using Terminal.Entities;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using System;
using System.Linq;
using System.Threading;

namespace Terminal.Providers.Network
{
     [Serializable]
    public  class DownloadAdvertisementCommand:ICommand
    {
        public uint CommandId
        {
            get;
            set;
        }
        public CommandState State
        {
            get;
            set;
        }

        public void Execute()
        {
            // Faulted from the start, so every path that does not reach Done reports a failure.
            State = CommandState.Faulted;
            BillingProtocol protocol = new BillingProtocol();
            ScreenSaverSlide[] ssShowTemplate=null;
            const byte tryes = 3;
            // Up to 3 attempts, with a 5 s pause after each failure, the last one included; the
            // first success leaves the loop.
            for (byte i = 0; i < tryes; i++)
            {
                try
                {
                    ssShowTemplate = protocol.LoadSsInfo().ToArray();
                }
                catch (Exception e)
                {
                    Thread.Sleep(5000);
                    Logs.Main.Warning(e.Message);
                    continue;
                }
                break;
            }
            // A null template means every attempt threw; an empty one downloaded but holds no
            // slides.
            if (ssShowTemplate != null)
            {
                if (ssShowTemplate.Any())
                {
                    // The slide list is stored before the download runs, and a 5 s pause separates
                    // the two steps.
                    TotalStorage.Instance.ShowAdvertisingData.UpdateAllSlides(ssShowTemplate);
                    Thread.Sleep(5000);
                    DownloadSlides.Run(CommandId);
                    State = CommandState.Done;
                }
                else RuntimeMessage = "Шаблон порожній";
            }
            else RuntimeMessage = "Шаблон не закачався";

        }

        public TimeSpan Timeout
        {
            get {
                var timeNow=System.DateTime.Now.TimeOfDay;
                // Only hours 8 through 19 get 30 minutes: 07:59 has hour 7 and gets 120 minutes,
                // 08:00 gets 30, and 20:00 gets 120 again.
                if (timeNow.Hours > 7 && timeNow.Hours < 20) return TimeSpan.FromMinutes(30); return TimeSpan.FromMinutes(120);
            }
            
        }

        public string RuntimeMessage{get;set;}

        public System.Collections.Generic.Dictionary<string,string> Params
        {
            get;
            set;            
        }


        public bool NeedLockScreen
        {
            get  {return false;}            
        }
        public int Tryes
        {
            get;
            set;
        }
        public bool NeedRestart
        {
            get;
            set;            
        }

        public bool NeedReboot
        {
            get;
            set;
        }

        public byte CommandType
        {
            get { return 25; }
        }
    }
}
