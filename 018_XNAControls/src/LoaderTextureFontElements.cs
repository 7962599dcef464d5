namespace XNA.Controls
{
    /// <summary>
    /// Имена участков атласа (Atlas.txt), которые ищут через LoaderTextureFont.GetRectangle.
    /// </summary>
    public static class LoaderTextureFontElements
    {
        public const string ValidatorAcceptor = nameof(ValidatorAcceptor);
        public const string Note = nameof(Note);
        public const string IconWallet = nameof(IconWallet);
        public const string IconBankingCard = nameof(IconBankingCard);
        public const string IconShoppingCartBig = nameof(IconShoppingCartBig);
        public const string NoLogo = nameof(NoLogo);
        public const string IconAlfaMoney = nameof(IconAlfaMoney);
    }

    /// <summary>
    /// Имена участков атласа для кнопок (используются через nameof).
    /// </summary>
    public enum IconsForButtons
    {
        RoundedRect25,
        Info
    }

    /// <summary>
    /// Общие иконки атласа (используются через nameof).
    /// </summary>
    public enum SharedIcon
    {
        IconClose
    }

    /// <summary>
    /// Имена контролов (используются через nameof).
    /// </summary>
    public enum ControlNames
    {
        Close
    }
}
