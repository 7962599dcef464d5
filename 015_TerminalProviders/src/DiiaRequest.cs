/*
 * Request that passes "DiiaIdentification" to BaseRequest and carries either cheque ids or a Diia
 * id, depending on the constructor used; ToString writes indented JSON without nulls or defaults.
 */
using Newtonsoft.Json;
using Terminal.Service.Loging;

namespace Terminal.Providers
{
    public class DiiaRequest : BaseRequest
    {
        public uint[] Cheques { get; set; }

        public ulong DiiaId { get; set; }

        public DiiaRequest(uint[] chequeIds)
            : base("DiiaIdentification")
        {
            Cheques = chequeIds;
        }

        public DiiaRequest(ulong diiaId)
            : base("DiiaIdentification")
        {
            DiiaId = diiaId;
        }

        public override string ToString()
        {
            // Only the field set by the chosen constructor appears: new DiiaRequest(5UL) leaves
            // Cheques null, so it is omitted.
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented,
                DefaultValueHandling = DefaultValueHandling.Ignore
            });
        }
    }
}
