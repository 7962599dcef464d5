/*
 * Command that fetches the additional dictionaries named by numeric keys in Params, passing each
 * key's value to the billing protocol, and stores every one it receives. Each key gets up to three
 * attempts: a null reply counts as not found on the server and ends the attempts, while an
 * exception is logged and retried. The command ends DoneSuccessful when nothing was missing or
 * failed. It ends DoneButNotEverything, with a combined message, when at least one dictionary
 * loaded, and Error otherwise. Keys that are not numbers are skipped without any report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Terminal.Entities;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Providers.Network
{
    [Serializable]
    public class LoadAdditionalDictionaryCommand : ICommand
    {
        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        public bool NeedLockScreen { get; }
        public byte CommandType => (byte)Providers.Network.CommandType.LoadAdditionalDictionary;

        public void Execute()
        {
            // Without parameters there is nothing to request, so the command fails before touching
            // any file.
            if (Params == null || Params.Count == 0)
            {
                RuntimeMessage = "Параметри не задані чи задані невірно";
                State = CommandState.Error;
                return;
            }
            if (File.Exists(ApplicationConfig.Instance.WorkDir + "/additionalDictionary.zip"))
                File.Delete(ApplicationConfig.Instance.WorkDir + "/additionalDictionary.zip");
            BillingProtocol p = new BillingProtocol();

            StringBuilder dontFind = new StringBuilder(100);
            StringBuilder dontDownload = new StringBuilder(100);

            bool loadOneDictionary = false; // значение, которое говорит, что хотя бы один справочник удалось скачать

            foreach (var item in Params.Keys)
            {
                if (int.TryParse(item, out var key))
                {
                    AdditionalDictionaryWhole whole = null;
                    byte repeats = 0;
                    while (repeats < 3)
                    {
                        try
                        {
                            whole = p.LoadAdditionalDictionary(key, Params[item], null);
                            if (whole == null)
                            {
                                if (dontFind.Length == 0) dontFind.Append("На сервері відсутні довідники:");
                                dontFind.Append(" ").Append(key);
                            }

                            else
                            {
                                TotalStorage.Instance.AdditionalDictionariesData.Store(whole);
                                loadOneDictionary = true;
                            }

                            // Reached after either a stored or a not-found result, so only an
                            // exception lets the loop reach repeats++ and try the key again.
                            break;
                        }

                        catch (Exception e)
                        {
                            Logs.AMQ.Warning(e.ToString());
                            // Only the third failure (repeats 0, 1, 2) records the key as not
                            // downloaded.
                            if (repeats == 2)
                            {
                                if (dontDownload.Length == 0)
                                    dontDownload.Append("Не удалось скачать справочники:");
                                dontDownload.Append(" ");
                                dontDownload.Append(key);
                            }
                        }

                        repeats++;
                    }
                }
            }

            // If every key was non-numeric, both builders stay empty and the command reports
            // success without loading anything.
            if (dontDownload.Length == 0 && dontFind.Length == 0) State = CommandState.DoneSuccessful;
            else
            {
                // RuntimeMessage is not set on this path, so an Error state carries no list of the
                // missing keys.
                if (!loadOneDictionary) State = CommandState.Error;
                else
                {
                    State = CommandState.DoneButNotEverything;
                    // For example, key 5 missing and key 7 failing give "На сервері відсутні
                    // довідники: 5 | Не удалось скачать справочники: 7". When one part is empty,
                    // the " | " separator still appears.
                    RuntimeMessage = dontFind.ToString() + " | " + dontDownload.ToString();
                }
            }
        }

        public TimeSpan Timeout => TimeSpan.FromSeconds(3600);
        public string RuntimeMessage { get; set; }
        public Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
    }
}
