/*
 * Response holding account rows, an int Skip array, received accounts, localized messages, item
 * ids and search-related fields; nothing here fills or checks them.
 */
using System.Collections.Generic;
using Terminal.Entities;

namespace Terminal.Providers
{
    public class FindRecipientInfoResponce : BaseResponce
    {
        /// <summary>
        /// Jagged array: each inner string array may have its own length.
        /// </summary>
        public string[][] Accounts { get; set; }

        public int[] Skip { get; set; }

        public AccountsReceivedForFoundItems[] AccountsReceived { get; set; }

        public List<Localization> Message { get; set; }

        public ushort[] Items { get; set; }

        public int RecipientInfoId { get; set; }
        public string DetailForSerching { get; set; }
        public int ItemIdForSearching { get; set; }

        public ushort ItemId { get; set; }

        public ushort[] DisableSearchFields { get; set; }
    }
}
