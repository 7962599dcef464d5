/*
 * Filters the full list from Load(). Matching by Uid returns null when none matches, and filtering
 * by status returns a materialised list.
 */
using System.Collections.Generic;
using System.Linq;
using Terminal.Entities;

namespace Terminal.Providers.Storage
{
    public partial class MoneyEncashmentStorage
    {
        public Incassation Load(ulong ident)
        {
            return Load().FirstOrDefault(x => x.Uid == ident);
        }

        public IEnumerable<Incassation> Load(IncassationStatus status)
        {
            return Load().Where(x => x.Status == status).ToList();
        }
    }
}
