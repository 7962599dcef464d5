/*
 * Four codes for a localization record: an id plus dictionary, field and language bytes. The
 * constructor takes field before lang.
 */
namespace Terminal.Entities
{
	public class LocalizationBug
	{
        public long Id { get; set; }
        public byte Dict { get; set; }
        public byte Lang { get; set; }
        public byte Field { get; set; }

        public LocalizationBug(long id, byte dict, byte field, byte lang)
        {
            Id = id;
            Dict = dict;
            Field = field;
            Lang = lang;
        }
    }
}
