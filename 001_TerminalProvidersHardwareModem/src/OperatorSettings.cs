/*
 * Pairs a display name with a modem AT command string, such as an AT+CGDCONT line; both are set
 * once by the constructor and are read-only outside it.
 */
namespace Terminal.Providers.Hardware.Modem
{
    public class OperatorSettings
    {
        #region Properties

        public string InitString { get; private set; }

        public string Name { get; private set; }

        #endregion

        #region Constructors and Destructors

        public OperatorSettings(string name, string initString)
        {
            Name = name;
            InitString = initString;
        }

        #endregion
    }
}
