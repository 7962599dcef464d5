namespace Terminal.Entities
{
    public enum Platform
    {
        /// <summary>
        /// Windows-платформа
        /// </summary>
        Win = 0,
        /// <summary>
        /// Linux-платформа
        /// </summary>
        Linux = 1,

        /// <summary>
        /// Equals Linux + 1, which is 2.
        /// </summary>
        ArmArch = Platform.Linux + 1,
    }
}
