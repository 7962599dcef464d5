/*
 * Holds proxy settings: whether a proxy is available, its address, and credentials with a flag
 * saying whether authentication is needed.
 */
using System;
using Terminal.Entities;
using Terminal.Providers.Security;
using Terminal.Providers.Storage;

namespace Terminal.Service.Settings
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
