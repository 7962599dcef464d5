/*
 * Loads and saves printer settings and keeps one printer object for discovery and a test print.
 * The printer is held in a static field, so FindPrinter, Print, the Printer setter and GetPrinter
 * on any instance all share it. FindPrinter or the setter must run before Print can do more than
 * report an error. GetPrinterSettings also migrates settings stored in the older type to the
 * current one.
 */
using System;
using System.Reflection;
using Terminal.Entities;
using Terminal.Providers.Hardware.Printer;
using Terminal.Providers.Storage;

namespace Terminal.Engine
{
    public class PrinterConfig
    {
        #region [ Fields ]

        private static Printer _printer;

        private PrinterSettings _printerSettings;
        #endregion
        public string[] DeniedPorts { get; set; }
        ///<summary>Констуктор класса</summary>
        public PrinterConfig()
        {
            DeniedPorts = null;
        }
        public Printer Printer
        {
            set { _printer = value; }
        }
        #region [ Methods ]
        public PrinterSettings GetPrinterSettings() // загрузка параметров принтера из настроек
        {
            try
            {
                _printerSettings = TotalStorage.Instance.SettingsData.Load<PrinterSettings>();
            }
            catch (ObjectNotFoundException)
            {
                try
                {
                    // When no settings in the current format exist, the older stored type is
                    // converted and its Name is used to find the printer class by reflection. A
                    // Name of X looks up Terminal.Providers.Hardware.Printer.X.X; if no such type
                    // exists, the result is null.
                    _printerSettings = PrinterSettings.MigrateToNewType(TotalStorage.Instance.SettingsData.Load<PrinterSettingsForStorage>());
                    var printerType = Assembly.GetAssembly(typeof(Printer))
                        .GetType("Terminal.Providers.Hardware.Printer." + _printerSettings.Name + "." + _printerSettings.Name);
                    if (printerType == null)
                    {
                        _printerSettings = null;
                        return _printerSettings;
                    }
                    // An instance is created only to read its supported modes. If both DirectIO
                    // and Driver are set, DirectIO is chosen; otherwise the supported value is
                    // used as is. The result is then stored in the new format, so later calls load
                    // it directly.
                    var printer = (Printer)Activator.CreateInstance(printerType);
                    _printerSettings.PrintSettings.PrintMode = printer.SupportedPrintModes.HasFlag(PrintMode.DirectIO | PrintMode.Driver)
                                                     ? PrintMode.DirectIO
                                                     : printer.SupportedPrintModes;
                    //загружаем старые параметры и сохраняем в новом формате
                    TotalStorage.Instance.SettingsData.Store(_printerSettings);
                }
                catch (ObjectNotFoundException)
                {
                    // If neither format is stored, the result is null.
                    _printerSettings = null;
                }
            }
            return _printerSettings;
        }
        public static string Print()
        {
            // A fixed multi-line test text; its first line is a numbered ruler for checking the
            // print width.
            string message = "123456789_123456789_123456789_123456789_123456789_123456789_1234567890_1234567890\nЩе не вмерла України ні слава, ні воля.\nЩе нам, браття українці, усміхнеться доля.\nЗгинуть наші вороженьки, як роса на сонці,\nЗапануєм і ми, браття, у своїй сторонці.\nДушу й тіло ми положим за нашу свободу,\nІ покажем, що ми, браття, козацького роду.\nСтанем, браття, в бій кривавий від Сяну до Дону,\nВ ріднім краю панувати не дамо нікому;\nЧорне море ще всміхнеться, дід Дніпро зрадіє,\nЩе у нашій Україні доленька наспіє.\nДушу, тіло ми положим за нашу свободу,\nІ покажем, що ми, браття, козацького роду.\nА завзяття, праця щира свого ще докаже,\nЩе ся волі в Україні піснь гучна розляже,\nЗа Карпати відоб'ється, згомонить степами,\nУкраїни слава стане поміж ворогами.\nДушу, тіло ми положим за нашу свободу,\nІ покажем, що ми, браття, козацького роду.\nслова — П. Чубинський (виправлені Вербицьким)\nмузика — М.Вербицький";
            // With no printer found or set, the Error status name is returned and nothing is
            // printed.
            if (_printer == null)
                return PrinterStatus.Error.ToString();
            PrinterStatus status;
            
                status = _printer.PrintReceipt(new Cheque() { Text = message });
         
            return status.ToString();
        }
        public static Printer FindPrinter(string[] deniedPorts)
        {
            try
            {
                // The previous printer is disposed before the search; on DriveNotFoundException
                // the shared field becomes null.
                _printer?.Dispose();
                _printer = Printer.Find(deniedPorts);
            }
            catch (System.IO.DriveNotFoundException)
            {
                _printer = null;
            }
            return _printer;
        }
        public Printer GetPrinter
        {
            get { return _printer; }
        }
        public static void SavePrinterSettings(PrinterSettings settings)
        {
            TotalStorage.Instance.SettingsData.Store(settings);
        }
        #endregion
    }
  

}
