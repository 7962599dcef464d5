/*
 * Downloads four commission tables (standard, personal, e-money, residue) and the commission
 * settings from the billing server, then reloads the terminal configuration. Each table is fetched
 * in its own loop of up to three tries. A non-empty result goes to a background task that replaces
 * the stored commissions and saves the table's hash, so storage writes overlap with the next
 * downloads. After the settings are applied, Execute waits up to five minutes for the tasks and
 * reboots on timeout. It then reinitialises the config, records entry counts and derives the final
 * state from five failure flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using Newtonsoft.Json;
using Terminal.ManagerApplication;

namespace Terminal.Providers.Network
{
	/// <summary>
	/// Команда для загрузки справочника Комиссий
	/// </summary>
	[Serializable]
	public class LoadCommissionCommand : ICommand
	{
		#region Свойства реализации интерфейса ICommand

		public uint CommandId { get; set; }
		public CommandState State { get; set; }
		public TimeSpan Timeout { get { return TimeSpan.FromSeconds(0); } }
		public string RuntimeMessage { get; set; }
		public Dictionary<string, string> Params { get; set; }
		public int Tryes { get; set; }
		/// <summary>
		/// Unlike the other load commands, this one returns true here, because Execute switches the
		/// interface to the reload page.
		/// </summary>
		public bool NeedLockScreen { get { return true; } }
		public bool NeedRestart { get; set; }
		public bool NeedReboot { get; set; }
		public byte CommandType { get { return (byte)Providers.Network.CommandType.LoadCommission; } }

		#endregion

		/// <summary>
		/// Метод исполнения команды
		/// </summary>
		public void Execute()
		{
			// Holds the background storage tasks so they can all be awaited together before the
			// configuration is reloaded.
			List<Task> taskLi = new List<Task>();
			State = CommandState.Running;
			Tryes = 3;
			BillingProtocol clientProt = new BillingProtocol();
			// The four table loops share this counter. A value of 3 after a loop means every try
			// ran without a break.
			byte i;
			//Standard
			bool standardFailed = false;
			for (i = 0; i < 3; i++)
			{
				try
				{
					PaymentStatus err;
					string hash;
					IEnumerable<Commission> listComs = clientProt.LoadCommission(CommissionType.StandardFee, out err, out hash);
					Commission[] listCommissions = (listComs != null) ? listComs.ToArray() : null;
					// A bad signature or a null list stops retrying but leaves i below 3, so the
					// table is not counted as failed. An empty array neither stores nor breaks, so
					// it is retried, and three empty answers mark the table failed.
					if (err == PaymentStatus.BadSign || listCommissions == null)
					{
						break;
					}
					if (listCommissions.Length != 0)
					{
						// The caller's thread name is captured here because inside Task.Run the
						// current thread is a pool thread. The numeric suffix tells the four
						// tables apart.
						string threadName = Thread.CurrentThread.Name;
						taskLi.Add(Task.Run(() =>
							{
								try
								{
									Thread.CurrentThread.SetName(threadName + "/t_19");

									// Replaces the stored standard commissions, then writes the
									// hash into the shared DictHash and persists that whole
									// object. Exceptions are only logged and do not change the
									// failure flags.
									TotalStorage.Instance.CommissionData.UpdateAllCommissions(listCommissions,
																			   CommissionType.StandardFee);
									ApplicationConfig.Instance.DictHash.StandardFeeHash = hash;
									TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.DictHash);
								}
								catch (Exception ex)
								{
									Logs.AppError.Warning(ex.ToString());
								}
							}));
						break;
					}
				}
				catch (ObjectNotFoundException)
				{
				}
			}
			// For example, three ObjectNotFoundException throws, or three empty lists, leave i at
			// 3 and mark the standard table failed.
			if (i == 3) standardFailed = true;
			//Personal
			bool personalFailed = false;
			// This loop follows the standard-fee pattern for the personal fee, and its hash goes
			// to AuthorizedFeeHash.
			for (i = 0; i < 3; i++)
			{
				try
				{
					PaymentStatus err;
					string hash;
					IEnumerable<Commission> listComs = clientProt.LoadCommission(CommissionType.PesonalFee, out err, out hash);
					Commission[] listCommissions = (listComs != null) ? listComs.ToArray() : null;
					if (err == PaymentStatus.BadSign || listCommissions == null)
					{
						break;
					}
					if (listCommissions.Length != 0)
					{
						string threadName = Thread.CurrentThread.Name;
						taskLi.Add(Task.Run(() =>
							{
								try
								{
									Thread.CurrentThread.SetName(threadName + "/t_20");

									TotalStorage.Instance.CommissionData.UpdateAllCommissions(listCommissions,
																			   CommissionType.PesonalFee);
									ApplicationConfig.Instance.DictHash.AuthorizedFeeHash = hash;
									TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.DictHash);
								}
								catch (Exception ex)
								{
									Logs.AppError.Warning(ex.ToString());
								}
							}));
						break;
					}
				}
				catch (ObjectNotFoundException)
				{
				}
			}
			if (i == 3) personalFailed = true;
			//Emoney
			bool emoneyFailed = false;
			// This loop follows the same pattern for the e-money fee, and its hash goes to
			// EmoneyFeeHash.
			for (i = 0; i < 3; i++)
			{
				try
				{
					PaymentStatus err;
					string hash;
					IEnumerable<Commission> listComs = clientProt.LoadCommission(CommissionType.EmoneyFee, out err, out hash);
					Commission[] listCommissions = (listComs != null) ? listComs.ToArray() : null;
					if (err == PaymentStatus.BadSign || listCommissions == null)
					{
						break;
					}
					if (listCommissions.Length != 0)
					{
						string threadName = Thread.CurrentThread.Name;
						taskLi.Add(Task.Run(() =>
							{
								try
								{
									Thread.CurrentThread.SetName(threadName + "/t_21");

									TotalStorage.Instance.CommissionData.UpdateAllCommissions(listCommissions,
																			   CommissionType.EmoneyFee);
									ApplicationConfig.Instance.DictHash.EmoneyFeeHash = hash;
									TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.DictHash);
								}
								catch (Exception ex)
								{
									Logs.AppError.Warning(ex.ToString());
								}
							}));
						break;
					}
				}
				catch (ObjectNotFoundException)
				{
				}
			}
			if (i == 3) emoneyFailed = true;
			//TodayResidue
			bool residueFailed = false;
			// This loop follows the same pattern for the residue fee, and its hash goes to
			// ResidueFeeHash.
			for (i = 0; i < 3; i++)
			{
				try
				{
					PaymentStatus err;
					string hash;
					IEnumerable<Commission> listComs = clientProt.LoadCommission(CommissionType.ResidueFee, out err, out hash);
					Commission[] listCommissions = (listComs != null) ? listComs.ToArray() : null;
					if (err == PaymentStatus.BadSign || listCommissions == null)
					{
						break;
					}
					if (listCommissions.Length != 0)
					{
						string threadName = Thread.CurrentThread.Name;
						taskLi.Add(Task.Run(() =>
							{
								try
								{
									Thread.CurrentThread.SetName(threadName + "/t_22");

									TotalStorage.Instance.CommissionData.UpdateAllCommissions(listCommissions,
																			   CommissionType.ResidueFee);
									ApplicationConfig.Instance.DictHash.ResidueFeeHash = hash;
									TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.DictHash);
								}
								catch (Exception ex)
								{
									Logs.AppError.Warning(ex.ToString());
								}
							}));
						break;
					}
				}
				catch (ObjectNotFoundException)
				{
				}
			}
			if (i == 3) residueFailed = true;
			// Загружаем настройки
			bool settingsDataFailed = true;
			for (byte k = 0; k < 3; k++)
			{
				string[] sett = null;
				try
				{
					sett = clientProt.LoadCommissionSettings();
				}
				catch (ObjectNotFoundException)
				{
					settingsDataFailed = false;
					break;
				}
				
				// A null answer falls through and is retried, up to three times in all.
				if (sett != null) // настройки комиссий загрузились успешно
				{
					// Any non-null answer sets Success here, but the flag check at the end of
					// Execute overwrites it.
					State = CommandState.Success;
					if (sett.Length != 0)
					{
						for (int j = 0; j < sett.Length; j++)
						{
							if (!string.IsNullOrEmpty(sett[j]))
							{
								// Only TypeName is read from this base record, which is parsed
								// after single quotes are swapped for double quotes. The typed
								// records below are parsed from the original string, and unknown
								// type names are ignored.
								var set = JsonConvert.DeserializeObject<BaseSettings>(sett[j].Replace('\'', '"'));
								switch (set.TypeName)
								{
									case "CommissionDiscountInBasket":
										var cl = JsonConvert.DeserializeObject<CommissionDiscountInBasket>(sett[j]);
										ApplicationConfig.Instance.PaySettings.DiscountForBasket = cl.ComValue;
										break;
									case "CommissionTransferMoney":
										var cl1 = JsonConvert.DeserializeObject<CommissionTransferMoney>(sett[j]);
										ApplicationConfig.Instance.PaySettings.CommissionTransferMoney = cl1.Value;
										break;
								}
							}
						}
						// The payment settings are persisted once after all entries are applied,
						// even when no entry matched a known type.
						TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.PaySettings);
						settingsDataFailed = false;
					}
					break;
				}
			}
			
			// The 300000 ms limit is five minutes. If any storage task is still running then, the
			// reload page is shown and the terminal is rebooted.
			if (!Task.WaitAll(taskLi.ToArray(), 300000))
			{
				LockerWaiting.Wait();
				InterfaceSettings.SetCurentPage(InterfacePage.ReloadTerminal, null);
				Logs.AppError.Warning("Ожидание завершения выполнения задач прервалось по таймауту. StartUp");
				Logs.Main.Info("Перезагружаем терминал из-за слишком долгих ожиданий записи в БД правил комиссий");
				Manager.Reboot();
			}

			LockerWaiting.Wait();
			var dict = new Dictionary<string, object>(1)
						   {
								{ "privateDescription",	"Вводимо в дію нові довідники з комісій" }
						   };
			InterfaceSettings.SetCurentPage(InterfacePage.ReloadTerminal, dict);
			// Init reinitialises the configuration. UsedServer is captured before the call and
			// written back after it, so the server currently in use survives the reload.
			var ipServer = ApplicationConfig.Instance.NetworkSettings.UsedServer;
			ApplicationConfig.Instance.Init();
			ApplicationConfig.Instance.NetworkSettings.UsedServer = ipServer;
			InterfaceSettings.SetCurentPage(InterfacePage.NoOperation, true);

			DictionaryEntryQuantity settings;
			// If no count record is stored yet, one is built from the current item, operator,
			// service and section counts. The commission counts are refreshed in either case.
			try
			{
				settings = TotalStorage.Instance.SettingsData.Load<DictionaryEntryQuantity>();
			}
			catch (ObjectNotFoundException)
			{
				settings = new DictionaryEntryQuantity
				{
					ItemsQuantity = TotalStorage.Instance.ItemsData.Count(),
					OperatorQuantity = TotalStorage.Instance.OperatorsData.Count(),
					ServiceQuantity = TotalStorage.Instance.ServicesData.Count(),
					SectionQuantity = TotalStorage.Instance.SectionsData.Count()
				};
			}
			settings.CommissionStandartQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.StandardFee);
			settings.CommissionPersonalCommissionQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.PesonalFee);
			settings.CommissionEmoneyQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.EmoneyFee);
			settings.CommissionResidueQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.ResidueFee);
			TotalStorage.Instance.SettingsData.Store(settings);
			// The non-short-circuit & evaluates every flag. If all five failed, State stays
			// Running; if none failed, it becomes Success. Any mix gives Error with a message
			// naming the failed parts, e.g. only residue failing yields "Не завантажили:
			// комісію-здачу ".
			if (standardFailed & personalFailed & emoneyFailed & residueFailed & settingsDataFailed)
				State = CommandState.Running;
			else
				if (!standardFailed & !personalFailed & !emoneyFailed & !residueFailed & !settingsDataFailed)
					State = CommandState.Success;
				else
				{
					State = CommandState.Error;
					var sb = new System.Text.StringBuilder(100);
					sb.Append("Не завантажили: ");
					if (standardFailed)
						sb.Append("комісію-стандарт ");
					if (personalFailed)
						sb.Append("комісію-кабінет ");
					if (emoneyFailed)
						sb.Append("комісію-безнал ");
					if (residueFailed)
						sb.Append("комісію-здачу ");
					if (settingsDataFailed)
						sb.Append("Settings");
					RuntimeMessage = sb.ToString();
				}
		}
	}
}
