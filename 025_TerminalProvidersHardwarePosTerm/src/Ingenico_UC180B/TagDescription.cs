/*
 * Holds descriptive text for response tags and names for operation codes. Both tables are filled
 * once in the static constructor. Lookups return an empty string when there is no entry.
 */
using System;
using System.Collections.Generic;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    public static class TagDescription
    {
        /// <summary>
        /// Has one entry for each of 23 response tags.
        /// </summary>
        private static Dictionary<TagResponse, string> _tegRespInfo = new Dictionary<TagResponse, string>();

        /// <summary>
        /// Keyed by the operation name text produced by Enum.GetName, with entries only for PUR,
        /// CAN, CON and SET.
        /// </summary>
        private static Dictionary<string, string> _typeOeration = new Dictionary<string, string>();

        static TagDescription()
        {
            // Add throws on a duplicate key, so each key may appear only once; a duplicate would
            // make the type fail to initialize.
            _tegRespInfo.Add(TagResponse.TXNNUM, "Кол-во транзакций ");
            _tegRespInfo.Add(TagResponse.CANNUM, "Кол-во отмененных транзакций");
            _tegRespInfo.Add(TagResponse.CANAMT, "Общая сумма отмененных транзакций");
            _tegRespInfo.Add(TagResponse.CRDNUM, "Кол-во кредитовых транзакций");
            _tegRespInfo.Add(TagResponse.CRDAMT, "Общая сумма кредитовых транзакций");
            _tegRespInfo.Add(TagResponse.DEBNUM, "Кол-во дебетовых транзакций");
            _tegRespInfo.Add(TagResponse.DEBAMT, "Общая сумма дебетовых транзакций");
            _tegRespInfo.Add(TagResponse.TID, "Terminal Id");
            _tegRespInfo.Add(TagResponse.MID, "Merchant Id");
            _tegRespInfo.Add(TagResponse.PAN, "PAN карты в виде 1234*4321");
            _tegRespInfo.Add(TagResponse.DATETIM, "Дата и время транзакции");
            _tegRespInfo.Add(TagResponse.AUTH, "Код авторизации");
            _tegRespInfo.Add(TagResponse.SIGN, "1 - была верификация по подписи; 0 - не было");
            _tegRespInfo.Add(TagResponse.INVOICE, "Номер чека");
            _tegRespInfo.Add(TagResponse.CARDTYPE, "Тип карты");
            _tegRespInfo.Add(TagResponse.BATCH, "Номер Batch");
            _tegRespInfo.Add(TagResponse.RRN, "RRN - уникальный идентификатор транзакции (ISO 8583 standart)");
            _tegRespInfo.Add(TagResponse.EXP, "Дата окончания срока");
            _tegRespInfo.Add(TagResponse.HOLDER, "Имя владельца");
            _tegRespInfo.Add(TagResponse.EAID, "EMV AID");
            _tegRespInfo.Add(TagResponse.RC, "Response code");
            _tegRespInfo.Add(TagResponse.RESP, "Ответ BPOS");
            _tegRespInfo.Add(TagResponse.AMOUNT, "Сумма");
            _typeOeration.Add("PUR", "Продажа");
            _typeOeration.Add("CAN", "Отмена транзакции");
            _typeOeration.Add("CON", "Подтвержение проведения транзакции");
            _typeOeration.Add("SET", "Закрытие дня");
        }

        public static string GetInfoTeg(TagResponse response)
        {
            string result = string.Empty;
            // A tag without an entry gives an empty string.
            if (_tegRespInfo.ContainsKey(response))
                result = _tegRespInfo[response];
            return result;
        }

        public static string GetTypeOperation(TypeOperation typeOperation)
        {
            // ASK and EOT return an empty string at once. Any other name missing from the table
            // also gives an empty string.
            if (typeOperation == TypeOperation.ASK || typeOperation == TypeOperation.EOT) return string.Empty;
            string key = Enum.GetName(typeof(TypeOperation), typeOperation);
            return (_typeOeration.ContainsKey(key)) ? _typeOeration[key] : string.Empty;
        }
    }
}
