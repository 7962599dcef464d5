/*
 * One statistics entry: its type, a date string, and inside and outside counts.
 */
namespace Terminal.Entities {
    public class Statistic  {
        public TypeStatistics Type { get; set; }
        public string Date { get; set; }
        public int ValueInside { get; set; }
        public int ValueOutside { get; set; }
    }
}
