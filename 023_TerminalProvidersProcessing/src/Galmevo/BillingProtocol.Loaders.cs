/*
 * Request methods of BillingProtocol for reference data and settings. Most build a request, pass
 * it to Load<T> and return one field of the typed answer. The loaders with status and hash outputs
 * also pass PaymentStatus.ExistingDataIsActual to Load and report the answer's Result and Hash.
 * LoadWishes, LoadParkingTariff and GetPromoInfo use Exchange or Post instead and turn a missing
 * answer into null, false or an empty string. LoadKeys writes key files, while UploadSettings,
 * SendItems and SendHardware push data with Send and return its result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.Providers.Storage;
using Terminal.Service.Settings;

namespace Terminal.Providers.Processing.Galmevo
{
	/// <summary>
	/// Справочники и настройки (загрузка при старте и по командам сервера)
	/// </summary>
	public partial class BillingProtocol
	{
		public Dictionary LoadDictionary()
		{
			return Load<Dictionary>(new BaseRequest("LoadDictionary"));
		}

		public IEnumerable<TemplateGroup> LoadTemplates()
		{
			return Load<TemplateOperResponce>(new BaseRequest("LoadTemplates")).Templates;
		}

		public Hotlink[] LoadHotlinks()
		{
			return Load<ResponseHotlink>(new BaseRequest("LoadHotlinks")).Hotlinks;
		}

		public IEnumerable<Commission> LoadCommission(CommissionType type, out PaymentStatus status, out string hash)
		{
			// status is set before the call. Because out parameters write straight to the caller's
			// variable, a caller that catches an exception from Load sees TimeoutException there.
			status = PaymentStatus.TimeoutException;
			var answer = Load<LoadCommissionResponce>(new LoadCommissionRequest(type, null), PaymentStatus.ExistingDataIsActual);
			status = answer.Result;
			hash = answer.Hash;
			// A missing commission list becomes an empty array, unlike LoadItemsTagForSearch and
			// LoadPaymentPurpose, which return their arrays as they arrive.
			return answer.Commissions ?? new Commission[0];
		}

		public string[] LoadCommissionSettings()
		{
			return Load<CommissionSettingsResponce>(new BaseRequest("LoadCommissionSettings")).Collection;
		}

		public ItemsTag[] LoadItemsTagForSearch(out PaymentStatus status, out string hash)
		{
			status = PaymentStatus.TimeoutException;
			var answer = Load<ItemsTagsForSearchResponce>(new BaseRequest("LoadItemsTags"), PaymentStatus.ExistingDataIsActual);
			status = answer.Result;
			hash = answer.Hash;
			return answer.ItemsTags;
		}

		public PaymentPurpose[] LoadPaymentPurpose(out PaymentStatus status, out string hash)
		{
			status = PaymentStatus.TimeoutException;
			var answer = Load<PaymentPurposeResponce>(new BaseRequest("LoadPaymentPurpose"), PaymentStatus.ExistingDataIsActual);
			status = answer.Result;
			hash = answer.Hash;
			return answer.PaymentPurpose;
		}

		/// <summary>
		/// null - нет связи или ошибка процессинга (status)
		/// </summary>
		public Wish[] LoadWishes(ref PaymentStatus status, ref string hash)
		{
			// An empty hash is sent as null. Both ActionOk and ExistingDataIsActual count as
			// success. On failure the ref hash keeps the caller's old value because it is only
			// assigned after the check.
			var answer = Exchange<WishPackage>(new BaseRequest("LoadWishes", string.IsNullOrEmpty(hash) ? null : hash), out status);
			if (answer == null || (status != PaymentStatus.ActionOk && status != PaymentStatus.ExistingDataIsActual))
				return null;
			hash = answer.Hash;
			// A null Wishes list becomes an empty array, and the new hash is stored only on
			// success.
			return answer.Wishes ?? new Wish[0];
		}

		public RecipientList LoadRecipientList(long[] items)
		{
			return Load<RecipientList>(new LoadRecipientRequest(items));
		}

		public PaymentSystemsPackage LoadPaymentSystems()
		{
			return Load<PaymentSystemsPackage>(new BaseRequest("LoadPaymentSystems"));
		}

		public Point LoadPointInformation()
		{
			return Load<Point>(new BaseRequest("LoadPointInformation"));
		}

		public PosMerchant[] LoadPosMerchant(ref int secondsMinTimeOut)
		{
			return Load<PosMerchantResponce>(new BaseRequest("LoadPosMerchant")).Cliches;
		}

		/// <summary>
		/// Ключи RSA точки: private.key и public.key в Keys.Path (для не боевого сервера - в Test/)
		/// </summary>
		public void LoadKeys()
		{
			var config = ApplicationConfig.Instance;
			var answer = Load<ResponseCryptoKey>(new RequestCryptoKey(config.Point.Login, config.Point.Password, config.Point.ClientKey));
			// Keys go to Keys.Path for the System server and to its Test/ subfolder for any other
			// server. The parts are joined by plain concatenation, so Keys.Path must end with a
			// separator.
			string path = config.Keys.Path + (config.NetworkSettings.UsedServer == ServerInterface.System ? string.Empty : "Test/");
			Directory.CreateDirectory(path);
			// Existing key files at these paths are overwritten.
			File.WriteAllText(path + config.Keys.PrivateName, answer.PrivateKey);
			File.WriteAllText(path + config.Keys.PublicName, answer.PublicKey);
		}

		public ChequeTemplates LoadChequeTemplates()
		{
			return Load<ChequeTemplates>(new BaseRequest("LoadChequeTemplates"));
		}

		public TechnicsAction[] LoadTechnicsAction()
		{
			var request = new TechnicsActionsPackage();
			// This request is serialized here with null fields omitted and passed to Load as a
			// string, not as a request object.
			return Load<TechnicsActionsPackage>(JsonConvert.SerializeObject(request, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore })).TechnicianActions;
		}

		public IEnumerable<ScreenSaverSlide> LoadSsInfo()
		{
			return Load<ScreenSaverInfoPackage>(new BaseRequest("LoadScreensavers")).Screensavers;
		}

		/// <summary>
		/// Тариф парковки в настройки точки
		/// </summary>
		public bool LoadParkingTariff()
		{
			PaymentStatus status;
			var answer = Exchange<ParkingTariffResponce>(new BaseRequest("LoadParkingTariff"), out status);
			// Only ActionOk is accepted here; ExistingDataIsActual returns false.
			if (answer == null || status != PaymentStatus.ActionOk)
				return false;
			// The tariff is written to the in-memory Point only; nothing here stores it.
			ApplicationConfig.Instance.Point.Price = answer.Price;
			ApplicationConfig.Instance.Point.ParkingId = answer.ParkingId;
			return true;
		}

		/// <summary>
		/// Ответ как есть (JSON); пустая строка - нет связи
		/// </summary>
		public string GetPromoInfo()
		{
			PaymentStatus status;
			// A null reply from Post becomes an empty string.
			return Post(new BaseRequest("LoadPromo").ToString(), "LoadPromo", DefaultTimeout, out status) ?? string.Empty;
		}

		public Content[] GetAdvContent()
		{
			return Load<AdvContentInfoResponce>(new BaseRequest("AdvContent")).Adv;
		}

		public AdditionalDictionaryWhole LoadAdditionalDictionary(int id, string parentKey = null, string hash = null)
		{
			// Like the other hash-based loaders, this passes ExistingDataIsActual to Load along
			// with the request.
			return Load<AdditionalDictionaryWhole>(new LoadAdditionalDictionaryRequest(id, hash, parentKey), PaymentStatus.ExistingDataIsActual);
		}

		public LanguagePackage[] LoadLocalizations()
		{
			return Load<LocalizationsResponce>(new LoadLocalizationsRequest(null)).Localizations;
		}

		public Item LoadItem(long id)
		{
			return Load<ItemPackage>(new LoadItemRequest(id)).Item;
		}

		/// <summary>
		/// Данных нет - ArgumentNullException
		/// </summary>
		public SettingsPackageForRemovalAdjusting DownloadSettings()
		{
			var answer = Load<DownloadedSettings>(new BaseRequest("DownloadSettings"));
			// An answer without Settings throws ArgumentNullException instead of returning null.
			if (answer.Settings == null)
				throw new ArgumentNullException("Settings");
			return answer.Settings;
		}

		public bool UploadSettings()
		{
			var config = ApplicationConfig.Instance;
			var settings = TotalStorage.Instance.SettingsData;
			// Validator and printer settings are read from SettingsData storage, while the other
			// parts come from ApplicationConfig.
			return Send(new UploadSettings(new SettingsPackageForRemovalAdjusting(config.Point, config.NetworkSettings, settings.Load<ValidatorSettings>(),
				settings.Load<PrinterSettings>(), config.PosSettings, config.NfcReaderSettings, config.OtherSettings)));
		}

		public bool SendItems(long[] items)
		{
			return Send(new SendUsedItemsRequest(items));
		}

		public bool SendHardware(HardwareInfo info)
		{
			return Send(new HardwarePackage(info));
		}
	}
}
