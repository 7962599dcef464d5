/*
 * Decoded note entry holding the currency name, attribute text and integer value.
 */
namespace MEI.Entities
{
    public struct Note
    {
        public string IsoName { get; set; }
        public string Attributes { get; set; }
        public int Value { get; set; }
    }
}
