/*
 * Adapts the GSM modem base class to ZTE devices by working out the current operator, the SIM
 * balance and the phone number from the modem's replies. GetOperator must succeed first, because
 * it stores _currentOperator, and both USSD requests return null until it is set. Commands go
 * through the base class's DoCommand, and replies come back as text from ReadPort after fixed
 * pauses. USSD replies carry a hex payload that is decoded as big-endian UCS-2 before the base
 * class parses it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Modem
{
    /// <summary>
    /// Support of ZTE modems
    /// </summary>
    public class ZTE : GsmModem
    {
        public ZTE() { }

        /// <summary>
        /// Sends +ZDON?, joins the second and third comma fields of the reply into an integer code,
        /// and returns the first operator class whose UID list contains that code.
        /// </summary>
        protected override ICellOperator GetOperator()
        {
            try
            {
                ModemLog.Debug("Забор значения текущего оператора связи");
                DoCommand("+ZDON?");
                Thread.Sleep(500);
                var buffer = ReadPort();
                var result = "";
                if (buffer.Contains("+ZDON:"))
                {
                    var parts = buffer.Split('\n');

                    // The buffer is known to contain "+ZDON:", so some line matches and the result
                    // is never null here.
                    result = parts.FirstOrDefault(x => x.Contains("ZDON:"));
                    var result_parts = result.Split(',');
                    // +ZDON: 1,10,25001,"002A4E","002A4E","Big Red  Words","MTS-INDIA"
                    if (result_parts.Length > 5)
                    {
                        // A one-character third field is padded with "0", e.g. "10" and "5" give
                        // "1005", while "10" and "25001" give "1025001".
                        if (result_parts[2].Length == 1)
                        {
                            result = result_parts[1] + "0" + result_parts[2];
                        }
                        else
                            result = result_parts[1] + result_parts[2];
                    }
                    else
                    {
                        return null;
                    }

                }
                else
                {
                    return null;
                }

                int oper_uid;
                if (int.TryParse(result, out oper_uid))
                {

                    // Finds the non-abstract types in ICellOperator's assembly that implement an
                    // interface with that name, and creates each one with its parameterless
                    // constructor.
                    var types = Assembly.GetAssembly(typeof(Providers.Hardware.Modem.ICellOperator)).GetTypes().Where(x => x.GetInterface(typeof(Providers.Hardware.Modem.ICellOperator).Name) != null &&
                            !x.IsAbstract);


                    foreach (Type t in types)
                    {
                        var inst = (Providers.Hardware.Modem.ICellOperator)Activator.CreateInstance(t);
                        // BinarySearch is only reliable when GetOperatorUIDs returns its codes
                        // sorted in ascending order.
                        if (Array.BinarySearch(inst.GetOperatorUIDs(), oper_uid) >= 0)
                        {
                            // Stored so that GetBalanceEx and GetPhoneNumberEx can run.
                            _currentOperator = inst;
                            return inst;
                        }
                    }
                }
                else
                    ModemLog.Debug("Не верный ответ {0} на команду  {1} ", result, Commands.OperatorUID);
            }
            catch (Exception ex)
            {
                // Any failure, including a type that cannot be created, is logged and the method
                // returns null.
                ModemLog.Info($"Не удалось получить оператора. Ошибка {ex.Message + "\n" + ex.StackTrace}");
            }
            return null;
        }

        protected override string DefineModemName()
        {
            // Sets _modelName as well as returning the name, so a name is in place before
            // SetFullName runs.
            _modelName = "ZTE INCORPORATED";
            return "ZTE INCORPORATED";
        }

        protected override void SetFullName(string model)
        {
            // A null or empty model leaves the current _modelName unchanged.
            if (!string.IsNullOrEmpty(model))
                _modelName = model;
        }

        /// <summary>
        /// Has no try block, so any error while parsing the reply reaches the caller.
        /// </summary>
        protected override string GetBalanceEx()
        {
            if (_currentOperator != null)
            {
                Thread.Sleep(3000);

                ModemLog.Debug("[ZTE] Забираем IMEI модема");

                // The service number is sent as plain text without quotes, not packed into hex.
                string command = string.Format("{0}=1,{1},15", Commands.SendUSSD,
                   _currentOperator.GetBalanceServiceNumber());

                DoCommand(command);

                // Only what has arrived after these fixed pauses of 3 s and 6 s is read; a later
                // reply is missed.
                Thread.Sleep(6000);

                var ussd = ReadPort();

                var result = "";

                if (ussd.Contains("+CUSD:") && ussd.Contains("OK"))
                {
                    string[] parts = ussd.Split('\n');

                    result = parts.FirstOrDefault(x => x.Contains("+CUSD:"));

                    string[] result_parts = result.Split(',');

                    if (result_parts.Length > 2)
                    {
                        result = result_parts[1].Replace("\"", "");
                        var data = SpecialEncoder.ConvertHexToBytes(result);

                        // Each pair of hex bytes becomes one UCS-2 character, e.g. "0031" gives
                        // "1".
                        result = System.Text.Encoding.BigEndianUnicode.GetString(data);

                        return ParseBalance(result);
                    }
                    else
                        return null;
                }
                else
                    return null;
            }
            else
                return null;
        }

        protected override string GetPhoneNumberEx()
        {
            try
            {
                if (_currentOperator != null)
                {
                    Thread.Sleep(3000);

                    ModemLog.Debug("[ZTE] Забираем IMEI модема");

                    string command = string.Format("{0}=1,{1},15", Commands.SendUSSD,
                       _currentOperator.GetPhoneNumber());

                    DoCommand(command);

                    Thread.Sleep(6000);

                    var ussd = ReadPort();


                    var result = "";

                    // A reply with "+CUSD" but no "+CUSD:" line makes result null, so the Split
                    // throws and the catch logs it.
                    if (ussd.Contains("+CUSD") && ussd.Contains("OK"))
                    {
                        string[] parts = ussd.Split('\n');

                        result = parts.FirstOrDefault(x => x.Contains("+CUSD:"));

                        string[] result_parts = result.Split(',');

                        if (result_parts.Length > 2)
                        {
                            result = result_parts[1].Replace("\"", "");
                            var data = SpecialEncoder.ConvertHexToBytes(result);

                            result = System.Text.Encoding.BigEndianUnicode.GetString(data);

                            return ParsePhoneNumber(result);
                        }
                        else
                            return null;
                    }
                    else
                        return null;
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                ModemLog.Warning($"Не удалось получить номер симкарты {ex}");
            }
            return null;
        }
    }
}
