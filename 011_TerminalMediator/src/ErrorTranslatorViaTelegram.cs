/*
 * Sends terminal error reports to the billing server and keeps the ones it cannot send for a later
 * retry. A single shared instance holds unsent reports in a concurrent dictionary keyed by the
 * report guid. OnBugReportHandler sends at once when SupportConnection is in the Success state,
 * recording the guid in TotalStorage on success or keeping the report on failure. Without a
 * connection it keeps the report and subscribes to OnInternetConnection if the store was empty.
 * The connection handler resends the kept reports on a pool task, removes those that went through,
 * and unsubscribes once none remain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;

namespace Terminal.Mediator
{
    /// <summary>
    /// Инкапсулирует передачу сообщения об ошибках помошнику
    /// </summary>
    [Serializable]
    public class ErrorTranslatorViaTelegram
    {
        /// <summary>
        /// Неотправленные отчеты об ошибках терминала, где guid отчета это ключ
        /// </summary>
        private ConcurrentDictionary<UInt32, BugReport> _depositedBugReports;

        /// <summary>
        /// Синглтон
        /// </summary>
        public static ErrorTranslatorViaTelegram Instance { get; private set; }

        /// <summary>
        /// Creates the only instance when the type is first used. The private constructor stops
        /// other code from making more.
        /// </summary>
        static ErrorTranslatorViaTelegram()
        {
            ErrorTranslatorViaTelegram.Instance = new ErrorTranslatorViaTelegram();
        }

        private ErrorTranslatorViaTelegram()
        {
            _depositedBugReports = new ConcurrentDictionary<UInt32, BugReport>();
        }

        #region временно

        /// <summary>
        /// Событиe на возникновение ошибки в терминале
        /// </summary>
        public void OnBugReportHandler(byte type, string message, string stackTrace, UInt32 guid = 0)
        {
            // Reports are keyed by guid, and TryAdd leaves an existing entry in place. With the
            // default guid of 0, only the first kept report without a guid is stored.
            BugReport bagReport = new BugReport(type, message, stackTrace, guid);
            if (SupportConnection.State == ConnectionStates.Success) // Если есть инет пытаемся отправить
            {
                string res = bagReport.ToString();               
                if (new BillingProtocol().SendBugReport(res))
                    TotalStorage.Instance.SentBugReport.Add(guid);
                else
                    _depositedBugReports.TryAdd(guid, bagReport);
            }
            else // Нет инета - запоминаем
            {
                // Subscribes only when the store is empty, so the handler is attached once per
                // batch of kept reports. It is detached in the handler when the store empties
                // again.
                if (_depositedBugReports.Count == 0)
                    SupportConnection.OnInternetConnection += SupportConnection_OnInternetConnection;
                _depositedBugReports.TryAdd(guid, bagReport);
            }
        }

        private void SupportConnection_OnInternetConnection(ConnectionStates state)
        {
            if (state == ConnectionStates.Success) // Если есть инет пытаемся отправить
            {
                // The name is read on the raising thread so the pool thread running the task can
                // carry it with a suffix.
                var threadName = Thread.CurrentThread.Name;
                Task.Run(() =>
                {
                    try
                    {
                        Thread.CurrentThread.SetName(threadName + "/t_12");
                        BillingProtocol bp = new BillingProtocol();
                        List<uint> keys = new List<uint>();
                        BugReport bagReport;
                        // The Keys property returns a snapshot. A report added while this loop
                        // runs is sent on a later Success event, not in this pass.
                        foreach (var key in _depositedBugReports.Keys)
                        {
                            if (_depositedBugReports.TryGetValue(key, out bagReport))
                            {
                                var brTemp = new BugReport(bagReport.Type, bagReport.Message, bagReport.StackTrace, bagReport.Guid);
                                string res = brTemp.ToString();
                                if (bp.SendBugReport(res))
                                {
                                    TotalStorage.Instance.SentBugReport.Add(key);
                                    keys.Add(key);
                                }
                            }
                        }
                        // Only reports that were sent are removed; the rest stay for the next
                        // Success event.
                        for (short i = 0; i < keys.Count; i++)
                        {
                            _depositedBugReports.TryRemove(keys[i], out bagReport);
                        }
                        // The subscription stays while any report remains, so the next Success
                        // event tries the remaining ones again.
                        if (_depositedBugReports.Count == 0)
                            SupportConnection.OnInternetConnection -= SupportConnection_OnInternetConnection;
                    }
                    catch (Exception ex)
                    {
                        // Any exception is logged here and does not leave the task.
                        Logs.AppError.Warning(ex.ToString());
                    }
                });
            }
        }
        #endregion

    }
}
