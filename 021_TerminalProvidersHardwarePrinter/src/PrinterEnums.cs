using System;
using System.Collections.Generic;
namespace Terminal.Providers.Hardware.Printer;

/// <summary>
/// Chooses between a driver that talks to the port itself and the system print queue.
/// </summary>
public enum PrinterType
{
    /// <summary>
    /// Обычный принтер с портом - COM, USB, Ethernet
    /// </summary>
    Common = 0,
    /// <summary>
    /// Системный принтер Linux - CUPS
    /// </summary>
    System = 1,
    Emul = 2
}

/// <summary>
/// ToRetractor is zero, so as a flag it is never detected by HasFlag; test for it by equality.
/// </summary>
[Flags]
public enum ReceiptDestination
{
    /// <summary>
    /// Выдача чека осуществляется в ретрактор 
    /// </summary>
    ToRetractor = 0,
    /// <summary>
    /// Выдача чека напрямую (без помещения в ретрактор)
    /// </summary>
    ToDirect = 1
}

/// <summary>
/// The nonzero values are distinct bits and can be combined.
/// </summary>
[Flags]
public enum ZReportDestination
{
    NotDefined = 0,
    /// <summary>
    /// Печать в ретрактор для чека
    /// предыдущее значение <value>OtherCassete = 1</value>
    /// </summary>
    ToBuffer = 1,
    /// <summary>
    /// Z-отчеты не выдаются, а помещаются в специальную кассету «Z по смене» в ретракторе»
    /// </summary>
    ToRetractor = 2,
    /// <summary>
    /// Печать напрямую
    /// </summary>
    Direct = 4
}

//Сохранен прежний набор значений типа данных, для совместимости с версиями 3.03 и ниже
[Serializable]
public enum PrinterStatus
{
    /// <summary>
    /// These numeric values are kept fixed for compatibility with older versions, so they must not
    /// be renumbered.
    /// </summary>
    Success = 301,
    NoPaper = 302,
    NoHardware = 303,
    PaperNearEnd = 304,
    InitError = 305,
    UnexpectedError = 306,
    PrintError = 307,
    CutterError = 308,
    PrintHeadError = 309,
    PrinterOpenedCover = 310,
    IsBusy = 311,
    PaperJamed = 312,
    // Другие написания тех же состояний, которыми пользуются вызывающие
    Ready = Success, IsReady = Success, Ok = Success, OK = Success, Normal = Success,
    OutOfPaper = NoPaper, PaperOut = NoPaper, PaperIsOut = NoPaper, NoPaperRoll = NoPaper, NoSheet = NoPaper, PrinterFault = NoPaper,
    Offline = NoHardware, PrinterOffline = NoHardware, Timeout = NoHardware, Error = NoHardware,
    SpecialState = PaperNearEnd, PaperWarning = PaperNearEnd, SheetEnds = PaperNearEnd, PaperNearlyFinished = PaperNearEnd,
    WaitSideLoading = PaperNearEnd, PrinterOutOfPaper = PaperNearEnd,
    NotInit = InitError,
    OtherError = UnexpectedError, PrinterStatusUnknown = UnexpectedError, PrinterUnknownStatus = UnexpectedError,
    OnError = PrintError, PrinterError = PrintError,
    CoverOpen = PrinterOpenedCover,
    PaperWorking = IsBusy,
    /// <summary>
    /// Печать прошла, но принтер не сообщил серийный номер
    /// </summary>
    NoSerial = 313
}

public interface IBarCodePrinter
{
    PrinterStatus PrintBarCodeCheques(List<OrderCheque> orderCheques, string receipt, byte barCodeWidth, byte barCodeHeight);
}

public enum PrinterRepeatingMessage
{
    /// <summary>
    /// Остановка циклика в классе ntPrinter
    /// </summary>
    WaitReceiveBillsThreadStop = 0,
    /// <summary>
    /// Запрос состояния принтера в процессе печати
    /// </summary>
    StatusRequest = 2,
    /// <summary>
    /// Ошибка записи в COM-port
    /// </summary>
    PortWrite = 3,
    /// <summary>
    /// Ошибка чтения из COM-port
    /// </summary>
    PortRead = 4
}

/// <summary>
/// The numeric values are sent to the printer as the byte for the text position.
/// </summary>
public enum BarCodeTextPosition
{
    /// <summary>
    /// Не печатать
    /// </summary>
    NoPrint = 0,
    /// <summary>
    /// Над кодом
    /// </summary>
    Above = 1,
    /// <summary>
    /// Под кодом
    /// </summary>
    Bellow = 2,
    /// <summary>
    /// Над и под кодом
    /// </summary>
    Both = 3
}
