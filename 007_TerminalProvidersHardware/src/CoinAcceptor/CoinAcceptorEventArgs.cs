using System;

namespace Terminal.Providers.Hardware.CoinAcceptor
{
    /// <summary>
    /// Принятая монета: код канала ccTalk, имя монеты (coin id, например "UA050A") и номинал в копейках.
    /// </summary>
    public class CoinAcceptorCoinEventArgs : EventArgs
    {
        public CoinAcceptorCoinEventArgs(byte coinCode, string coinName, int coinValue)
        {
            CoinCode = coinCode;
            CoinName = coinName;
            CoinValue = coinValue;
        }

        public byte CoinCode { get; private set; }
        public string CoinName { get; private set; }
        public int CoinValue { get; private set; }
    }

    /// <summary>
    /// Код ошибки ccTalk из буфера событий (1 - монета отклонена) и его текст.
    /// </summary>
    public class CoinAcceptorErrorEventArgs : EventArgs
    {
        public CoinAcceptorErrorEventArgs(byte errorByte, string errorMessage)
        {
            ErrorByte = errorByte;
            ErrorMessage = errorMessage;
        }

        public byte ErrorByte { get; private set; }
        public string ErrorMessage { get; private set; }
    }

    /// <summary>
    /// Категория устройства ccTalk (ответ на заголовок 245).
    /// </summary>
    public enum DeviceCategory { Unknown, CoinAcceptor, Payout, BillValidator }
}
