/*
 * Distinguishes the working server from the testing one, using byte values.
 */
using System;

namespace Rescuer.Client.Entities
{
    public enum ServerInterface : Byte
    {
        Working = 1,
        Testing = 2
    }
}
