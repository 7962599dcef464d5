/*
 * Holds the loaded reference data (operators, services and items), the recipient list and the
 * payment purposes, and answers lookups over them by section, operator, service, item or group.
 * Group lookups load a group record from TotalStorage.Instance.TemplateData and map its operator
 * or item ids to entries in Dictionary, dropping ids that have no match. ClearType24 removes items
 * of type NotShown and then, in order, services left with no items and operators left with no
 * services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Terminal.Entities;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;

namespace Terminal.Service.Settings
{
    public class Dictionaries
    {
        /// <summary>
        /// Set at the end of ClearType24, so later calls on the same instance return at once.
        /// </summary>
        private bool _clearedType24;
        public Dictionary Dictionary { get; set; }
        public RecipientList Recipient { get; set; }
        public PaymentPurpose[] PayPurpose { get; set; }

        public Dictionaries()
        {
            Dictionary = new Dictionary();
            Recipient = new RecipientList();
            _clearedType24 = false;
        }

        public IEnumerable<Operator> GetOperators(ushort sectionId)
        {
            return Dictionary.Operators.Where(x => x.SectionId == sectionId);
        }

        public IEnumerable<Operator> GetGroupOperators(long groupId)
        {
            var group = TotalStorage.Instance.TemplateData.Load(groupId);
            var retValue = new List<Operator>();
            if (group.Operators == null || group.Operators.Length == 0) return retValue;
            for (byte i = 0; i < group.Operators.Length; i++)
            {
                // SingleOrDefault throws if two operators share an id; an id with no match is
                // skipped without logging.
                var oper = Dictionary.Operators.SingleOrDefault(x => x.Id == group.Operators[i]);
                if (oper != null)
                    retValue.Add(oper);
            }
            return retValue;
        }
        public IEnumerable<Item> GetGroupItems(long groupId)
        {
            var group = TotalStorage.Instance.TemplateData.Load(groupId);
            var retValue = new List<Item>();
            if (group.Items == null || group.Items.Length == 0)
                return retValue;
            for (byte i = 0; i < group.Items.Length; i++)
            {
                // Unlike the operator lookup, an item id with no match is logged as a warning
                // before it is skipped.
                var item = Dictionary.Items.SingleOrDefault(x => x.Id == group.Items[i]);
                if (item != null)
                    retValue.Add(item);
                else
                    Logs.Main.Warning($"Item {group.Items[i]} отсутствует в справочнике, хотя указан в хотлинках");
            }
            return retValue;
        }

        public IEnumerable<Terminal.Entities.Service> GetServices(int operatorId)
        {
            return Dictionary.Services.Where(x => x.OperatorId == operatorId);
        }

        public IEnumerable<Item> GetItems(int serviceId)
        {
            return Dictionary.Items.Where(x => x.ServiceId == serviceId);
        }

        public Item GetItem(int id)
        {
            return Dictionary.Items.SingleOrDefault(x => x.Id == id);
        }

        public RecipientData GetRecipient(int itemId)
        {
            // The null-conditional returns null when Recipients itself is null; SingleOrDefault
            // throws if two recipients share an ItemId.
            return Recipient.Recipients?.SingleOrDefault(x => x.ItemId == itemId);
        }

        public PaymentPurpose GetPaymentPurpose(int itemId)
        {
            // FirstOrDefault lets several entries share an ItemId, and the first one wins. The
            // constructor does not set PayPurpose, so it must be assigned before this call, or
            // FirstOrDefault throws on a null source.
            return PayPurpose.FirstOrDefault(x => x.ItemId == itemId);
        }

        public void ClearType24()
        {
            if (_clearedType24) return;
            Logs.Main.Info("Удаляем элементы сервисов, которые содержат тип 24 " + Environment.StackTrace);
            Dictionary.Items = Dictionary.Items.Where(x => !x.Types.Contains((short)ItemType.NotShown)).ToArray();
            foreach (var service in Dictionary.Services)
            {
                // Id 0 marks the service for removal in the next step. Items are filtered first so
                // that GetItems sees the pruned list. For example, a service whose only item is
                // type 24 is marked here and dropped.
                if (!GetItems(service.Id).Any()) service.Id = 0;
            }
            // Any service whose Id was already zero or negative is also removed by this filter.
            Dictionary.Services = Dictionary.Services.Where(x => x.Id > 0).ToArray();

            foreach (var oper in Dictionary.Operators)
            {
                // This runs after the services are pruned, so an operator whose services were all
                // removed above is marked and dropped too.
                if (!GetServices(oper.Id).Any()) oper.Id = 0;
            }
            Dictionary.Operators = Dictionary.Operators.Where(x => x.Id > 0).ToArray();

            _clearedType24 = true;
        }
    }
}
