using Terminal.Providers.Hardware.BillValidator;
using Terminal.Service.Loging;

namespace Terminal.Payment.UI
{
	public static partial class Commons
	{
		/// <summary>
		/// Состояние касеты купюроприёмника (CasseteStatusChangedEvent): запоминается для проверок
		/// главного меню, снятие касеты запускает инкасацию.
		/// </summary>
		private static void CasseteStatusChanged(CasseteStatus currentCasseteStatus, CasseteStatus previousCasseteStatus)
		{
			LastValidatorStatus = currentCasseteStatus;
			Logs.BillValidator.Info($"Касета: {previousCasseteStatus} -> {currentCasseteStatus}");
			if (currentCasseteStatus == CasseteStatus.OutOfPosition && previousCasseteStatus != CasseteStatus.OutOfPosition)
				ActionEncashment();
		}
	}
}
