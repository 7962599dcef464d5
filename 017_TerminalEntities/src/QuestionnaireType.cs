namespace Terminal.Entities
{
    /// <summary>
    /// Questionnaire answer style. Smile is 0 and is the default.
    /// </summary>
    public enum QuestionnaireType : byte
    {
        Smile = 0,

        Star = 1,

        Boolean = 2,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Valuation = Star,
        Consent = Boolean,
    }
}
