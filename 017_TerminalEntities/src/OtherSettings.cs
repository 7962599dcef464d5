/*
 * Miscellaneous terminal options: touch and direction checks, shutdown method, banner and
 * screensaver timings, encashment and cheque counts, modem watchdog, log cleaning, display options
 * and reboot rules. No constructor is present, so flags start false, numbers at zero and
 * references at null until set. ToString renders every option on one line for logging.
 */
namespace Terminal.Entities
{
    public class OtherSettings
    {
        public bool NeedCheckTouch { get; set; }
        public bool DontSendEventAboutTouchError { get; set; }
        /// <summary>
        /// Being uint, this interval can't be negative; zero is a possible value when unset.
        /// </summary>
        public uint IntervalChangeBanner { get; set; }  //Интервал смены баннера в минутах
        public bool NeedCheckDirection { get; set; }
        /// <summary>
        /// Shutdown method is kept as free text, with no check on its value here.
        /// </summary>
        public string WayShutdown { get; set; }
        public bool UseStrongIncass { get; set; }
        public bool PrintWishes { get; set; }
        public bool RebootInsteadRestart { get; set; }
        public bool UseScreenSaver { get; set; }
        public int SsTimeRest { get; set; }             //время показа 1го баннера в минутах
        public int SsSlideDuration { get; set; }        //время показа 1го слайда в секундах
        public int SsTimeWithoutActivity { get; set; }  //через какое время после последнего нажатия включается скринсейвер - в секундах.
        public bool ButSendChequeOnMiddle { get; set; }
        /// <summary>
        /// Nested settings object; null when absent from the source data.
        /// </summary>
        public Judge Judge { get; set; }
        public string LastAdminLogin { get; set; }
        public bool UseHibernationInsteadShutdown { get; set; }
        public bool DontSendReportStat { get; set; }
        public bool BlockWithoutNetwork { get; set; }
        public bool DontOfferAddPaymentToPersonal { get; set; }
        /// <summary>
        /// May be null; ToString checks for that before calling its ToString.
        /// </summary>
        public ModemWatchdogManager ModemWatchdogManager { get; set; }
        public bool TwoDisplays { get; set; }
        public byte AssetsLoadingSpeed { get; set; } //0 - обычная скорость, 1 - Ускоренная, 3 - Высокая, 4-Максимальная.
        public int HoursWithoutMouseMoving { get; set; } //Количество часов без движения мыши, по прошествию которого будет перезагрузка
        /// <summary>
        /// Being a byte, the count lies in 0 to 255.
        /// </summary>
        public byte EncashmentChequesCount { get; set; }
        public LogsCleaning LogsCleaning { get; set; }
        public bool ShowMbExpiredTimeOnMoneyPages { get; set; }            //На страницах добавления денег показываем оставшееся время на операцию
        public bool ShowMbExpiredTimeOnEditDetailsPages { get; set; }      //На странице редактирования рекламной площадки показываем оставшееся время на операцию
        public bool UseCoffee { get; set; }
        public bool AdaptToResolution { get; set; }             // Изменять макет под заданое разрешение (где это возможно)
        public bool RebootAfterTouchError { get; set; }

        /// <summary>
        /// ModemWatchdogManager and LogsCleaning are checked for null and printed as "null", while
        /// Judge is interpolated directly, so a null Judge prints as empty text.
        /// </summary>
        public override string ToString()
        {
            var watchdogText = ModemWatchdogManager == null ? "null" : ModemWatchdogManager.ToString();
            var logsCleaningText = LogsCleaning == null ? "null" : LogsCleaning.ToString();
            return $"[OtherSettings: NeedCheckTouch={NeedCheckTouch}, IntervalChangeBanner={IntervalChangeBanner}, NeedCheckDirection={NeedCheckDirection}, WayShutdown={WayShutdown}, UseStrongIncass={UseStrongIncass}, PrintWishes={PrintWishes}, RebootInsteadRestart={RebootInsteadRestart}, UseScreenSaver={UseScreenSaver}, SsTimeRest={SsTimeRest}, SsSlideDuration={SsSlideDuration}, SsTimeWithoutActivity={SsTimeWithoutActivity}, ButSendChequeOnMiddle={ButSendChequeOnMiddle}, Judge={Judge}, LastAdminLogin={LastAdminLogin}, UseHibernationInsteadShutdown={UseHibernationInsteadShutdown}, DontSendReportStat={DontSendReportStat}, ModemWatchdogManager={watchdogText},BlockWithoutNetwork={BlockWithoutNetwork}, DontOfferAddPaymentToPersonal={DontOfferAddPaymentToPersonal}, TwoDisplays={TwoDisplays}, AssetsLoadingSpeed = {AssetsLoadingSpeed}, HoursWithoutMouseMoving = {HoursWithoutMouseMoving},EncashmentChequesCount = {EncashmentChequesCount}, LogsCleaning={logsCleaningText}, DontSendEventAboutTouchError = {DontSendEventAboutTouchError}, ShowMbExpiredTimeOnMoneyPages={ShowMbExpiredTimeOnMoneyPages}, ShowMbExpiredTimeOnEditDetailsPages={ShowMbExpiredTimeOnEditDetailsPages}, UseCoffee={UseCoffee}, AdaptToResolution={AdaptToResolution}, RebootAfterTouchError={RebootAfterTouchError}";
        }
    }
}
