/*
 * Wraps a native POS shared library through P/Invoke around one session handle. A caller opens the
 * session, stores named string parameters, sends one numeric action, and then repeatedly waits for
 * response codes. After each response it walks the returned name/value pairs with
 * GetFirstParameter and GetNextParameter, and finally closes the session. Every wrapper catches
 * exceptions from the native call, logs them and returns false, 0 or empty strings instead of
 * throwing. The only exception is OpenSession's guard against a second open while a session is
 * active.
 */
using System;
using System.Linq;
using System.Text;
using Terminal.Providers.Hardware.PosTerminal;
using System.Threading;
using System.Runtime.CompilerServices;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.PosTerminal.VeriFone
{
    public class CommandWrapper
    {
        /// <summary>
        /// Action codes for SendAction. The values 1–5 are service requests, and the others are
        /// grouped by high byte: 0x01xx money operations, 0x02xx balance, 0x03xx day and report
        /// functions, 0x04xx fuel, and 0x0500 printing. For example, 0x0103 is item 3 of group 1.
        /// </summary>
        public const int ACTION_BREAK = 1;              // break
        public const int ACTION_TEST = 2;               // test
        public const int ACTION_STATUS = 3;             // status
        public const int ACTION_REVISION = 4;           // revision
        public const int ACTION_HOST_ECHO_TEST = 5;     // host echo test
        public const int ACTION_CASH = 0x0101;          // cash
        public const int ACTION_DEPOSIT = 0x0102;       // deposit
        public const int ACTION_PAYMENT = 0x0103;       // payment
        public const int ACTION_REVERSAL = 0x0104;      // reversal
        public const int ACTION_RETURN = 0x0105;        // return
        public const int ACTION_PREAUTH = 0x0106;       // preauth
        public const int ACTION_COMPLETE = 0x0107;      // complete
        public const int ACTION_PARTIAL_REVERSAL = 0x0108;      // partial reversal
        public const int ACTION_CREDIT_VOUCHER = 0x0109;        // credit voucher
        public const int ACTION_BALANCE = 0x0201;       // balance
        public const int ACTION_CLOSE_DAY = 0x0301;     // close day
        public const int ACTION_REPORT = 0x0302;        // report
        public const int ACTION_COPY_RECEIPT = 0x0303;  // copy receipt
        public const int ACTION_COPY_CLOSE_DAY = 0x0304;        // copy close day
        public const int ACTION_READ_CARD = 0x0305;     // read card
        public const int ACTION_GET_VERIF_CODE = 0x0306;        // get verification code
        public const int ACTION_CARD_VERIFICATION = 0x0307;     // card verification
        public const int ACTION_CHANGE_VERIF_CODE = 0x0308;     // change verification code
        public const int ACTION_FUEL_PAYMENT = 0x0401;  // fuelPayment
        public const int ACTION_FUEL_REVERSAL = 0x0402; // fuelReversal
        public const int ACTION_FUEL_RETURN = 0x0403;   // fuelReturn
        public const int ACTION_FUEL_PIN_RETURN = 0x0404;       // fuelPinReturn
        public const int ACTION_FUEL_PREAUTH = 0x0405;  // fuelPreauth
        public const int ACTION_FUEL_COMPLETE = 0x0406; // fuelComplete
        public const int ACTION_FUEL_VOICE_AUTH = 0x0407;       // fuelVoiceAuth
        public const int ACTION_FUEL_COUPON_PAYMENT = 0x0408;   // fuelCouponPayment
        public const int ACTION_FUEL_COUPON_VOICE_AUTH = 0x0409;        // fuelCouponVoiceAuth
        public const int ACTION_PRINT_DATA = 0x0500;            // print data

        // Response codes
        public const int RESP_BREAK = 1;    // user has aborted transaction
        /// <summary>
        /// These RESP_ values are what ReceiveAnswer returns from the library. The wrapper also
        /// produces -1 when the thread is aborted and 0 when the native call throws, and callers
        /// treat those two outside the protocol.
        /// </summary>
        public const int RESP_TIMEOUT = 2;  // timeout
        public const int RESP_CONFIRM = 3;  // merchant confirmed payment
        public const int RESP_DECLINE = 4;  // merchant declined payment
        public const int RESP_MESSAGE = 5;  // program message
        public const int RESP_INPUT = 6;    // program input
        public const int RESP_IDENTIFIER = 7;       // profile research
        public const int RESP_KEEPALIVE = 8;        // keep-alive message

        //POS-terminal tags
        public const string POS_AMOUNT = "amount";
        /// <summary>
        /// Parameter names used with SetParam and matched against names returned by the parameter
        /// readers. VeriFone keeps returned pairs as "name^value" strings keyed by these names.
        /// </summary>
        public const string POS_CURRENCY = "currency";
        public const string POS_PROFILE = "profile";
        public const string POS_TRANS_ID = "receipt";
        public const string POS_TRANS_CODE = "rrn";
        public const string POS_TRANS_APPROVAL = "approval";
        public const string POS_TRANS_STATUS = "status";
        public const string POS_TRANS_ACTION = "action";
        public const string POS_TRANS_MSGCODE = "mtid";
        public const string POS_DATE_TIME = "date_time";
        public const string POS_CARD_PAN = "card_pan";
        public const string POS_CARD_EXPIRY = "card_exp";
        public const string POS_CARD_HOLDER = "card_holder";
        public const string POS_MSG_TITLE = "msg_title";
        public const string POS_MSG_BODY = "msg_body";
        public const string POS_MSG_BREAK = "msg_break";
        public const string POS_PRINT = "print";
        public const string POS_STATUS = "status_code";
        public const string POS_GOODS_ID = "goods_id";
        public const string POS_GOODS_NAME = "goods_name";
        public const string POS_GOODS_QUANTITY = "goods_quant";
        public const string POS_GOODS_PRICE = "goods_price";
        public const string POS_GOODS_AMOUNT = "goods_amount";
        public const string POS_ADD_GOODS = "add_goods";
        public const string POS_GOODS_RESP_CODE = "goods_rcode";
        public const string POS_GOODS_RESP_DATA = "goods_rdata";
        public const string POS_TRANS_RECEIPT = "trans_rcpt";
        public const string POS_REVISION_SIGN = "revision";
        public const string POS_CARD_TRACK1 = "track1";
        public const string POS_CARD_TRACK2 = "track2";
        public const string POS_CARD_TRACK3 = "track3";
        public const string POS_REPORT = "report";
        public const string POS_CARD_VERIF_CODE = "verif_code";
        public const string POS_CARD_NEW_VERIF_CODE = "verif_ncode";
        public const string POS_ENCRYPTION_SIGN = "encrypt_sign";
        public const string POS_PRINT_DATA = "print_data";
        public const string POS_CARD_ID_NUMBER = "card_id_nmb";
        public const string POS_CARD_CVV2 = "card_cvv2";
        public const string POS_PRINT_RECEIPT = "prn_receipt";
        public const string POS_BEFORE_PRINT = "before_print";

        // Debugging
        public const string _pathPtrHandler = "pos_terminal";
        /// <summary>
        /// Relative path, so it resolves against the process working directory.
        /// </summary>
        public const string _pathLog = "Logs/PosTerminal/";

        // POS session handler
        private IntPtr _sessionHandler = new IntPtr(0);
        /// <summary>
        /// Set only by OpenSession and cleared only by CloseSession. CloseSession clears it even
        /// when the native close fails, so a later OpenSession does not throw.
        /// </summary>
        private bool _sessionOpened = false;

        // methods' declaration (imports from libpos.so shared library)
        [System.Runtime.InteropServices.DllImport("libpos.so", EntryPoint = "pos_open", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool Open(ref IntPtr handle_p, string port, string log);
        /// <summary>
        /// The library writes the handle through the ref argument, which is how _sessionHandler
        /// gets its value.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libpos.so", EntryPoint = "pos_set", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool Set(IntPtr handle_p, string param, string val);
        [System.Runtime.InteropServices.DllImport("libpos.so", EntryPoint = "pos_send", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool Send(IntPtr handle_p, int action);
        /// <summary>
        /// Returns one of the RESP_ codes above for the next event the terminal reports, waiting up
        /// to the given timeout.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libpos.so", EntryPoint = "pos_receive", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int Receive(IntPtr handle_p, int timeout);
        [System.Runtime.InteropServices.DllImport("libpos.so", EntryPoint = "pos_get", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool Get(IntPtr handle_p, string param, System.Text.StringBuilder val, int valSize);
        /// <summary>
        /// The StringBuilder arguments are marshaled as caller-owned buffers that the library
        /// fills. The size arguments tell it their capacity, so the buffers must be allocated at
        /// least that large first.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libpos.so", EntryPoint = "pos_get_first", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool GetFirst(IntPtr handle_p, System.Text.StringBuilder param, int paramSize, System.Text.StringBuilder val, int valSize);
        [System.Runtime.InteropServices.DllImport("libpos.so", EntryPoint = "pos_get_next", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool GetNext(IntPtr handle_p, System.Text.StringBuilder param, int paramSize, System.Text.StringBuilder val, int valSize);
        [System.Runtime.InteropServices.DllImport("libpos.so", EntryPoint = "pos_get_length", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int GetLength(IntPtr handle_p, string param);
        [System.Runtime.InteropServices.DllImport("libpos.so", EntryPoint = "pos_get_max_length", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int GetMaxLength(IntPtr handle_p);
        /// <summary>
        /// Takes the handle by ref, so the library can reset it when the session is released.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libpos.so", EntryPoint = "pos_close", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool Close(ref IntPtr handle_p);

        /// <summary>
        /// Synchronized locks on this instance for the call. Only this method is serialized; the
        /// other wrappers can run concurrently with it. If Open throws, _sessionOpened stays false
        /// because the guard above already required that, so the method logs the error and returns
        /// false.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool OpenSession(string port, string log)
        {
            if (_sessionOpened)
                throw new InvalidOperationException("Сессия POS-терминала уже открыта");

            try
            {
                _sessionOpened = Open(ref _sessionHandler, port, log);
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Error("Ошибка открытия сесии {0}", ex.ToString());
            }
            Logs.PosTerminal.Info("{0} сессию", _sessionOpened ? "Открыли" : "Не открыли");
            return _sessionOpened;
        }

        /// <summary>
        /// Does not check that a session is open and passes whatever handle is current. The value
        /// is always sent as a string, for example an amount of 1250 as "1250".
        /// </summary>
        public bool SetParam(string param, string val)
        {
            bool success = false;
            try
            {
                success = Set(_sessionHandler, param, val);
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Error("Ошибка установки параметра {0} - {1}. {2}", param, val,  ex.ToString());
            }
            return success;
        }

        /// <summary>
        /// Returns the library's acceptance of the request. The terminal's actual outcome arrives
        /// later through ReceiveAnswer.
        /// </summary>
        public bool SendAction(int action)
        {
            bool success = false;

            try
            {
                success = Send(_sessionHandler, action);
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Error("Ошибка вызова действия {0}. {1}", action, ex.ToString());
            }

            return success;
        }

        /// <summary>
        /// Maps failures to values outside the RESP_ range: -1 on thread abort and 0 on any other
        /// exception. ReadResponce stops reading on both, and Pay treats 0 as an unknown outcome
        /// that needs a status lookup.
        /// </summary>
        public int ReceiveAnswer(int timeout)
        {
            int responce;
            try
            {
                responce = Receive(_sessionHandler, timeout);
            }
            catch (ThreadAbortException)
            {
                responce = -1;
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Error("Ошибка получения ответа {0}", ex.ToString());
                responce = 0;
            }
            
            return responce;
        }

        /// <summary>
        /// Starts the library's cursor over the parameters of the latest response. Buffers are
        /// allocated with the requested capacities; VeriFone passes 20 for names and twice the
        /// library's maximum length for values. If the native call throws, both outputs are empty
        /// and the result is false.
        /// </summary>
        public bool GetFirstParameter(out string param, int paramSize, out string val, int valueSize)
        {
            StringBuilder paramBuilder;
            StringBuilder valueBuilder;
            bool success;

            try
            {
                paramBuilder = new StringBuilder(paramSize);
                valueBuilder = new StringBuilder(valueSize);

                success = GetFirst(_sessionHandler, paramBuilder, paramSize, valueBuilder, valueSize);

                param = paramBuilder.ToString();
                val = valueBuilder.ToString();
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Error("Ошибка получения первого параметра {0}", ex.ToString());
                param = string.Empty;
                val = string.Empty;
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Advances the cursor that GetFirstParameter started, so it is meaningful only after that
        /// call for the same response. A false result marks the end of the list or a failure.
        /// </summary>
        public bool GetNextParameter(out string param, int paramSize, out string val, int valueSize)
        {
            StringBuilder paramBuilder;
            StringBuilder valueBuilder;
            bool success;

            try
            {
                paramBuilder = new StringBuilder(paramSize);
                valueBuilder = new StringBuilder(valueSize);

                success = GetNext(_sessionHandler, paramBuilder, paramSize, valueBuilder, valueSize);

                param = paramBuilder.ToString();
                val = valueBuilder.ToString();
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Error("Ошибка получения следующего параметра {0}", ex.ToString());
                param = string.Empty;
                val = string.Empty;
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Reads one named parameter directly, without the cursor. The value buffer is limited to
        /// valueSize characters.
        /// </summary>
        public bool GetParameter(string param, out string val, int valueSize)
        {
            StringBuilder valueBuilder;
            bool success;

            try
            {
                valueBuilder = new StringBuilder(valueSize);
                success = Get(_sessionHandler, param, valueBuilder, valueSize);
                val = valueBuilder.ToString();
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Error("Ошибка получения параметра {0}. {1}", param, ex.ToString());
                val = string.Empty;
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Yields 0 when the native call throws. ReadParameters would then request a zero-capacity
        /// value buffer.
        /// </summary>
        public int GetParamMaxLength()
        {
            int len;

            try
            {
                len = GetMaxLength(_sessionHandler);
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Error("Ошибка получения максимальной длины параметра {0}", ex.ToString());
                len = 0;
            }
            return len;
        }

        /// <summary>
        /// Logs the close as done and clears _sessionOpened whether or not the native close
        /// succeeded or threw. The returned bool is the only sign of a failed close.
        /// </summary>
        public bool CloseSession()
        {
            bool success = false;

            try
            {
                success = Close(ref _sessionHandler);
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Error("Ошибка закрытия сессии {0}", ex.ToString());
            }
            Logs.PosTerminal.Info("Закрыли сесию");

            _sessionOpened = false;

            return success;
        }
    }
}
