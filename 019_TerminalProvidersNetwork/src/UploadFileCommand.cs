/*
 * Command that reads the file named by the "file" parameter and LZMA-compresses its bytes. It
 * wraps them, with the point id and command id, in a JSON Upload object and posts it to the
 * service server as file data, up to six times until a response is successful. A missing parameter
 * or file gives Error, while an empty file counts as done.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Terminal.Entities;
using Terminal.Service.Settings;

namespace Terminal.Providers.Network
{
    [Serializable]
    public class UploadFileCommand : ICommand
    {
        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        public bool NeedLockScreen { get; }
        public byte CommandType => (byte)Providers.Network.CommandType.UploadFile;
        public TimeSpan Timeout => TimeSpan.FromSeconds(300);
        public string RuntimeMessage { get; set; }
        public Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }

        public void Execute()
        {           
            // Only the key is checked, so Params itself must already be set.
            if (!Params.ContainsKey("file"))
            {
                RuntimeMessage = "параметр заданий не вірно";
                State = CommandState.Error;
                return;
            }
            if (!File.Exists(Params["file"]))
            {
                RuntimeMessage = "файл не знайдено";
                State = CommandState.Error;
                return;
            }
            List<byte> listData = new List<byte>(1024000);
            int i = 0;
            using (Stream stream = new FileStream(Params["file"], FileMode.Open, FileAccess.Read))
            {
                // Reads in chunks of 1,024,000 bytes and copies only the bytes each read returns;
                // a read of 0 adds nothing and ends the loop. For example, a 2,500,000-byte file
                // may be read as 1,024,000, 1,024,000 and 452,000 bytes plus a final empty read.
                do
                {
                    byte[] bytes = new byte[1024000];
                    i = stream.Read(bytes, 0, bytes.Length);
                    byte[] temp = new byte[i];
                    Array.Copy(bytes, temp, i);
                    listData.AddRange(temp);
                } while (i > 0);
            }
            if(listData.Count == 0)
            {
                RuntimeMessage = "файл порожній";
                State = CommandState.DoneSuccessful;
                return;
            }
            var upload = new Upload()
            {
                Packet = Helper.CompressToLzma(listData.ToArray()),
                Point = ApplicationConfig.Instance.Point.Id,
                CommandId = CommandId
            };

            var postData = JsonConvert.SerializeObject(upload);
            
            Response response = new Response();

            // Attempts follow one another without delay. After the sixth failure, the last
            // response's Value becomes the message.
            for (byte tryes = 0; tryes < 6; tryes++)
            {
                response = ServiceServer.Instance.SendDataToServer(postData, UploadDataType.File);
                if (response.Type == ResponseType.Successfully)
                {
                    State = CommandState.DoneSuccessful;
                    return;
                }
            }

            State = CommandState.Error;
            RuntimeMessage = response.Value.ToString();
        }
    }
}
