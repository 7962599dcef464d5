/*
 * Builds a plain-text report of the stored button clicks between Params["from"] and Params["to"],
 * compresses it and posts it to the server as click data. Execute does all the work and records
 * the outcome in State and RuntimeMessage; it does not throw when sending fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Providers.Network
{
    [Serializable]
    public class UploadClickButtonsCommand : ICommand
    {
        public uint CommandId { get; set; }
        public bool NeedLockScreen { get; }
        public CommandState State { get; set; }
        public byte CommandType => (byte)Providers.Network.CommandType.UploadClickButtons;

        public void Execute()
        {
            // Params must hold "from" and "to". A missing key throws here, before any try block,
            // so it leaves Execute instead of becoming an error State.
            var clickList = TotalStorage.Instance.ClickScreen.LoadClickButtons(Params["from"], Params["to"]);
            if (clickList.Count() > 0)
            {
                StringBuilder str = new StringBuilder();
                // The heading starts with the text of "from" up to its first space, so a
                // date-and-time value contributes only its date.
                str.Append($"{Params["from"].Split(' ')[0]} Время \t Кнопка \t Страница/раздел");
                foreach (var item in clickList)
                {
                    // The time uses TimeSpan "g" form, so 08:05:03 prints as 8:05:03, and a
                    // fraction appears only when it is nonzero.
                    str.Append(Environment.NewLine + item.Date.TimeOfDay.ToString("g") + " " + item.Ident + " " +
                               item.Unit);
                }


                var upload = new Upload()
                {
                    Packet = Helper.CompressToLzma(Encoding.GetEncoding(1251).GetBytes(str.ToString())),
                    Point = ApplicationConfig.Instance.Point.Id,
                    CommandId = CommandId,
                    Date = Params["from"]
                };

                BillingProtocol bp = new BillingProtocol();

                var postData = JsonConvert.SerializeObject(upload);
                                
                try
                {
                    var response = ServiceServer.Instance.SendDataToServer(postData, UploadDataType.Clicks);
                    if (response.Type == ResponseType.Successfully) State = CommandState.DoneSuccessful;
                    else { State = CommandState.Error; RuntimeMessage = response.Value?.ToString(); }
                }
                catch (Exception e)
                {
                    State = CommandState.Error;
                    RuntimeMessage = e.Message;
                }
            }
            else
            {
                // An empty interval is reported as an error, not as a successful no-op.
                State = CommandState.Error;
                RuntimeMessage = "Нічого відправляти";
            }
        }

        public TimeSpan Timeout { get; set; }
        public string RuntimeMessage { get; set; }
        public Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
    }
}
