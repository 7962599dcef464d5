/*
 * Wraps a sequence of Hotlink entries and reports through IsNotEmpty whether it has any.
 */
using System.Collections.Generic;
using System.Linq;
using Terminal.Entities;

namespace Terminal.Service.Settings
{
    [System.Serializable]
    public class Hotlinks
    {
        public Hotlinks(IEnumerable<Hotlink> items)
        {
            Items = items;
        }

        /// <summary>
        /// Any() enumerates Items on each read and throws if the constructor was given null.
        /// </summary>
        public bool IsNotEmpty => Items.Any();

        public IEnumerable<Hotlink> Items { get; private set; }
    }
}
