/*
 * Message, page, integer duration and cheque id; a plain data holder.
 */
namespace Terminal.Entities
{
	 public class Notification
	 {
		  public string Message { get; set; }
		  public InterfacePage Page { get; set; }
		  public int Duration { get; set; }
		  public string CheckId { get; set; }
	 }
}
