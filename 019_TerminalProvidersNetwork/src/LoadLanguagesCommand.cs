/*
 * Fetches language packages from the billing server, trying up to three times. On success it
 * replaces every file in Content/Languages with one JSON file per package, marks the command
 * Performed and asks for a restart. If no packages arrive, it sets ErrorAndTryAgain with a message
 * and leaves the folder untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;

namespace Terminal.Providers.Network
{
    /// <summary>
    /// Загрузка языковых пакетов (CommandType 52) в Content/Languages: файл "{Order}-{Language}"
    /// с JSON-словарём, так их читает ControlUtils.
    /// </summary>
    [Serializable]
    public class LoadLanguagesCommand : ICommand
    {
        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        public TimeSpan Timeout => TimeSpan.FromSeconds(0);
        public string RuntimeMessage { get; set; }
        public Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedLockScreen => false;
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
        public byte CommandType => (byte)Network.CommandType.LoadLanguages;

        public void Execute()
        {
            LanguagePackage[] packages = null;
            byte i;
            // Only ObjectNotFoundException leads to another attempt; any other exception leaves
            // Execute. After three such failures i ends at 3.
            for (i = 0; i < 3; i++)
            {
                try
                {
                    packages = new BillingProtocol().LoadLocalizations();
                }
                catch (ObjectNotFoundException)
                {
                    continue;
                }
                break;
            }
            // A call that returns null without throwing also counts as a failure.
            if (i == 3 || packages == null)
            {
                State = CommandState.ErrorAndTryAgain;
                RuntimeMessage = "Не вдалося завантажити мовні пакети";
                return;
            }
            // These are relative paths, resolved against the current working directory. All old
            // files are deleted first, so packages the server no longer sends disappear.
            Directory.CreateDirectory("Content/Languages");
            foreach (var file in Directory.GetFiles("Content/Languages")) File.Delete(file);
            foreach (var package in packages)
                File.WriteAllText(Path.Combine("Content/Languages", package.Order + "-" + package.Language), JsonConvert.SerializeObject(package.Data));
            State = CommandState.Performed;
            // The restart flag is set only after every file has been written.
            NeedRestart = true;
        }
    }
}
