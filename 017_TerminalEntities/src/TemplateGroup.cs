/*
 * A template with an image that groups operator ids and item ids as ushort arrays.
 */
namespace Terminal.Entities
{
    public class TemplateGroup
    {
        public long TemplateId { get; set; }

        public string Image { get; set; }

        public ushort[] Operators { get; set; }

        public ushort[] Items { get; set; }
    }
}
