/*
 * Defines the three outcomes a response can report, stored as single bytes.
 */
using System;

namespace Rescuer.Client.Entities
{
    public enum ResponseType : Byte
    {
        Error = 0,
        Ok = 1,
        Unavaliable = 2
    }
}
