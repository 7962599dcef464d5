/*
 * Holds miscellaneous switches and numbers as mutable auto-properties with no logic, so a new
 * instance has false, 0 and null until filled. Ranges come only from the declared types, and no
 * value is checked against any other.
 */
namespace Rescuer.Client.Entities
{
    public class OtherSettings
    {
        public bool NeedCheckTouch
        {
            get; set;
        }

        public bool DontSendEventAboutTouchError
        {
            get; set;
        }

        /// <summary>
        /// Unsigned, so it cannot be negative; no unit is fixed here.
        /// </summary>
        public uint IntervalChangeBanner
        {
            get; set;
        }

        public bool NeedCheckDirection
        {
            get; set;
        }

        /// <summary>
        /// Free text; no set of allowed values is enforced here.
        /// </summary>
        public string WayShutdown
        {
            get; set;
        }

        public bool UseStrongIncass
        {
            get; set;
        }

        public bool PrintWishes
        {
            get; set;
        }

        public bool RebootInsteadRestart
        {
            get; set;
        }

        public bool UseScreenSaver
        {
            get; set;
        }

        /// <summary>
        /// Plain ints with no bounds, so negative values are accepted.
        /// </summary>
        public int SsTimeRest
        {
            get; set;
        }

        public int SsSlideDuration
        {
            get; set;
        }

        public int SsTimeWithoutActivity
        {
            get; set;
        }

        public bool ButSendChequeOnMiddle
        {
            get; set;
        }

        public string LastAdminLogin
        {
            get; set;
        }

        public bool UseHibernationInsteadShutdown
        {
            get; set;
        }

        public bool DontSendReportStat
        {
            get; set;
        }

        public bool BlockWithoutNetwork
        {
            get; set;
        }

        public bool DontOfferAddPaymentToPersonal
        {
            get; set;
        }

        public bool TwoDisplays
        {
            get; set;
        }

        /// <summary>
        /// A byte, so the value is limited to 0–255.
        /// </summary>
        public byte AssetsLoadingSpeed
        {
            get; set;
        }

        public int HoursWithoutMouseMoving
        {
            get; set;
        }

        /// <summary>
        /// A byte, so the count is capped at 255.
        /// </summary>
        public byte EncashmentChequesCount
        {
            get; set;
        }

        public bool ShowMbExpiredTimeOnMoneyPages
        {
            get; set;
        }

        public bool ShowMbExpiredTimeOnEditDetailsPages
        {
            get; set;
        }

        public bool UseCoffee
        {
            get; set;
        }

        public bool AdaptToResolution
        {
            get; set;
        }

        public bool RebootAfterTouchError
        {
            get; set;
        }
    }
}
