/*
 * Proxy configuration: availability, an address as a Uri, and optional login credentials.
 */
using System;


namespace Terminal.Entities
{
    public class ProxySettings
    {
        public bool Avalible { get; set; }

        public Uri Address { get; set; }

        public string Login { get; set; }

        public bool NeedAuth { get; set; }

        public string Password { get; set; }
    }
}
