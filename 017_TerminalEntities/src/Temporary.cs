/*
 * A plain holder for an age, a name and a size.
 */
namespace Terminal.Entities
{
    public class Temporary
    {
        public int Age { get; set; }
        public string Name { get; set; }
        public int Size { get; set; }
    }
}
