/*
 * Result of a server call; on failure SendDataToServer puts an error text in Value.
 */
namespace Rescuer.Client.Entities
{
    public class Response
    {
        public ResponseType Type { get; set; }
        public object Value { get; set; }
    }
}
