/*
 * The action chosen for each of three faults: printer, validator and network.
 */
namespace Terminal.Entities
{
    public class PointErrorSettings
    {
        public PointErrorAction Printer { get; set; }

        public PointErrorAction Validator { get; set; }

        public PointErrorAction Network { get; set; }
    }
}
