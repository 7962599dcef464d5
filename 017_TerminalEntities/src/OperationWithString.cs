/*
 * Declares a callback type that turns one string argument into a string result.
 */
namespace Terminal.Entities
{
    public delegate string OperationWithStringResult(string args);
}
