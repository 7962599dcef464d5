using Terminal.Entities;

namespace Terminal.Providers.Processing.Galmevo
{
	/// <summary>
	/// Условия оферты (TermsOfServices; в отдельном файле: страницы OfferPage задаёт интерфейс)
	/// </summary>
	public partial class BillingProtocol
	{
		public TermsOfServices LoadTermsOfService(string hash)
		{
			return Load<TermsOfServices>(new BaseRequest("TermsOfService", hash), PaymentStatus.ExistingDataIsActual);
		}
	}
}
