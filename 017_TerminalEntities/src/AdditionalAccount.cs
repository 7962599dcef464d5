/*
 * Defines one extra account entry with localized text and page name, input fields and a display
 * condition, and merges lists of entries by Type. Text lookup falls back from the requested
 * language to UA, then RU, and returns an empty string when nothing fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Terminal.Entities
{
  public class AdditionalAccount
  {
    public InputType InputType { get; set; }

    public byte MaxLength { get; set; }

    public int Id { get; set; }
    public int ID { get; set; }
    
    public AdditionalAcountType Type { get; set; }

    public byte PageType { get; set; }

    public Localization[] PageName { get; set; }

    public Localization[] Text { get; set; }

    public InputField[] AccountFields { get; set; }

    public Condition Condition { get; set; }

    public string TextAdditionalAccount(string lang)
    {
      if (this.Text == null || this.Text.Length == 0)
        return "";
      // SingleOrDefault throws if two entries share a language, so each language may appear at
      // most once.
      Localization localization = this.Text.SingleOrDefault(x => x.Language == lang);
      if (localization == null || string.IsNullOrEmpty(localization.Value))
      {
        localization = this.Text.SingleOrDefault(x => x.Language == "UA");
        if (localization == null || string.IsNullOrEmpty(localization.Value))
          localization = this.Text.SingleOrDefault(x => x.Language == "RU");
      }
      return localization == null ? "" : localization.Value;
    }

    public string GetPageName(string lang)
    {
      if (string.IsNullOrEmpty(lang))
        return string.Empty;
      // No language fallback here: a missing or empty entry gives an empty string.
      Localization localization = this.PageName.SingleOrDefault(x => x.Language == lang);
      if (localization == null || string.IsNullOrEmpty(localization.Value))
        return string.Empty;
      return localization.Value;
    }

    public static void UniteAdditionalAcounts(List<AdditionalAccount> mainList, IEnumerable<AdditionalAccount> additions)
    {
      foreach (AdditionalAccount additionalAccount in additions)
      {
        // Types already in mainList win, and since mainList grows inside the loop, the first
        // addition of a type blocks later ones with the same type.
        if (mainList.All(x => x.Type != additionalAccount.Type))
        {
          if ((additionalAccount.Condition == null || string.IsNullOrEmpty(additionalAccount.Condition.Display)) && additionalAccount.Type == AdditionalAcountType.Counter)
            additionalAccount.Condition = new Condition()
            {
              Display = "beforeFundsInput"
            };
          mainList.Add(additionalAccount);
        }
      }
    }
  }
}
