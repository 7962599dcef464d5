/*
 * Delegate type taking receipt, cheque and a flag, returning a string.
 */
namespace Terminal.Entities
{
	 public delegate string CheckOperationPayPos( string receipt, string cheque, bool needPay );
}
