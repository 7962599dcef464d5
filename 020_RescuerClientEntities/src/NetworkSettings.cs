/*
 * Network settings holders: NetworkSettings ties a server, a network type and a Connection
 * together, with the MTU kept as a string. Connection carries all its fields as unvalidated
 * strings.
 */
namespace Rescuer.Client.Entities
{
    public class NetworkSettings
    {
        public ServerInterface      UsedServer     { get; set; }
        public NetworkTypeInterface Type           { get; set; }
        public Connection           UsedConnection { get; set; }
        public string               Mtu            { get; set; }
    }

    public class Connection
    {
        public string Username       { get; set; }
        public string Password       { get; set; }
        public string InitString     { get; set; }
        public string NameConnection { get; set; }
        public string NumberCalling  { get; set; }
        public string IdDevice       { get; set; }
    }
}
