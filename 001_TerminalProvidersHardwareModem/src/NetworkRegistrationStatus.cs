namespace Terminal.Providers.Hardware.Modem
{
    /// <summary>
    /// Values are explicit, so member order does not matter; casting any code other than 0, 1, 2, 3
    /// or 5 gives an unnamed value.
    /// </summary>
    public enum NetworkRegistrationStatus
    {
        /// <summary>
        /// Home Network
        /// </summary>
        RegisterHome = 1,

        /// <summary>
        /// Registration denied
        /// </summary>
        RegistrationDenied = 3,

        /// <summary>
        /// Roaming
        /// </summary>
        RegisterRouming = 5,

        /// <summary>
        /// Not registered, not searching
        /// </summary>
        NotRegister = 0,

        /// <summary>
        /// Not registered, but MT is searching for a new operator to register to
        /// </summary>
        SearchingForNetwork = 2,
    }
}
