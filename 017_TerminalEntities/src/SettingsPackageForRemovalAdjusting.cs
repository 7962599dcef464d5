/*
 * Carries a reduced subset of terminal settings in nested Reduced classes. The constructor copies
 * selected fields from live settings objects, leaving a section null when its source is null, and
 * names the current theme by hashing theme.bin. DoWorkSettingsFromServer goes the other way,
 * writing a received package back into the live objects: numbers are clamped into ranges or
 * ignored when out of range, strings and schedules are parsed before use, and a value that fails a
 * check leaves the target unchanged. Applying a package can also copy a theme file over theme.bin.
 */
using System;
using System.Net.NetworkInformation;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Terminal.Entities {
	/// <summary>
	/// Each section property stays null when its source was null at construction, so code reading a
	/// package must check before use.
	/// </summary>
	public class SettingsPackageForRemovalAdjusting {
		public PointReduced Point { get; set; }

		public NetworkSettingsReduced NetworkSettings { get; set; }

		public OtherSettingsReduced OtherSettings { get; set; }

		public ValidatorSettingsReduced ValidatorSettings { get; set; }

		public ChequeSettingsReduced ChequeSettings { get; set; }

		public PosSettingsReduced PosSettings { get; set; }

		public NfcReaderSettings NfcReaderSettings { get; set; }

		/// <summary>
		/// Any argument may be null and its section is then left null. Building the other section
		/// runs DefineTheme, which reads the disk and throws if theme.bin or Content/Themes is
		/// missing.
		/// </summary>
		public SettingsPackageForRemovalAdjusting(Point point, NetworkSettings network, ValidatorSettings validator, PrinterSettings printer, PosSettings pos, NfcReaderSettings nfc, OtherSettings other) {
			if (point != null) {
				Point = new PointReduced();
				Point.ConfigPassword = point.ConfigPassword;
				Point.DisconnectInterval = point.DisconnectInterval;
				Point.DoNotDisconnectNetwork = point.DoNotDisconnectNetwork;
				Point.DragAndDropNotSupported = point.DragAndDropNotSupported;
				Point.EnterAdmin = point.EnterAdmin;
				Point.HideCommissionsOn602 = point.HideCommissionsOn602;
				Point.HideCursor = point.HideCursor;
				Point.IncassByRemovalStacker = point.IncassByRemovalStacker;
				Point.MinutesBeforePowerOn = point.MinutesBeforePowerOn;
				Point.NeedShutdowByLock = point.NeedShutdowByLock;
				Point.No24Hours = point.No24Hours;
				Point.PingInterval = point.PingInterval;
				Point.PrintChequeAlways = point.PrintChequeAlways;
				Point.PrintBasketAlways = point.PrintBasketAlways;
				Point.ProcessingCallcenter = point.ProcessingCallcenter;
				Point.ShutSchedule = point.ShutSchedule;
				Point.TimeSynchronizeNeccesary = point.TimeSynchronizeNeccesary;
				Point.UseAnimation = point.UseAnimation;
			}
			if (network != null) {
				NetworkSettings = new NetworkSettingsReduced();
				NetworkSettings.DoNotManagerModem = network.DoNotManagerModem;
				NetworkSettings.QuantityCycles = network.QuantityCycles;
				NetworkSettings.TimeoutForReserve = network.TimeoutForReserve;
				NetworkSettings.TriesConnect = network.TriesConnect;
				NetworkSettings.Use2modems = network.Use2modems;
				NetworkSettings.UseNativePing = network.UseNativePing;
				if (network.Mtu != null)
					NetworkSettings.Mtu = network.Mtu;
			}
			if (validator != null) {
				ValidatorSettings = new ValidatorSettingsReduced();
				// The banknote arrays are assigned by reference, so the package shares them with
				// the live validator settings.
				ValidatorSettings.BlockedBanknote = validator.BlockedBanknote;
				ValidatorSettings.BlockedBanknoteAfterLimit = validator.BlockedBanknoteAfterLimit;
				ValidatorSettings.CheckAccepting = validator.CheckAccepting;
				ValidatorSettings.ReturnBanknotes = validator.ReturnBanknotes;
				ValidatorSettings.ReturnBanknotesAfterLimit = validator.ReturnBanknotesAfterLimit;
				ValidatorSettings.Limit = validator.Limit;
			}
			// The cheque section is skipped when PrintSettings is null; only three layout values
			// travel, with BlanksCount sent as IncreasingString.
			if (printer != null && printer.PrintSettings != null) {
				ChequeSettings = new ChequeSettingsReduced();
				ChequeSettings.IncreasingString = printer.PrintSettings.BlanksCount;
				ChequeSettings.MaxLengthLine = printer.PrintSettings.MaxLetterInLine;
				ChequeSettings.VerticalIndention = printer.PrintSettings.VerticalIndention;
			}
			if (other != null) {
				OtherSettings = new OtherSettingsReduced();
				// Background is not taken from other but worked out from the theme.bin file
				// currently in use.
				OtherSettings.Background = DefineTheme();
				OtherSettings.ButSendChequeOnMiddle = other.ButSendChequeOnMiddle;
				OtherSettings.IntervalChangeBanner = other.IntervalChangeBanner;
				OtherSettings.ModemWatchdogManager = other.ModemWatchdogManager;
				OtherSettings.NeedCheckDirection = other.NeedCheckDirection;
				OtherSettings.NeedCheckTouch = other.NeedCheckTouch;
				// Zero or negative hours are not copied, leaving the reduced value at 0.
				if (other.HoursWithoutMouseMoving > 0)
					OtherSettings.HoursWithoutMouseMoving = other.HoursWithoutMouseMoving;
				OtherSettings.PrintWishes = other.PrintWishes;
				OtherSettings.RebootInsteadRestart = other.RebootInsteadRestart;
				OtherSettings.SsSlideDuration = other.SsSlideDuration;
				OtherSettings.SsTimeRest = other.SsTimeRest;
				OtherSettings.SsTimeWithoutActivity = other.SsTimeWithoutActivity;
				OtherSettings.UseScreenSaver = other.UseScreenSaver;
				OtherSettings.UseStrongIncass = other.UseStrongIncass;
				OtherSettings.WayShutdown = other.WayShutdown;
				OtherSettings.DontOfferAddPaymentToPersonal = other.DontOfferAddPaymentToPersonal;
				OtherSettings.BlockWithoutNetwork = other.BlockWithoutNetwork;
				OtherSettings.EncashmentChequesCount = other.EncashmentChequesCount;
				OtherSettings.LogsCleaning = other.LogsCleaning;
				OtherSettings.DontSendEventAboutTouchError = other.DontSendEventAboutTouchError;
				OtherSettings.ShowMbExpiredTimeOnMoneyPages = other.ShowMbExpiredTimeOnMoneyPages;
				OtherSettings.ShowMbExpiredTimeOnEditDetailsPages = other.ShowMbExpiredTimeOnEditDetailsPages;
				OtherSettings.UseCoffee = other.UseCoffee;
				OtherSettings.UseHibernationInsteadShutdown = other.UseHibernationInsteadShutdown;
				OtherSettings.AdaptToResolution = other.AdaptToResolution;
				OtherSettings.RebootAfterTouchError = other.RebootAfterTouchError;
			}
			if (pos != null) {
				PosSettings = new PosSettingsReduced();
				PosSettings.UsePosTerminal = pos.UsePosTerminal;
				// Protocol is not part of the reduced POS section.
				PosSettings.ClosingPosEncashmentTime = pos.ClosingPosEncashmentTime;
			}
			if (nfc != null) {
				NfcReaderSettings = new NfcReaderSettings();
				NfcReaderSettings.UseNfcReader = nfc.UseNfcReader;
                NfcReaderSettings.Name = nfc.Name;
			}
		}

		/// <summary>
		/// Applies a package onto the live objects passed in. settings, settings.Point and point
		/// must be non-null because they are used without checks, while every other section is
		/// applied only when both its target and its package section are non-null. Clamped fields
		/// are forced into range; checked fields keep their current value when the incoming one
		/// fails.
		/// </summary>
		public static void DoWorkSettingsFromServer(Point point, NetworkSettings network, ValidatorSettings validator, PrinterSettings printer, PosSettings pos, NfcReaderSettings nfc, OtherSettings other, SettingsPackageForRemovalAdjusting settings) {
			// Only a four-character password is accepted and any other length keeps the old one;
			// ConfigPassword must not be null here.
			if (settings.Point.ConfigPassword.Length == 4)
				point.ConfigPassword = settings.Point.ConfigPassword;
			// Clamped to 30..300: 500 becomes 300, 10 becomes 30, 120 stays 120.
			if (settings.Point.DisconnectInterval > 300)
				point.DisconnectInterval = 300;
			else if (settings.Point.DisconnectInterval < 30)
				point.DisconnectInterval = 30;
			else
				point.DisconnectInterval = settings.Point.DisconnectInterval;
			point.DoNotDisconnectNetwork = settings.Point.DoNotDisconnectNetwork;
			point.DragAndDropNotSupported = settings.Point.DragAndDropNotSupported;
			point.EnterAdmin = settings.Point.EnterAdmin;
			point.HideCommissionsOn602 = settings.Point.HideCommissionsOn602;
			point.HideCursor = settings.Point.HideCursor;
			point.IncassByRemovalStacker = settings.Point.IncassByRemovalStacker;
			// Clamped to 2..20, so 1 becomes 2 and 25 becomes 20.
			if (settings.Point.MinutesBeforePowerOn > 20)
				point.MinutesBeforePowerOn = 20;
			else if (settings.Point.MinutesBeforePowerOn < 2)
				point.MinutesBeforePowerOn = 2;
			else
				point.MinutesBeforePowerOn = settings.Point.MinutesBeforePowerOn;
			point.NeedShutdowByLock = settings.Point.NeedShutdowByLock;
			point.No24Hours = settings.Point.No24Hours;
			// PingInterval is a byte clamped to 10..15: 5 becomes 10, 200 becomes 15.
			if (settings.Point.PingInterval > 15)
				point.PingInterval = 15;
			else if (settings.Point.PingInterval < 10)
				point.PingInterval = 10;
			else
				point.PingInterval = settings.Point.PingInterval;
			point.PrintChequeAlways = settings.Point.PrintChequeAlways;
			point.PrintBasketAlways = settings.Point.PrintBasketAlways;
			point.ProcessingCallcenter = settings.Point.ProcessingCallcenter;
			// ok records whether the incoming shutdown schedule is usable; dummy only receives
			// parse output.
			bool ok = true;
			TimeSpan dummy;
			if (settings.Point.ShutSchedule != null) {
				// A schedule needs exactly seven day entries, each parsing as a TimeSpan such as
				// "22:30", and a WakeUp that is empty or parses too; otherwise the current
				// schedule is kept. A null schedule is ignored entirely.
				if (settings.Point.ShutSchedule.Days != null && settings.Point.ShutSchedule.Days.Count == 7) {
					// The loop stops at the first unparsable day; WakeUp is still checked
					// afterwards, but ok is already false.
					foreach (var key in settings.Point.ShutSchedule.Days.Keys) {
						if (!TimeSpan.TryParse(settings.Point.ShutSchedule.Days[key], out dummy)) {
							ok = false;
							break;
						}
					}
					if (!string.IsNullOrEmpty(settings.Point.ShutSchedule.WakeUp) && !TimeSpan.TryParse(settings.Point.ShutSchedule.WakeUp, out dummy)) {
						ok = false;
					}
				}
				else ok = false;
				if (ok) point.ShutSchedule = settings.Point.ShutSchedule;
			}
			// The time is replaced only by a non-empty string that parses as a TimeSpan; empty or
			// invalid input keeps the old value.
			if (!string.IsNullOrEmpty(settings.Point.TimeSynchronizeNeccesary) && TimeSpan.TryParse(settings.Point.TimeSynchronizeNeccesary, out dummy))
				point.TimeSynchronizeNeccesary = settings.Point.TimeSynchronizeNeccesary;
			point.UseAnimation = settings.Point.UseAnimation;
			if (network != null && settings.NetworkSettings != null) {
				network.DoNotManagerModem = settings.NetworkSettings.DoNotManagerModem;
				// Negative cycles become 1 and anything above 10 becomes 10, while 0 passes
				// through unchanged.
				if (settings.NetworkSettings.QuantityCycles < 0)
					network.QuantityCycles = 1;
				else if (settings.NetworkSettings.QuantityCycles > 10)
					network.QuantityCycles = 10;
				else
					network.QuantityCycles = settings.NetworkSettings.QuantityCycles;
				// Clamped to 5..300: 2 becomes 5, 400 becomes 300.
				if (settings.NetworkSettings.TimeoutForReserve < 5)
					network.TimeoutForReserve = 5;
				else if (settings.NetworkSettings.TimeoutForReserve > 300)
					network.TimeoutForReserve = 300;
				else
					network.TimeoutForReserve = settings.NetworkSettings.TimeoutForReserve;
				// Negative tries fall back to 3 rather than to a lower bound, values above 10
				// become 10, and 0 is kept.
				if (settings.NetworkSettings.TriesConnect < 0)
					network.TriesConnect = 3;
				else if (settings.NetworkSettings.TriesConnect > 10)
					network.TriesConnect = 10;
				else
					network.TriesConnect = settings.NetworkSettings.TriesConnect;
				network.Use2modems = settings.NetworkSettings.Use2modems;
				network.UseNativePing = settings.NetworkSettings.UseNativePing;
				// A null Mtu in the package keeps the current one.
				if (settings.NetworkSettings.Mtu != null)
					network.Mtu = settings.NetworkSettings.Mtu;
			}
			// Validator values are copied as sent, including the array references and Limit, with
			// no range checks.
			if (validator != null && settings.ValidatorSettings != null) {
				validator.BlockedBanknote = settings.ValidatorSettings.BlockedBanknote;
				validator.BlockedBanknoteAfterLimit = settings.ValidatorSettings.BlockedBanknoteAfterLimit;
				validator.CheckAccepting = settings.ValidatorSettings.CheckAccepting;
				validator.ReturnBanknotes = settings.ValidatorSettings.ReturnBanknotes;
				validator.ReturnBanknotesAfterLimit = settings.ValidatorSettings.ReturnBanknotesAfterLimit;
				validator.Limit = settings.ValidatorSettings.Limit;
			}
			// printer.PrintSettings is dereferenced without a check, so it must be non-null.
			// BlanksCount and VerticalIndention clamp to 0..20 and MaxLetterInLine to 30..80, so a
			// line length of 100 becomes 80 and 10 becomes 30.
			if (printer != null && settings.ChequeSettings != null) {
				if (settings.ChequeSettings.IncreasingString > 20)
					printer.PrintSettings.BlanksCount = 20;
				else if (settings.ChequeSettings.IncreasingString < 0)
					printer.PrintSettings.BlanksCount = 0;
				else
					printer.PrintSettings.BlanksCount = settings.ChequeSettings.IncreasingString;
				if (settings.ChequeSettings.MaxLengthLine > 80)
					printer.PrintSettings.MaxLetterInLine = 80;
				else if (settings.ChequeSettings.MaxLengthLine < 30)
					printer.PrintSettings.MaxLetterInLine = 30;
				else
					printer.PrintSettings.MaxLetterInLine = settings.ChequeSettings.MaxLengthLine;
				if (settings.ChequeSettings.VerticalIndention > 20)
					printer.PrintSettings.VerticalIndention = 20;
				else if (settings.ChequeSettings.VerticalIndention < 0)
					printer.PrintSettings.VerticalIndention = 0;
				else
					printer.PrintSettings.VerticalIndention = settings.ChequeSettings.VerticalIndention;
			}
			if (other != null && settings.OtherSettings != null) {
				// Background is a theme suffix: Content/Themes/theme<Background>.bin is resolved
				// to a full path and used only if its directory is exactly the themes folder and
				// the file exists, so a value such as "../1" that resolves elsewhere is rejected.
				if (!string.IsNullOrEmpty(settings.OtherSettings.Background)) {
					string themesDir = Path.GetFullPath("Content/Themes");
					string themeFile = Path.GetFullPath(Path.Combine(themesDir, "theme" +
					settings.OtherSettings.Background +
					".bin"));
					if (string.Equals(Path.GetDirectoryName(themeFile), themesDir, StringComparison.OrdinalIgnoreCase) && File.Exists(themeFile)) {
						// The chosen theme overwrites theme.bin in the working directory, and
						// ssbg.png at the filesystem root is deleted if present.
						File.Copy(themeFile, "theme.bin", true);
						if (File.Exists("/ssbg.png"))
							File.Delete("/ssbg.png");
					}
				}
				other.ButSendChequeOnMiddle = settings.OtherSettings.ButSendChequeOnMiddle;
				// Values below 15 or above 999999 are ignored rather than clamped, so the current
				// interval stays.
				if (settings.OtherSettings.IntervalChangeBanner >= 15 && settings.OtherSettings.IntervalChangeBanner <= 999999)
				    other.IntervalChangeBanner = settings.OtherSettings.IntervalChangeBanner;
				if (settings.OtherSettings.ModemWatchdogManager != null)
					other.ModemWatchdogManager = settings.OtherSettings.ModemWatchdogManager;
				other.NeedCheckDirection = settings.OtherSettings.NeedCheckDirection;
				other.NeedCheckTouch = settings.OtherSettings.NeedCheckTouch;
				if (settings.OtherSettings.HoursWithoutMouseMoving > 0)
					other.HoursWithoutMouseMoving = settings.OtherSettings.HoursWithoutMouseMoving;
				other.PrintWishes = settings.OtherSettings.PrintWishes;
				other.RebootInsteadRestart = settings.OtherSettings.RebootInsteadRestart;
				// The screensaver values are likewise kept when out of range: slide 1..60, rest
				// 0..30, idle 1..30.
				if (settings.OtherSettings.SsSlideDuration >= 1 && settings.OtherSettings.SsSlideDuration <= 60)
					other.SsSlideDuration = settings.OtherSettings.SsSlideDuration;
				if (settings.OtherSettings.SsTimeRest >= 0 && settings.OtherSettings.SsTimeRest <= 30)
					other.SsTimeRest = settings.OtherSettings.SsTimeRest;
				if (settings.OtherSettings.SsTimeWithoutActivity >= 1 && settings.OtherSettings.SsTimeWithoutActivity <= 30)
					other.SsTimeWithoutActivity = settings.OtherSettings.SsTimeWithoutActivity;
				other.UseScreenSaver = settings.OtherSettings.UseScreenSaver;
				other.UseStrongIncass = settings.OtherSettings.UseStrongIncass;
				other.BlockWithoutNetwork = settings.OtherSettings.BlockWithoutNetwork;
				other.DontOfferAddPaymentToPersonal = settings.OtherSettings.DontOfferAddPaymentToPersonal;
				other.DontSendEventAboutTouchError = settings.OtherSettings.DontSendEventAboutTouchError;
				// Accepted only from 1 to 10.
				if (settings.OtherSettings.EncashmentChequesCount > 0 && settings.OtherSettings.EncashmentChequesCount < 11)
					other.EncashmentChequesCount = settings.OtherSettings.EncashmentChequesCount;
                // Only the exact strings "poweroff" and "shutdown" are accepted, with case
                // mattering.
                if (!string.IsNullOrEmpty(settings.OtherSettings.WayShutdown) && (settings.OtherSettings.WayShutdown == "poweroff" || settings.OtherSettings.WayShutdown == "shutdown"))
					other.WayShutdown = settings.OtherSettings.WayShutdown;
				// LogsCleaning is taken whole only if Timeout is a multiple of 5 and Period is 7
				// plus a positive multiple of 3, such as 10, 13 or 16; a Period of 7 or 9 is
				// rejected.
				if (settings.OtherSettings.LogsCleaning != null && settings.OtherSettings.LogsCleaning.Timeout % 5 == 0 && settings.OtherSettings.LogsCleaning.Period - 7 > 0 && (settings.OtherSettings.LogsCleaning.Period - 7) % 3 == 0)
					other.LogsCleaning = settings.OtherSettings.LogsCleaning;
				other.ShowMbExpiredTimeOnMoneyPages = settings.OtherSettings.ShowMbExpiredTimeOnMoneyPages;
				other.ShowMbExpiredTimeOnEditDetailsPages = settings.OtherSettings.ShowMbExpiredTimeOnEditDetailsPages;
				other.UseCoffee = settings.OtherSettings.UseCoffee;
				other.UseHibernationInsteadShutdown = settings.OtherSettings.UseHibernationInsteadShutdown;
				other.AdaptToResolution = settings.OtherSettings.AdaptToResolution;
				other.RebootAfterTouchError = settings.OtherSettings.RebootAfterTouchError;
			}
			// POS and NFC values are copied without checks.
			if (pos != null && settings.PosSettings != null) {
				pos.ClosingPosEncashmentTime = settings.PosSettings.ClosingPosEncashmentTime;
				pos.UsePosTerminal = settings.PosSettings.UsePosTerminal;
			}
			if (nfc != null && settings.NfcReaderSettings != null) {
				nfc.UseNfcReader = settings.NfcReaderSettings.UseNfcReader;
                nfc.Name = settings.NfcReaderSettings.Name;
			}
		}

		/// <summary>
		/// Returns the theme suffix of the Content/Themes file whose MD5, compared as Base64,
		/// matches theme.bin, hashing files one by one until a match. The name up to the first dot
		/// loses its first five characters, so theme3.bin gives "3"; with no match the result is
		/// "1". A missing theme.bin or folder throws.
		/// </summary>
		private string DefineTheme() {
			MD5 md5 = new MD5CryptoServiceProvider();
			string hash = Convert.ToBase64String(md5.ComputeHash(File.ReadAllBytes("theme.bin")));
			var fileEntries = Directory.GetFiles("Content/Themes");
			foreach (string file in fileEntries) {
				string hashFile = Convert.ToBase64String(md5.ComputeHash(File.ReadAllBytes(file)));
				if (hashFile == hash) {
					string name = file.Split(Path.DirectorySeparatorChar).Last().Split('.')[0];
					return name.Substring(5);
				}
			}
			return "1";
		}

		/// <summary>
		/// The Reduced classes only hold the values a package carries; all checking happens in
		/// DoWorkSettingsFromServer when a package is applied.
		/// </summary>
		public class PointReduced {
			public string TimeSynchronizeNeccesary { get; set; }
			public string ProcessingCallcenter { get; set; }
			public string EnterAdmin { get; set; }
			public string ConfigPassword { get; set; }
			public int DisconnectInterval { get; set; }
			public int MinutesBeforePowerOn { get; set; }
			public byte PingInterval { get; set; }
			public bool PrintChequeAlways { get; set; }
			public bool PrintBasketAlways { get; set; }
			public bool HideCursor { get; set; }
			public bool IncassByRemovalStacker { get; set; }
			public bool No24Hours { get; set; }
			public bool DoNotDisconnectNetwork { get; set; }
			public bool UseAnimation { get; set; }
			public bool NeedShutdowByLock { get; set; }
			public bool DragAndDropNotSupported { get; set; }
			public bool HideCommissionsOn602 { get; set; }
			public ShutdowningSchedule ShutSchedule { get; set; }

		}

		public class NetworkSettingsReduced {
			public int TimeoutForReserve { get; set; } 
			public int TriesConnect { get; set; }
			public int QuantityCycles { get; set; }
			public bool Use2modems { get; set; }
			public bool DoNotManagerModem { get; set; }
			public string Mtu { get; set; }
			public bool UseNativePing { get; set; }
		}

		public class OtherSettingsReduced {
			public bool NeedCheckTouch { get; set; }
			public bool DontSendEventAboutTouchError { get; set; }
			public bool NeedCheckDirection { get; set; }
			public bool SendSMSAboutClick { get; set; }
			public bool SendSMSAboutPushWheel { get; set; }
			public bool UseStrongIncass { get; set; }
			public bool PrintWishes { get; set; }
			public bool RebootInsteadRestart { get; set; }
			public bool UseScreenSaver { get; set; }
			public bool ButSendChequeOnMiddle { get; set; }
			public int SsTimeRest { get; set; }
			public int SsSlideDuration { get; set; }
			public int SsTimeWithoutActivity { get; set; }
			public uint IntervalChangeBanner { get; set; }
			public string WayShutdown { get; set; }
			public string Background { get; set; }
			public string AltPingAddress { get; set; }
			public bool DontOfferAddPaymentToPersonal { get; set; }
			public bool BlockWithoutNetwork { get; set; }
			public ModemWatchdogManager ModemWatchdogManager { get; set; }
			public int HoursWithoutMouseMoving { get; set; }
			public byte EncashmentChequesCount { get; set; }
			public LogsCleaning LogsCleaning { get; set; }
			public bool ShowMbExpiredTimeOnMoneyPages { get; set; }
			public bool ShowMbExpiredTimeOnEditDetailsPages { get; set; }
			public bool UseCoffee { get; set; }
			public bool UseHibernationInsteadShutdown { get; set; }
			public bool AdaptToResolution { get; set; }
			public bool RebootAfterTouchError { get; set; }
		}

		public class ValidatorSettingsReduced {
			public bool CheckAccepting { get; set; }
			public bool ReturnBanknotes { get; set; }
			public bool ReturnBanknotesAfterLimit { get; set; }
			public decimal[] BlockedBanknote { get; set; }
			public decimal[] BlockedBanknoteAfterLimit { get; set; }
			public int Limit { get; set; }
		}

		/// <summary>
		/// Uses the stored-type names: IncreasingString maps to BlanksCount and MaxLengthLine to
		/// MaxLetterInLine.
		/// </summary>
		public class ChequeSettingsReduced {
			public int VerticalIndention { get; set; }
			public int IncreasingString { get; set; }
			public int MaxLengthLine { get; set; }
		}

		public class PosSettingsReduced {
			public bool UsePosTerminal { get; set; }
			public string ClosingPosEncashmentTime { get; set; }
		}
	}
}
