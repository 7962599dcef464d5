/*
 * Holds the location of a key pair: a path plus the private and public key names.
 */
using System.IO;
using Terminal.Entities;
using Terminal.Providers.Security;
using Terminal.Providers.Storage;

namespace Terminal.Service.Settings
{
    public class KeysSettings
    {
        public string Path { get; set; }
        public string PrivateName { get; set; }
        public string PublicName { get; set; }
    }
}
