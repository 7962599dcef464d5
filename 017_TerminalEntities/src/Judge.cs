/*
 * A start page, two numeric service ids and Ua and Ru site names.
 */
namespace Terminal.Entities
{
	public class Judge
	{
		public string StartPage { get; set; }
		public long Service1 { get; set; }
		public long Service2 { get; set; }
		public string UaNameSite { get; set; }
		public string RuNameSite { get; set; }
	}
}
