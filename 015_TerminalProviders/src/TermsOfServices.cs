/*
 * A response holding an array of offer pages and a hash string.
 */
using Terminal.Entities;

namespace Terminal.Providers
{
    public class TermsOfServices : BaseResponce
    {
        public OfferPage[] Pages { get; set; }
        public string Hash { get; set; }
    }
}
