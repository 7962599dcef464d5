/*
 * Command byte codes for the acceptor, kept as constants in an internal struct that only this
 * assembly can see. Every value here is distinct, so a code maps back to at most one name.
 */
namespace SOLVEREX
{
    internal struct AcceptorCommands
    {
        public const byte Poll = 204;
        public const byte Inhibit = 240;
        public const byte Uninhibit = 241;
        public const byte Accept = 128;
        public const byte Return = 129;
        public const byte SoftReset = 54;        
        public const byte ReadBillTable = 229;
        public const byte SetBillEnables = 65;
        public const byte SetMode = 64;
        public const byte SetHighSecurity = 66;
        public const byte SetOrientation = 67;
        public const byte SetStackerOptional = 69;
        public const byte SetStackerRequired = 70;
        public const byte SetStackerPlateClosed = 73;
        /// <summary>
        /// Opened is 72, one below Closed at 73, the reverse of their order in this list.
        /// </summary>
        public const byte SetStackerPlateOpened = 72;
        public const byte SaveCurrentSettings = 243;
        public const byte RequestLifetimeCounter = 218;
        public const byte RequestSoftwareVersion = 216;
    }
}
