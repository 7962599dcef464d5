/*
 * Drives a card payment terminal through a native library over TCP. Each public operation sets up
 * its own library session: it initializes the library, turns on library logging, sets the error
 * language and opens the TCP link. It then issues one command and polls the library's last-result
 * code until it stops being 2 or a timeout passes. Afterwards it reads result values and closes
 * the session in a finally block. Init must succeed before CloseDay, GetBatch,
 * GetLastCopyClosedDay, Reversal and CheckTransaction, which throw otherwise; Pay does not check
 * it. Results go back as "key^value" strings in a caller list, as text messages, or through the
 * receipt callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_iUC160B
{
    /// <summary>
    /// Holds the connection settings stored by Init and a flag for the currently open native
    /// session; the native library itself is reached only through the static imports below.
    /// </summary>
    public class CommandWrapper
    {
        /// <summary>
        /// Set by OpenSession only after the TCP open succeeds and cleared by CloseSession.
        /// OpenSession and Init throw while it is true, so every path that opens a session must end
        /// in CloseSession.
        /// </summary>
        private bool _sessionOpened;
        /// <summary>
        /// Set by Init once the TCP link opens; the day-close, batch, copy, reversal and
        /// transaction-check methods refuse to run until it is true.
        /// </summary>
        private bool _initialized = false;
        private string _ip;
        private int _port;
        private string _logFolder;
        /// <summary>
        /// May be null; Pay invokes it with the invoice number as text right after sending Confirm,
        /// whatever Confirm returned.
        /// </summary>
        private readonly Action<string> _transReceiptReceiverCallback;

        /// <summary>
        /// All entry points use the cdecl convention. Most return an int status that callers
        /// compare with 0. Text results are written into the caller's StringBuilder, so its
        /// capacity bounds the text that comes back. InvoiceNum, Amount and the Totals functions
        /// return their value directly.
        /// </summary>
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_InitializeBPOS", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Initialize();
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_UninitializeBPOS", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Uninitialize();
        /// <summary>
        /// Address and port are both passed as text, so the int port is appended to a StringBuilder
        /// before the call.
        /// </summary>
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_CommOpenTCP", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Open(StringBuilder builder, StringBuilder port);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_CommClose", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Close();
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_useLogging", CallingConvention = CallingConvention.Cdecl)]
        private static extern int UseLogging(byte type, StringBuilder pathToLog);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_SetErrorLang", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetErrorLang(byte lang);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_LastResult", CallingConvention = CallingConvention.Cdecl)]
        private static extern int LastResult();
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_LastErrorDescription", CallingConvention = CallingConvention.Cdecl)]
        private static extern int LastErrorDescription(StringBuilder errorText);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_LibraryVersion", CallingConvention = CallingConvention.Cdecl)]
        private static extern int LibraryVersion(StringBuilder builder);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_CheckConnection", CallingConvention = CallingConvention.Cdecl)]
        private static extern int CheckConnection(byte merchantId);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_Purchase", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Purchase(int amount, int discount, int merchantId);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_Confirm", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Confirm();
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_Cancel", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Cancel();
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_InvoiceNum", CallingConvention = CallingConvention.Cdecl)]
        private static extern int InvoiceNum();
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_RRN", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Rrn(StringBuilder builder);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_ReqCurrReceipt", CallingConvention = CallingConvention.Cdecl)]
        private static extern int RequestCurrentReceipt();
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_ResponseCode", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ResponseCode();
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_Receipt", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Receipt(StringBuilder builder);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_AuthCode", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Approval(StringBuilder builder);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_DateTime", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetDateTime(StringBuilder builder);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_PAN", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Pan(StringBuilder builder);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_Amount", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Amount();
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_TotalsDebitAmt", CallingConvention = CallingConvention.Cdecl)]
        private static extern int TotalsDebitAmt();
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_TotalsDebitNum", CallingConvention = CallingConvention.Cdecl)]
        private static extern int TotalsDebitNum();
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_TotalsCancelledAmt", CallingConvention = CallingConvention.Cdecl)]
        private static extern int TotalsCancelledAmt();
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_TotalsCancelledNum", CallingConvention = CallingConvention.Cdecl)]
        private static extern int TotalsCancelledNum();
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_Settlement", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Settlement(byte merchantId);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_GetBatchTotals", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetBatchTotals(byte merchantId);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_PrintLastSettleCopy", CallingConvention = CallingConvention.Cdecl)]
        private static extern int PrintLastSettleCopy(byte merchantId);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_GetTxnDataByInv", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetTxnDataByInv(int invoice, byte merchantId);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_Void", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Refund(int transactionReceipt, byte merchantId);
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_POSGetInfo", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetPosInfo();
        [DllImport("libcBPOSLib.so.1.4.19", EntryPoint = "BPOSLib_TerminalInfo", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetTerminalInfo(StringBuilder builder);

        /// <summary>
        /// The callback is the only constructor input; connection settings arrive later through
        /// Init.
        /// </summary>
        public CommandWrapper(Action<string> callback)
        {
            _transReceiptReceiverCallback = callback;
        }

        /// <summary>
        /// Synchronized locks on this instance, so two threads cannot run OpenSession at once; the
        /// other public methods are not locked.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private bool OpenSession(string logPath)
        {
            if (_sessionOpened)
                throw new InvalidOperationException("Сессия POS-терминала уже открыта");

            // Each setup step ignores the call's own return and reads LastResult instead. A value
            // of 0 continues to the next step, and 1 logs the library's error text; any other
            // value falls through with the session left closed.
            Initialize();
            Logs.PosTerminal.Info("Открыли сессию");
            var code = LastResult();
            if (code == 0)
            {
                Logs.PosTerminal.Info("Инициализировали библиотеку");

                // The log file path is the folder stored by Init (which ends in "/") followed by
                // the caller's file name.
                var path = new StringBuilder();
                path.Append(_logFolder + logPath);
                UseLogging(1, path);
                code = LastResult();
                if (code == 0)
                {
                    Logs.PosTerminal.Info("Включили логирование");

                    SetErrorLang(2);
                    code = LastResult();
                    if (code == 0)
                    {
                        Logs.PosTerminal.Info("Указали русский язык текста ошибок");

                        try
                        {
                            var libVer = new StringBuilder();
                            if (LibraryVersion(libVer) == 0)
                            {
                                Logs.PosTerminal.Info("Версия библиотеки: " + libVer);
                            }

                            // Uses the address and port saved by Init, so OpenSession before a
                            // successful Init call opens with null or default settings.
                            var ipAddress = new StringBuilder();
                            ipAddress.Append(_ip);
                            var ipPort = new StringBuilder();
                            ipPort.Append(_port);
                            Open(ipAddress, ipPort);
                            code = LastResult();
                            if (code == 0)
                            {
                                Logs.PosTerminal.Info("Открыли подключение");
                                // The flag is raised only here, so a false return means no TCP
                                // link was opened; the caller still has to call CloseSession to
                                // uninitialize the library.
                                _sessionOpened = true;
                            }
                            else
                            {
                                Logs.PosTerminal.Info("Не открыли подключение");
                                if (code == 1)
                                    Logs.PosTerminal.Info(GetLastError());
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.PosTerminal.Error("Ошибка открытия сесии {0}", ex.ToString());
                        }
                    }
                    else if (code == 1)
                        Logs.PosTerminal.Info(GetLastError());
                }
                else if (code == 1)
                    Logs.PosTerminal.Info(GetLastError());
            }
            else if (code == 1)
                Logs.PosTerminal.Info(GetLastError());

            // Returns the flag rather than a local result, so it reflects only whether the TCP
            // open succeeded.
            Logs.PosTerminal.Info(_sessionOpened ? "Открыли сессию" : "Не открыли сессию");
            return _sessionOpened;
        }

        /// <summary>
        /// Stores the settings, then runs the same setup steps as OpenSession plus a connection
        /// check, and always closes the session again in finally. It returns true whenever the TCP
        /// open succeeds, whether or not the connection check answers 0 within 30 seconds.
        /// </summary>
        public bool Init(string ip, int port, string logFolder, byte merchantId)
        {
            _ip = ip;
            _port = port;
            _logFolder = logFolder;
            // Guarantees the trailing slash that later path concatenation relies on; for example
            // "logs" becomes "logs/".
            if (!_logFolder.EndsWith("/"))
                _logFolder += "/";

            _ip = ip;
            // The fields are already overwritten when this throws, so a call made while a session
            // is open still replaces the stored address, port and folder.
            if (_sessionOpened)
                throw new InvalidOperationException("Сессия POS-терминала уже открыта");

            Logs.PosTerminal.Info("ИНИЦИАЛИЗАЦИЯ");
            try
            {
                Initialize();
                Logs.PosTerminal.Info("Открыли сессию");
                var code = LastResult();
                if (code == 0)
                {
                    Logs.PosTerminal.Info("Инициализировали библиотеку");

                    var path = new StringBuilder();
                    // The log name is the folder, an underscore, the year, an underscore and the
                    // month without zero padding, then ".log"; month 3 gives "_<year>_3.log".
                    path.Append(_logFolder + "_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log");
                    UseLogging(1, path);
                    code = LastResult();
                    if (code == 0)
                    {
                        Logs.PosTerminal.Info("Включили логирование");

                        SetErrorLang(2);
                        code = LastResult();
                        if (code == 0)
                        {
                            Logs.PosTerminal.Info("Указали русский язык текста ошибок");

                            try
                            {
                                var libVer = new StringBuilder();
                                if (LibraryVersion(libVer) == 0)
                                {
                                    Logs.PosTerminal.Info("Версия библиотеки: " + libVer);
                                }

                                var ipAddress = new StringBuilder();
                                ipAddress.Append(ip);
                                var ipPort = new StringBuilder();
                                ipPort.Append(port);
                                Open(ipAddress, ipPort);
                                code = LastResult();
                                if (code == 0)
                                {
                                    Logs.PosTerminal.Info("Открыли подключение");

                                    // CheckConnection's return is checked directly; when it is 0
                                    // the actual answer is awaited through WaitAnswer.
                                    code = CheckConnection(merchantId);
                                    if (code == 0)
                                    {
                                        // Waits up to 30 seconds. A result of 1 logs the library's
                                        // error text, and 2 means no answer came in time.
                                        code = WaitAnswer(30000);
                                        if (code == 0)
                                        {
                                            Logs.PosTerminal.Info("Соединение установлено");
                                            _initialized = true;
                                            return true;
                                        }

                                        Logs.PosTerminal.Info("Соединение не установлено");
                                        if (code == 1)
                                            Logs.PosTerminal.Info(GetLastError());
                                    }

                                    // Reached when CheckConnection did not return 0 or its answer
                                    // was not 0; _initialized is still set and true returned,
                                    // because the TCP link itself opened.
                                    _initialized = true;
                                    return true;
                                }

                                if (code == 1)
                                    Logs.PosTerminal.Info(GetLastError());

                            }
                            catch (Exception ex)
                            {
                                Logs.PosTerminal.Error("Ошибка открытия сесии {0}", ex.ToString());
                            }
                        }
                        else if (code == 1)
                            Logs.PosTerminal.Info(GetLastError());
                    }
                    else if (code == 1)
                        Logs.PosTerminal.Info(GetLastError());
                }
                else if (code == 1)
                    Logs.PosTerminal.Info(GetLastError());
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Warning(ex.ToString());
            }
            finally
            {
                // Runs on every path, including the successful returns, so Init never leaves a
                // session open.
                CloseSession();
            }

            return false;
        }

        /// <summary>
        /// Runs a purchase in one session, then in a second session fetches the receipt text. It
        /// returns true only when the purchase answer is 0, the response code is 0 and the
        /// confirmation answer is 0. Receipt retrieval never changes the return value; it only adds
        /// a "print^" entry.
        /// </summary>
        public bool Pay(List<string> parametres, int amount, string pathLog, byte merchantId, int timeout)
        {
            bool res = false;
            bool isPaid = false;
            try
            {
                Logs.PosTerminal.Info("ОПЛАТА");

                // A false OpenSession skips the purchase entirely; isPaid stays false, so the
                // method returns false after closing the session.
                if (OpenSession(pathLog))
                {
                    var code = Purchase(amount, 0, merchantId);
                    Logs.PosTerminal.Info("Вызвали команду оплаты");
                    if (code == 0)
                    {
                        // The timeout is in milliseconds and is reused for the confirmation wait
                        // and the receipt wait.
                        code = WaitAnswer(timeout);
                        // Read before the switch on every path, even when the wait did not end in
                        // 0; it is -1 whenever ResponseCode itself fails.
                        var c = GetResponceCode();
                        switch (code)
                        {
                            // A 0 answer means the library has the transaction data, so every
                            // value is read before Confirm. The list receives amount, currency,
                            // invoice, RRN, approval, date, PAN and receipt entries in that order.
                            case 0:
                                isPaid = true;

                                var approval = GetApproval();
                                var rrn = GetRrn();
                                // The library's invoice number is what Reversal and
                                // CheckTransaction later accept as their transaction identifier.
                                var transReverceipt = InvoiceNum();
                                var date = GetDate();
                                var pan = GetPan();
                                var q = Amount();

                                Logs.PosTerminal.Info("amount: " + q);
                                Logs.PosTerminal.Info("trans_rcpt: " + transReverceipt);
                                Logs.PosTerminal.Info("rrn: " + rrn);
                                Logs.PosTerminal.Info("approval: " + approval);
                                Logs.PosTerminal.Info("date_time: " + date);
                                Logs.PosTerminal.Info("card_pan: " + pan);

                                parametres.Add("amount^" + q);
                                parametres.Add("currency^980");
                                parametres.Add("trans_rcpt^" + transReverceipt);
                                parametres.Add("rrn^" + rrn);
                                parametres.Add("approval^" + approval);
                                parametres.Add("date_time^" + date);
                                parametres.Add("card_pan^" + pan);
                                parametres.Add("receipt^1");

                                Logs.PosTerminal.Info("Подтверждаем получение успешного списания денег");
                                code = Confirm();
                                // The callback fires before the confirmation result is known, so a
                                // receiver can get an invoice number for a payment whose
                                // confirmation then times out.
                                _transReceiptReceiverCallback?.Invoke(transReverceipt.ToString());
                                if (code == 0)
                                {
                                    code = WaitAnswer(timeout);
                                    // Both the confirmation answer and the earlier response code
                                    // must be 0; for example, a confirmed purchase with response
                                    // code -1 returns false.
                                    res = code == 0 && c == 0;
                                }

                                break;
                            case 1:
                                isPaid = false;
                                Logs.PosTerminal.Info(GetLastError());
                                break;
                            // An answer still pending after the timeout leads to a Cancel. Its
                            // wait result is only logged, and the method returns false without
                            // fetching a receipt.
                            case 2:
                                isPaid = false;
                                code = Cancel();
                                Logs.PosTerminal.Debug("Cancel вернул " + code);
                                if (code == 0)
                                    code = WaitAnswer(timeout);
                                break;
                            // Any other code is treated as paid, so a receipt is still fetched
                            // although res stays false.
                            default:
                                isPaid = true;
                                break;
                        }
                    }
                    else
                    {
                        Logs.PosTerminal.Warning("Команда оплаты не выполнилась успешно");
                    }
                }
            }
            finally
            {
                CloseSession();
            }

            // Receipts are fetched only after a 0 answer or an unrecognised code; errors and
            // cancellations return immediately.
            if (!isPaid)
                return res;

            try
            {
                // Pauses two seconds after the purchase session closes before opening a new one
                // for the receipt.
                Thread.Sleep(2000);

                Logs.PosTerminal.Info("ПОЛУЧЕНИЕ КВИТАНЦИИ");

                // Each early return still passes through the finally below, which closes the
                // session.
                if (!OpenSession(pathLog))
                    return res;

                var ret = RequestCurrentReceipt();
                if (ret != 0)
                    return res;

                ret = WaitAnswer(timeout);
                if (ret != 0)
                    return res;

                // The receipt buffer holds up to 10000 characters, which bounds the text the
                // library can write back.
                var data = new StringBuilder(10000);
                ret = Receipt(data);
                if (ret != 0)
                    return res;

                var str = data.ToString();
                if (string.IsNullOrEmpty(str))
                    return res;

                // Any receipt line containing "/" and the current year is read as a timestamp, so
                // a receipt not dated in the current year passes the check untouched.
                var v = str.Split('\n');
                foreach (var c in v)
                {
                    if (c.Contains("/" + DateTime.Now.Year))
                    {
                        // The first two space-separated tokens are taken as "hh:mm:ss" and
                        // "dd/MM/yyyy". A line with fewer tokens or parts throws, and the catch
                        // below drops the receipt without failing the payment.
                        var m = c.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        var time = m[0].Split(':');
                        var dt = m[1].Split('/');
                        var year = dt[2];
                        var month = dt[1];
                        var day = dt[0];
                        var hh = time[0];
                        var mm = time[1];
                        var ss = time[2];
                        // Reassembles the parts as "yyyy-MM-dd hh:mm:ss" so DateTime.Parse reads
                        // year, month and day in a fixed order regardless of the order printed.
                        var text = year + "-" + month + "-" + day + " " + hh + ":" + mm + ":" + ss;
                        var date = DateTime.Parse(text);
                        // A receipt dated more than 360 seconds (six minutes) before or after now
                        // is taken to be an older receipt, and no print entry is added.
                        if (Math.Abs((date - DateTime.Now).TotalSeconds) > 360)
                        {
                            return res;
                        }
                    }
                }

                // Pads the receipt to at least 20 line breaks; a text with 12 gets 8 more, while
                // one with 25 is left as it is.
                var count = str.Count(x => x == '\n');
                if (count < 20)
                    str += new string('\n', 20 - count);

                // The whole receipt goes into a single "print^" entry, so it may contain many line
                // breaks.
                parametres.Add("print^" + str);
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Warning(ex.ToString());
            }
            finally
            {
                CloseSession();
            }

            return res;
        }

        /// <summary>
        /// Sends a settlement for the merchant and waits up to the given timeout. On success it
        /// fills additionalInfo with counts and sums and adds the debit total as "amount^". The
        /// finally closes the session on every path, including the early return true.
        /// </summary>
        public bool CloseDay(List<string> parametres, string pathLog, int timeout, byte merchantId, out string additionalInfo)
        {
            // Throws before any session is opened, so the out parameter is never assigned on this
            // path.
            if (!_initialized)
                throw new InvalidOperationException("First of all you must call <Init> method");

            try
            {
                Logs.PosTerminal.Info("ЗАКРЫТИЕ ДНЯ");
                if (OpenSession(pathLog))
                {
                    if (Settlement(merchantId) == 0)
                    {
                        Logs.PosTerminal.Info("Послали команду закрытия дня");
                        var code = WaitAnswer(timeout);
                        switch (code)
                        {
                            case 0:
                                var amtTotalsDebitAmt = TotalsDebitAmt();
                                var totalsDebitNum = TotalsDebitNum();
                                var totalsCancelledAmt = TotalsCancelledAmt();
                                var totalsCancelledNum = TotalsCancelledNum();
                                // The library returns the totals as integers; the message presents
                                // the amounts in kopecks without conversion.
                                additionalInfo = string.Format("Проведено {0} платежей на сумму {1} копеек. Отменено {2} платежей на сумму {3} копеек", totalsDebitNum, amtTotalsDebitAmt, totalsCancelledNum, totalsCancelledAmt);
                                Logs.PosTerminal.Info("День закрыт успешно");
                                parametres.Add("amount^" + amtTotalsDebitAmt);
                                return true;
                            // An answer of 1 passes the library's error text out to the caller
                            // instead of a fixed message.
                            case 1:
                                additionalInfo = GetLastError();
                                break;
                            // Covers 2 (no answer within the timeout) and any other code.
                            default:
                                additionalInfo = "не удалось закрыть день. Попробуйте еще раз";
                                break;
                        }

                        return false;
                    }
                    else
                    {
                        additionalInfo = "не удалось закрыть день. Попробуйте еще раз";
                    }
                }
                else
                {
                    additionalInfo = "не удалось открыть сессию";
                }
            }
            finally
            {
                CloseSession();
            }

            return false;
        }

        /// <summary>
        /// Fetches batch totals and returns them as a message, or returns an error text. Only a
        /// failure to open the session throws; a failed command or wait yields a message instead.
        /// </summary>
        public string GetBatch(byte merchantId, string log = null)
        {
            if (!_initialized)
                throw new InvalidOperationException("First of all you must call <Init> method");

            try
            {
                // When no file name is given, it builds the same year-month name as Init;
                // OpenSession prefixes the stored folder.
                if(string.IsNullOrEmpty(log))
                    log = "_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log";

                Logs.PosTerminal.Info("ПОЛУЧЕНИЕ ТЕКУЩЕГО ДНЯ");
                if (!OpenSession(log))
                    return "не удалось открыть сессию";

                var code = GetBatchTotals(merchantId);
                Logs.PosTerminal.Info("Вызвали команду получения данных икасации");
                if (code != 0)
                    return "данные не получены";

                // The wait here is fixed at 30 seconds and does not use a caller-supplied timeout.
                code = WaitAnswer(30000);
                if (code == 0)
                {
                    var amtTotalsDebitAmt = TotalsDebitAmt();
                    var totalsDebitNum = TotalsDebitNum();
                    var totalsCancelledAmt = TotalsCancelledAmt();
                    var totalsCancelledNum = TotalsCancelledNum();
                    return string.Format("Проведено {0} платежей на сумму {1} копеек. Отменено {2} платежей на сумму {3} копеек", totalsDebitNum, amtTotalsDebitAmt, totalsCancelledNum, totalsCancelledAmt);
                }

                if (code == 1)
                    return GetLastError();

                return "данные не получены";

            }
            finally
            {
                CloseSession();
            }
        }

        /// <summary>
        /// Asks the terminal to print the last settlement copy in one session. After a three-second
        /// pause it fetches the current receipt in a second session and returns that text, or a
        /// fixed message when the first step fails.
        /// </summary>
        public string GetLastCopyClosedDay(byte merchantId)
        {
            if (!_initialized)
                throw new InvalidOperationException("First of all you must call <Init> method");

            bool result = false;
            // The same log name is reused for both sessions so both write to one file.
            var log = "_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log";
            try
            {
                Logs.PosTerminal.Info("КОПИЯ ЗАКРЫТИЯ ДНЯ");
                if (OpenSession(log))
                {
                    var code = PrintLastSettleCopy(merchantId);
                    if (code == 0)
                    {
                        Logs.PosTerminal.Info("Вызвали команду получения копии квитанции последнего закрытого дня");
                        code = WaitAnswer(30000);
                        if (code == 1)
                            Logs.PosTerminal.Info(GetLastError());
                        result = code == 0;
                    }
                    else
                        Logs.PosTerminal.Info("Ошибка вызова команды получения копии квитанции последнего закрытого дня: " + code);
                }
            }
            finally
            {
                CloseSession();
            }

            // The pause sits between closing the first session and opening the second, and runs
            // even when the command failed.
            Thread.Sleep(3000);

            // result is true only when PrintLastSettleCopy returned 0 and its answer was 0.
            if (!result)
                return "не удалось получить данные";

            try
            {
                // GetReceipt opens its own session, so the first one must already be closed here;
                // an empty string means it failed to obtain the receipt.
                return GetReceipt(log);
            }
            finally
            {
                // Closes the session GetReceipt opened, since GetReceipt itself never closes it.
                CloseSession();
            }
        }

        /// <summary>
        /// Voids a transaction by its invoice number, waits up to 30 seconds and returns true only
        /// for a 0 answer.
        /// </summary>
        public bool Reversal(List<string> parametres, string transReceipt, byte merchantId, string pathLog)
        {
            if (!_initialized)
                throw new InvalidOperationException("First of all you must call <Init> method");

            try
            {
                Logs.PosTerminal.Info("ВОЗВРАТ ДЕНЕГ");
                if (!OpenSession(pathLog))
                    return false;

                // Convert.ToInt32 throws on non-numeric or out-of-range text; the exception
                // propagates after the finally has closed the session.
                if (Refund(Convert.ToInt32(transReceipt), merchantId) != 0)
                    return false;

                Logs.PosTerminal.Info("Вызвали команду возврата денег по номеру операции " + transReceipt);

                var code = WaitAnswer(30000);
                if (code == 1)
                    Logs.PosTerminal.Info(GetLastError());
                return code == 0;
            }
            finally
            {
                CloseSession();
            }
        }

        /// <summary>
        /// Looks up a stored transaction by invoice number and copies its data into the list in the
        /// same key order as Pay. It returns true only when the response code is 0.
        /// </summary>
        public bool CheckTransaction(List<string> parametres, string transId, byte merchantId, string pathLog)
        {
            if (!_initialized)
                throw new InvalidOperationException("First of all you must call <Init> method");

            try
            {
                Logs.PosTerminal.Info("ПРОВЕРКА ТРАНЗАКЦИИ");
                // Unlike Reversal, a failed open throws here instead of returning false.
                if (!OpenSession(pathLog))
                    throw new Exception("Не открыли сессию");

                if (GetTxnDataByInv(Convert.ToInt32(transId), merchantId) != 0)
                    return false;

                Logs.PosTerminal.Info("Вызвали команду проверки транзакции " + transId);
                var code = WaitAnswer(30000);
                if (code == 1)
                    Logs.PosTerminal.Info(GetLastError());

                if (code != 0)
                    return false;

                // The entries below are added whatever the response code is, so a false return can
                // still leave transaction data in the list.
                var c = GetResponceCode();

                var approval = GetApproval();
                var rrn = GetRrn();
                var transReverceipt = InvoiceNum();
                var date = GetDate();
                var pan = GetPan();
                var q = Amount();

                parametres.Add("amount^" + q);
                parametres.Add("currency^980");
                parametres.Add("trans_rcpt^" + transReverceipt);
                parametres.Add("rrn^" + rrn);
                parametres.Add("approval^" + approval);
                parametres.Add("date_time^" + date);
                parametres.Add("card_pan^" + pan);
                parametres.Add("receipt^1");

                // GetResponceCode returns -1 when ResponseCode fails, so that case also yields
                // false.
                return c == 0;
            }
            finally
            {
                CloseSession();
            }
        }

        /// <summary>
        /// Reads the library's description of the last error into a 100-character buffer, falling
        /// back to a fixed text when the call does not return 0.
        /// </summary>
        private static string GetLastError()
        {
            var sb = new StringBuilder(100);
            if (LastErrorDescription(sb) == 0)
                return sb.ToString();
            return "непонятная ошибка";
        }

        /// <summary>
        /// Returns the library's last result after a successful ResponseCode call, otherwise -1,
        /// logging the error text when the call returned 1.
        /// </summary>
        private static int GetResponceCode()
        {
            var code = ResponseCode();
            if (code == 0)
                return LastResult();
            if (code == 1)
                Logs.PosTerminal.Info(GetLastError());
            return -1;
        }

        /// <summary>
        /// Returns an empty string when the library call fails, so callers still add an "rrn^"
        /// entry with no value.
        /// </summary>
        private static string GetRrn()
        {
            var sb = new StringBuilder(30);
            var code = Rrn(sb);
            if (code == 0)
                return sb.ToString();
            return "";
        }

        private static string GetPan()
        {
            var sb = new StringBuilder(30);
            var code = Pan(sb);
            if (code == 0)
                return sb.ToString();
            return "";
        }

        /// <summary>
        /// Puts "20" in front of the library's date text, so a value that starts with a two-digit
        /// year gets a four-digit year; an empty string comes back on failure.
        /// </summary>
        private static string GetDate()
        {
            var sb = new StringBuilder(30);
            var code = GetDateTime(sb);
            if (code == 0)
            {
                sb.Insert(0, "20");
                return sb.ToString();
            }
            return "";
        }

        /// <summary>
        /// Opens a session but never closes it, so every caller must call CloseSession afterwards,
        /// as GetLastCopyClosedDay does in its finally.
        /// </summary>
        private string GetReceipt(string log)
        {
            // Short-circuit evaluation means the receipt is requested only when the session
            // opened.
            if (!OpenSession(log) || RequestCurrentReceipt() != 0)
            {
                return "";
            }

            Logs.PosTerminal.Info("Вызвали команду формирования квитанции");
            var code = WaitAnswer(10000);
            if (code == 1)
                Logs.PosTerminal.Info(GetLastError());
            if (code != 0)
                return "";

            // Same 10000-character limit as the receipt fetch in Pay.
            var data = new StringBuilder(10000);
            code = Receipt(data);
            if (code != 0)
                return "";

            return data.ToString();
        }

        /// <summary>
        /// Returns the authorization code, or an empty string when the call fails.
        /// </summary>
        private static string GetApproval()
        {
            var sb = new StringBuilder(30);
            var code = Approval(sb);
            if (code == 0)
                return sb.ToString();
            return "";
        }

        /// <summary>
        /// Polls the library's last result every 500 ms while it equals 2, stopping once the
        /// timeout in milliseconds has passed. A 30000 ms timeout allows about 60 polls. The caller
        /// gets 0, 1 (the error text is available), 2 (timed out) or any other code unchanged.
        /// </summary>
        private static int WaitAnswer(int timeout)
        {
            Logs.PosTerminal.Info("Ожидаем ответа");
            var code = LastResult();
            var w = new Stopwatch();
            w.Start();
            // The stopwatch starts after the first read, so a result already different from 2
            // returns at once without sleeping.
            while ((code == 2)
                && (w.ElapsedMilliseconds < timeout))
            {
                code = LastResult();
                // The sleep follows each read, so the last read can come up to 500 ms before the
                // loop notices that the timeout has passed.
                Thread.Sleep(500);
            }

            // Only 2 is logged as a timeout; every other code is logged as the answer value.
            if (code == 2)
                Logs.PosTerminal.Info("Не получили ответ по таймауту");
            else
                Logs.PosTerminal.Info("Ответ: " + code);

            return code;
        }

        /// <summary>
        /// Closes the TCP link and uninitializes the library even when no session was opened, then
        /// clears the flag so the next OpenSession is allowed.
        /// </summary>
        private void CloseSession()
        {
            try
            {
                // Close comes before Uninitialize; an exception from either is logged and
                // swallowed, so callers' finally blocks never throw from here.
                Close();
                Uninitialize();
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Warning(ex.ToString());
            }

            Logs.PosTerminal.Info("Закрыли сессию\n");
            // Cleared unconditionally, even when the native calls threw, so the flag can become
            // false while the library remains initialized.
            _sessionOpened = false;
        }
    }
}
