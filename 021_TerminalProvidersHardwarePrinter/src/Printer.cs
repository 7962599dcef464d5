using System;
using System.Threading;
using System.IO.Ports;
using System.Text;
using System.IO;
using Terminal.Entities;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Drawing;
using Terminal.Providers.Network;
using System.Runtime.CompilerServices;
using Terminal.Service.Loging;
using Terminal.Providers.Storage;

namespace Terminal.Providers.Hardware.Printer
{
	public abstract class Printer : IDisposable
	{
		/// <summary>
		/// Шрифт по умолчанию
		/// </summary>
		public const string DEFAULT_FONT = "Nimbus Sans Narrow";
		/// <summary>
		/// Номер USB порта, на котором произошла ошибка.
		/// Необходимо ожидать отключения устройства.
		/// Если принтер найден на другом порте, следует печатать на нем
		/// </summary>
		private static string _general_touch_port = " ";
		/// <summary>
		/// Порты, с которых будум искать принтер
		/// </summary>
		protected readonly List<PortType> _supportedPortTypes = new List<PortType>() { PortType.Serial };

		public abstract PrintMode SupportedPrintModes { get; }

		#region Поля класса
		/// <summary>
		/// This Graphics object is shared by all instances and used only to measure text. Each
		/// constructor replaces it, so every new Printer drops the one built by the previous
		/// instance.
		/// </summary>
		private static System.Drawing.Graphics _graphics = null;
        private static Bitmap _bitmap = null;
		/// <summary>
		/// Тип используемого порта
		/// </summary>
		private PortType _currentPortType = PortType.Serial;
		/// <summary>
		/// Признак освобождения ресурсов
		/// </summary>
		private bool _disposed = false;
		/// <summary>
		/// Высота символа объекта типа Font
		/// </summary>
		private float _characterHeight = 0;
		/// <summary>
		/// Последовательный порт
		/// </summary>
		protected SerialPort _serialPort;
		/// <summary>
		/// USB порт
		/// </summary>
		protected FileStream _usbPort;
		/// <summary>
		/// Шрифт для печати графической квитанции
		/// </summary>
		private static Font _font;
		/// <summary>
		/// Скорость порта
		/// </summary>
		protected int _portSpeed = 0;
		/// <summary>
		/// Смещение для печати
		/// </summary>
		protected int _offsetX = 0;
		/// <summary>
		/// Посылать логическое событие
		/// </summary>
		public static event Action OnInvalidHandle = null;
		/// <summary>
		/// События для интерфейса
		/// </summary>
		public static event DeliveFindAction OnChangeIteration;

		#endregion

		#region Свойства

		/// <summary>
		/// Искать принтеры на каждом порту
		/// </summary>
        public static bool EnableAllPorts {get; set;} = false;

		/// <summary>
		/// Предполагаемый принтер
		/// </summary>
		public static string AssumedPrinter
		{
		    get; set;

	    } = null;

	    /// <summary>
		/// Минимальная высота печатаемого изображения, в пикселях
		/// </summary>
		public virtual int MinHeight { get { return 15; } }
		/// <summary>
		/// Количество точек по ширине
		/// </summary>
		protected virtual int DotsPerLine { get; set; }
		/// <summary>
		/// Приостановить запись в журнал
		/// </summary>
		protected bool DontWriteLog { get; set; }
		/// <summary>
		/// Параметры печати
		/// </summary>
		public PrintSettings Settings
		{
			get;
			private set;

		} = null;
		/// <summary>
		/// Параметры печати по умолчанию
		/// </summary>
		protected virtual PrintSettings DefaultSettings
		{
			get { return new PrintSettings(); }
		}



		#endregion

		protected Printer()
		{
			Settings = DefaultSettings;
            // The old static bitmap and graphics are disposed before they are recreated, so the
            // measuring surface always belongs to the most recently constructed printer.
            _bitmap?.Dispose();
            _graphics?.Dispose();
            _bitmap = new Bitmap(5, 5);
            _graphics = Graphics.FromImage(_bitmap);
		}
        /// <summary>
        /// Установить новые параметры печати
        /// </summary>
        /// <param name="settings">Новые настройки</param>
		public void UpdateSettings(PrintSettings settings)
		{
			Settings = settings;

			// Fonts and line height are built when this settings object selects graphic mode or
			// when the driver supports graphic printing at all.
			if (Settings.PrintMode == PrintMode.Graphic || SupportedPrintModes.HasFlag(PrintMode.Graphic))
			{
				UpdatePaperWidth();

				try
				{
					_font?.Dispose();
					// Printers whose name starts with "CUPS " always get DEFAULT_FONT at 14 and
					// ignore the configured font.
					if (GetPrinterName().StartsWith("CUPS "))
						//Шрифт для принтера, который идет в комплекте
						_font = new Font(DEFAULT_FONT, 14, FontStyle.Regular);
					else
						_font = string.IsNullOrEmpty(Settings.FontName) ?
							new Font(SystemFonts.DefaultFont.FontFamily, Settings.FontSizeForGraphicMode, FontStyle.Regular) :
							new Font(Settings.FontName, Settings.FontSizeForGraphicMode, FontStyle.Regular);
				}
				catch (Exception x)
				{
					Logs.Printer.Error(x.ToString());
					_font = GetPrinterName().StartsWith("CUPS ")
						? new Font(DEFAULT_FONT, 14, FontStyle.Regular)
						: new Font(SystemFonts.DefaultFont.FontFamily, Settings.FontSizeForGraphicMode, FontStyle.Regular);
				}
				// The line height is the measured height of "A" less 3 px. Only non-CUPS printers
				// add the configured interval between lines.
				if (GetPrinterName().StartsWith("CUPS "))
					_characterHeight = (_graphics.MeasureString("A", _font).Height) - 3;
				else
					_characterHeight = (_graphics.MeasureString("A", _font).Height + Settings.IntervalBetweenLines) - 3;
			}
		}

		/// <summary>
		/// Обновить ширину листа в точках
		/// </summary>
		protected virtual void UpdatePaperWidth()
		{
		}

		#region Абстрактные методы
		/// <summary>
		/// Имя модели принтера
		/// </summary>
		public abstract string GetPrinterName();
		/// <summary>
		/// Получить статус принтера
		/// </summary>
		/// <returns>Статус принтера</returns>
		public abstract PrinterStatus GetStatus();
		/// <summary>
		/// Инициализация принтера на указанном порту
		/// </summary>
		/// <param name="portName">Имя порта</param>
		/// <returns>Статус принтера</returns>
		protected abstract PrinterStatus InitPrinter(string portName);
		/// <summary>
		/// Определить, является ли драйвер универсальным драйвером принтера
		/// </summary>
		/// <returns>Тип принтера</returns>
		public virtual PrinterType GetPrinterType()
		{
			return PrinterType.Common;
		}

		/// <summary>
		/// Инициализация принтера
		/// </summary>
		/// <param name="portName">Имя порта</param>
		/// <param name="fontSize">Размер шрифта для текстового печати</param>
		/// <param name="portSpeed">Скорость порта</param>
		/// <returns>Статус принтера</returns>
		public PrinterStatus Init(string portName, FontSize fontSize, int portSpeed)
		{
			if (String.IsNullOrEmpty(portName))
				return PrinterStatus.NoHardware;

			// This only logs which USB printer nodes exist, to help diagnose failures; it does not
			// affect the result.
			if (portName.StartsWith("/dev/usb")
			    && Directory.Exists("/dev/usb"))
			{
				string[] usbDevs = Directory.GetFiles("/dev/usb");
				if (usbDevs.Length != 0)
					Logs.Printer.Debug("Порты для USB принтеров {0}", string.Join(", ", usbDevs));
				else Logs.Printer.Debug("Нет портов для USB принтера");
			}

			//Порт должен существовать (кроме стандартного принтера)
			if (!(this is StandardPrinter.StandardPrinter) && !File.Exists(portName))
			{
				return PrinterStatus.NoHardware;
			}
			Settings.FontSizeForTextMode = fontSize;
			_portSpeed = portSpeed;

			var status = InitPrinter(portName);

			// A failed initialisation releases any port the driver opened, so a search that tries
			// speeds one after another does not leave devices held open.
			if (status == PrinterStatus.NoHardware || status == PrinterStatus.InitError)
			{
				//Освобождаем ресурсы в случае ошибки
				Dispose(true);
			}

			// This is set again after InitPrinter, so that a driver which resets Settings during
			// initialisation still keeps the requested text font size.
			Settings.FontSizeForTextMode = fontSize;

			return status;
		}
		/// <summary>
		/// Получить разрешающую способность печати по горизонтали для графического режима
		/// </summary>
		/// <returns></returns>
		public virtual int GetHorizontalResolution()
		{
			throw new NotImplementedException();
		}
		/// <summary>
		/// Печать штрих-кода
		/// </summary>
		/// <param name="value">Строка, закодированный в штрих-коде</param>
		protected virtual void PrintBarCode(string value)
		{
			throw new Exception("Драйвер принтера '{0}' не поддерживает функцию печати штрих-кода");
		}
		/// <summary>
		/// Выполнить печать чека, содержащего штрих-код, для принтера с поддержкой встроенной печатью штрих-кодов
		/// </summary>
		/// <param name="orderCheques">Квитанции ордеров</param>
		/// <param name="receipt">Часть чека, идущая после штрих-кода</param>
		/// <param name="barCodeWidth">Ширина штрих-кода, определяемая драйвером</param>
		/// <param name="barCodeHeight">Высота штрих-кода, определяемая драйвером</param>
		/// <param name="verticalIndention">Размер пустого пространства перед чеком, в строках</param>
		/// <returns>Статус принтера после выполнения печати</returns>
		public PrinterStatus PrintBarCodeReceipt(List<OrderCheque> orderCheques, string receipt, byte barCodeWidth, byte barCodeHeight, int verticalIndention)
		{
			List<OrderCheque> resultOrders = orderCheques;
			foreach (var item in resultOrders)
			{
				item.Text = FormatTextForPrint(AddBlanksToReceipt(item.Text, verticalIndention));
				//assume barcode was added after lines feed. so we need instantly stop printing
				item.Text = item.Text.TrimEnd(new char[] { ' ', '\n' });
			}
			string resultReceipt =
				 FormatTextForPrint(AddBlanksToReceipt(receipt, verticalIndention));
			// This cast throws InvalidCastException when the concrete driver does not implement
			// IBarCodePrinter.
			return ((IBarCodePrinter)(this)).PrintBarCodeCheques(resultOrders, resultReceipt, barCodeWidth, barCodeHeight);
		}
		/// <summary>
		/// Выполнить часть печати чека, задержав завершение печати до явного вызова функции печати последней части чека
		/// Выполнимо, если осуществляется печать чека с множеством штрих-кодов, изображений
		/// </summary>
		/// <param name="value">Часть чека для печати</param>
		protected virtual void PrintPart(string value)
		{
			throw new Exception("Драйвер принтера '{0}' не поддерживает функцию частичной печати текста");
		}
		#region Подготовка текста к печати
		private string ParceCheque(string data)
		{
			// то, сколько символов в строку будет заполнять для отчета.
			var MAX_LETTER_IN_LINE = 45;
			// замена кода переноса строки
			data = data.Replace("<br>", char.ToString('\n'));

			// если в строке больше разрешенного количество символо, разбиваем его
			if (data.Length > MAX_LETTER_IN_LINE)
			{
				string temp = "";
				string[] s = data.Split('\n');
				for (int j = 0; j < s.Length; j++)
				{
					if (s[j].Length > MAX_LETTER_IN_LINE)
					{
						string str = "";
						for (int i = 0; i < s[j].Length; i++)
						{
							str += s[j][i];
							// A break is inserted after the characters at indexes 45, 90 and so
							// on, so the first piece holds 46 characters and every continuation
							// starts with a space.
							if (i % MAX_LETTER_IN_LINE == 0 && i > 0)
							{
								str += "\n ";
							}
						}
						temp += str;
					}
					else
					{
						// The pieces are joined with no separator, so the original newlines
						// between lines are lost here.
						temp += s[j];
					}
				}
				data = temp;
			}
			// A single leading space is added and trailing spaces are removed; the result always
			// ends with one newline, and doubled newlines are collapsed.
			data = " " + data.TrimEnd(' ');
			if (data[data.Length - 1] != '\n')
			{
				data += "\n";
			}

			data = data.Replace("\n\n", "\n");
			return data;
		}
		#endregion

		/// <summary>
		/// Выполнить печать квитанции
		/// </summary>
		/// <param name="cheque">Квитанция для печати</param>
		/// <returns>Статус печати</returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public PrinterStatus PrintReceipt(Terminal.Entities.Cheque cheque)
		{
			PrinterStatus status;
			string result =
				AddBlanksToReceipt(cheque.Text, Settings.VerticalIndention);
			// Indentation is applied before word wrapping, so the wrap width already includes the
			// leading blanks.
			cheque.Text = FormatTextForPrint(result);

			status = Print(cheque);

			// One printed receipt is counted for each success, including when paper is near its
			// end.
			if (status == PrinterStatus.PaperNearEnd || status == PrinterStatus.Success)
			{
				TotalStorage.Instance.StatisticsData.Store(new Statistic()
				{
					Date = DateTime.Now.ToString("yyyy-MM-dd"),
					Type = TypeStatistics.Printer,
					ValueInside = 0,
					ValueOutside = 1
				});
			}

			// When paper is out or running low, the stored printer statistics are cleared, so the
			// count starts again after the paper is changed.
			if (status == PrinterStatus.NoPaper || status == PrinterStatus.PaperNearEnd)
			{
				TotalStorage.Instance.StatisticsData.RemoveType(TypeStatistics.Printer);
			}
			return status;
		}
		/// <summary>
		/// Выполнить печать квитанции
		/// </summary>
		/// <param name="cheque">Квитанция для печати</param>
		/// <returns>Статус печати</returns>
		protected abstract PrinterStatus Print(Terminal.Entities.Cheque cheque);
		#endregion

		#region Обработка портов

		/// <summary>
		/// Получить текущий используемый порт
		/// </summary>
		/// <returns>Параметры порта</returns>
		public virtual string Port
		{
			get
			{
				switch (_currentPortType)
				{
					case PortType.Serial:
						return _serialPort == null ? string.Empty : _serialPort.PortName;
					case PortType.USB:
						return _usbPort == null ? string.Empty : _usbPort.Name;
					default:
						return string.Empty;
				}
			}
		}
		/// <summary>
		/// Очистить буферы порта
		/// </summary>
		protected void DiscardPortBuffer()
		{
			Logs.Printer.Debug("Очистка буфера порта");
			_serialPort?.DiscardInBuffer();
			_serialPort?.DiscardOutBuffer();
		}
		/// <summary>
		/// Создать открытый порт в зависимости от выбранных параметров
		/// </summary>
		/// <param name="parameters">Параметры для создания порта</param>
		protected virtual void CreateOpenedPort(SerialPortParameters parameters)
		{
			if (parameters == null)
				return;

            // An empty name or a default-constructed parameter set is rejected before any device
            // is touched.
            if (parameters == null || string.IsNullOrEmpty(parameters.PortName) || parameters.Equals(new SerialPortParameters()))
            {
                throw new ArgumentException("Неправильные параметры порта.", "parameters");
            }
            //Определяем тип используемого порта

            if (parameters.PortName.IndexOf("lp", StringComparison.InvariantCultureIgnoreCase) > 0)
            {
                //tty.usblp - принтер на usb порту (в salespoint.conf /dev/lp0)
                //ttyUSB0 - модем usb
                Logs.Printer.Info("Выбрали тип порта USB {0}", parameters.PortName);
                _currentPortType = PortType.USB;
            }
            else //если указанный порт числится (из выпадающего списка) как последовательный
            {
                Logs.Printer.Info("Выбрали тип порта COM {0}", parameters.PortName);
                _currentPortType = PortType.Serial;
            }
            switch (_currentPortType)
            {
                case PortType.Serial:
                    _serialPort = new SerialPort(
                        parameters.PortName,
                        parameters.BaudRate,
                        parameters.Parity,
                        parameters.DataBits,
                        parameters.StopBits)
                    {
                        ReadTimeout = parameters.ReadTimeout,
                        WriteTimeout = parameters.WriteTimeout,
                        Handshake = parameters.Shake,
                        RtsEnable = parameters.RtrEnable,
                        DtrEnable = parameters.DtrEnable,
                        WriteBufferSize = 4096
                    };
                    _serialPort.Open();
                    // After opening, the code waits 0.5 s and then discards anything in the
                    // buffers, so leftover bytes from the device are not read as a reply.
                    Thread.Sleep(500);
                    _serialPort.DiscardInBuffer();
                    _serialPort.DiscardOutBuffer();
                    break;
                case PortType.USB:
                    // A USB handle that is already open is closed first, followed by a 3 s wait so
                    // the device node can be reopened. Dispose only acts while _disposed is false.
                    if (_usbPort != null)
                    {
                        Dispose(true);
                        Thread.Sleep(3000);
                    }
                    _usbPort = new FileStream(parameters.PortName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    _usbPort.Flush();
                    break;
            }
			Logs.Printer.Info("Открыли порт {0}", parameters.PortName);
			// This resets the flag so that the next Dispose actually closes the port that was just
			// opened.
			_disposed = false;
		}

		/// <summary>
		/// Освободить ресурсы
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Closing runs on a separate thread with a 6 s limit, because closing a port can
			// block. When it hangs, an event is sent and the thread is aborted (on .NET 10, which
			// has no Thread.Abort, it is left to end on its own).
			var th = new Thread(new ThreadStart(() =>
			{
				try
				{
					if (!_disposed)
					{
						// Free managed objects
						if (disposing && _serialPort != null)
						{
							if (_serialPort.IsOpen)
							{
								_serialPort.Close();
								Logs.Printer.Debug("Закрыли COM порт");
							}

							_serialPort.Dispose();
							_serialPort = null;
						}
						if (disposing && _usbPort != null)
						{
							Logs.Printer.Debug("Закрыли USB порт");
							_usbPort.Dispose();
							_usbPort = null;
						}

						// Once this is set, later calls do nothing until CreateOpenedPort clears
						// the flag.
						_disposed = true;
						Thread.Sleep(500);
					}
				}
				catch (ThreadAbortException taex)
				{
					Logs.Printer.Warning("Поток освобождения порта завис. {0}", taex.Message);
				}
				catch (Exception ex)
				{
					Logs.Printer.Warning("Ошибка освобождения порта {0}", ex.Message);
				}
			}));
			try
			{
				th.IsBackground = true;
				th.Name = Thread.CurrentThread.Name + "/Printer dispose";
				th.Start();
				th.Join(6000);
				if (th.IsAlive)
				{
					ClientMQ.Instance.Send(EventCreator.POINT, EventType.EMPLOYEE_PRINTING_CANCELLED, "порт завис при закритті");
#if NETFRAMEWORK
					th.Abort();
#endif
				}
			}
			catch (Exception) { }
		}

		#endregion

		#region Подготовка квитанции к печати и разбор результатов печати
		/// <summary>
		/// Отформатировать квитанцию
		/// </summary>
		/// <param name="receipt">Квитанция</param>
		/// <returns>Отформатированная квитанция</returns>
		protected string FormatTextForPrint(string receipt)
		{
			string blanks = GetBlanks();

			string[] lines = receipt.Split('\n');

			for (int i = 0; i < lines.Length; i++)
			{
				// Only lines longer than MaxLetterInLine are wrapped, by whole words. Each
				// continuation line starts with GetBlanks() and its count starts from that indent
				// plus the first word.
				if (lines[i].Length > Settings.MaxLetterInLine)
				{
					string[] words = lines[i].Split(' ');

					string resultLine = string.Empty;
					int symbolsAmount = 0;
					foreach (string word in words)
					{
						// The +1 counts the trailing space, so a line fills only while the running
						// total stays strictly below the limit.
						symbolsAmount += word.Length + 1;

						if (symbolsAmount < Settings.MaxLetterInLine)
							resultLine += word + " ";
						else
						{
							resultLine += "\n" + blanks + word + " ";
							symbolsAmount = word.Length + 1 + blanks.Length;
						}
					}

					lines[i] = resultLine;
				}
			}
			string resulText = string.Join("\n", lines);

			// A wrap can put a newline at the very start of the text; one leading newline is
			// dropped.
			if (resulText.StartsWith("\n"))
				resulText = resulText.Substring(1);

			return resulText;
		}
		/// <summary>
		/// Отформатировать квитанцию
		/// </summary>
		/// <param name="receipt">Квитанция</param>
		/// <param name="verticalIndention">Величина вертикального отступа</param>
		/// <returns>Отформатированная квитанция</returns>
		private string AddBlanksToReceipt(string receipt, int verticalIndention)
		{
			string
				result = "";

			string
				blanks = GetBlanks();

			// The indent goes before the first line and after every newline. verticalIndention
			// then adds that many " \n" lines of feed at the end.
			receipt = blanks + receipt;

			while (receipt.IndexOf("\n", StringComparison.Ordinal) != -1)
			{
				result += receipt.Substring(0, receipt.IndexOf("\n", StringComparison.Ordinal) + 1) + blanks;
				receipt = receipt.Remove(0, receipt.IndexOf("\n", StringComparison.Ordinal) + 1);
			}

			result += receipt;

			for (int i = 0; i < verticalIndention; i++)
			{
				result += " \n";
			}

			return result;
		}

		/// <summary>
		/// Транслитерация кириллических букв
		/// </summary>
		/// <param name="original">Текст, содержащий криллицу</param>
		/// <returns>Латиница</returns>
		protected virtual string Translite(string original)
		{
			StringBuilder sb = new StringBuilder(1000);

			for (int i = 0; i < original.Length; i++)
			{
				char letter = original[i];
				switch (letter)
				{
					case 'А':
						sb.Append('A');
						break;
					case 'Б':
						sb.Append('B');
						break;
					case 'В':
						sb.Append('V');
						break;
					case 'Г':
						sb.Append('G');
						break;
					case 'Д':
						sb.Append('D');
						break;
					case 'Е':
						sb.Append("YE");
						break;
					case 'Ж':
						sb.Append("DZ");
						break;
					case 'З':
						sb.Append('Z');
						break;
					case 'И':
						sb.Append('Y');
						break;
					case 'Й':
						sb.Append('J');
						break;
					case 'К':
						sb.Append('K');
						break;
					case 'Л':
						sb.Append('L');
						break;
					case 'М':
						sb.Append('M');
						break;
					case 'Н':
						sb.Append('N');
						break;
					case 'О':
						sb.Append('O');
						break;
					case 'П':
						sb.Append('P');
						break;
					case 'Р':
						sb.Append('R');
						break;
					case 'С':
						sb.Append('S');
						break;
					case 'Т':
						sb.Append('T');
						break;
					case 'У':
						sb.Append('U');
						break;
					case 'Ф':
						sb.Append('F');
						break;
					case 'Х':
						sb.Append('H');
						break;
					case 'Ц':
						sb.Append("TS");
						break;
					case 'Ч':
						sb.Append("CH");
						break;
					case 'Ш':
						sb.Append("SH");
						break;
					case 'Щ':
						sb.Append("SCH");
						break;
					case 'Ъ':
					case 'Ь':
					case 'ъ':
					case 'ь':
						break;
					case 'Ы':
						sb.Append('Y');
						break;
					case 'Э':
						sb.Append('E');
						break;
					case 'Ю':
						sb.Append("YU");
						break;
					case 'Я':
						sb.Append("YA");
						break;
					case 'а':
						sb.Append('a');
						break;
					case 'б':
						sb.Append('b');
						break;
					case 'в':
						sb.Append('v');
						break;
					case 'г':
						sb.Append('g');
						break;
					case 'д':
						sb.Append('d');
						break;
					case 'е':
						sb.Append("ye");
						break;
					case 'ж':
						sb.Append("dz");
						break;
					case 'з':
						sb.Append('z');
						break;
					case 'и':
						sb.Append('y');
						break;
					case 'й':
						sb.Append('j');
						break;
					case 'к':
						sb.Append('k');
						break;
					case 'л':
						sb.Append('l');
						break;
					case 'м':
						sb.Append('m');
						break;
					case 'н':
						sb.Append('n');
						break;
					case 'о':
						sb.Append('o');
						break;
					case 'п':
						sb.Append('p');
						break;
					case 'р':
						sb.Append('r');
						break;
					case 'с':
						sb.Append('s');
						break;
					case 'т':
						sb.Append('t');
						break;
					case 'у':
						sb.Append('u');
						break;
					case 'ф':
						sb.Append('f');
						break;
					case 'х':
						sb.Append('h');
						break;
					case 'ц':
						sb.Append("ts");
						break;
					case 'ч':
						sb.Append("ch");
						break;
					case 'ш':
						sb.Append("sh");
						break;
					case 'щ':
						sb.Append("sch");
						break;

					case 'ы':
						sb.Append('y');
						break;
					case 'э':
						sb.Append('e');
						break;
					case 'ю':
						sb.Append("yu");
						break;
					case 'я':
						sb.Append("ya");
						break;
					default:
						sb.Append(letter);
						break;
				}
			}

			return sb.ToString();
		}
		/// <summary>
		/// Перекодировка строки
		/// </summary>
		/// <param name="original">Исходная строка</param>
		/// <returns>Изменённая строка</returns>
		protected virtual Byte[] ConvertString(string original)
		{
			// Backticks are replaced with apostrophes before encoding. Encoding 1252
			// transliterates Cyrillic, and the result is still encoded as 1251.
			original = original.Replace('`', '\'');
		    if (Settings.Encoding == 1252)
		        original = Translite(original);

			Byte[] bytes = null;
			// A setting of 0 is treated the same as 866. Every other value is sent in code page
			// 1251.
			if (Settings.Encoding == 0 || Settings.Encoding == 866)
			{
				string result = ConvertToEng(original);
				bytes = Encoding.GetEncoding(866).GetBytes(result);
			}
			else
				bytes = Encoding.GetEncoding(1251).GetBytes(original);

			return bytes;
		}
        /// <summary>
        /// Перекодировка кирилицы в латиницу
        /// </summary>
        /// <param name="text">Текст</param>
        /// <returns>Перекодированный текст</returns>
        protected string ConvertToEng(string text)
        {
			string printerName = GetPrinterName();
			// These printers get the text unchanged; all others have four characters by code
			// number replaced with Latin or Cyrillic letters before the 866 encoding.
			if (printerName == "Fujitsu FTP639_80" ||
				printerName == "Raster" ||
				printerName == "Eclipse" 
				|| printerName == "Star Micronics TUP900")
            {
                return text;
            }
            else
            {
                char[] mass = text.ToCharArray();

                for (int i = 0; i < mass.Length; i++)
                {
                    if (mass[i] == 1110 || mass[i] == 1111)
                    {
                        mass[i] = 'i';
                    }

                    if (mass[i] == 1030 || mass[i] == 1031)
                    {
                        mass[i] = 'I';
                    }

                    if (mass[i] == 1108)
                    {
                        mass[i] = 'е';
                    }

                    if (mass[i] == 1028)
                    {
                        mass[i] = 'Е';
                    }
                }
                StringBuilder sb = new StringBuilder();
                sb.Append(mass);
                return sb.ToString();
            }
        }
		#endregion
		/// <summary>
		/// Отступ
		/// </summary>
		/// <returns>Пробелы</returns>
		protected string GetBlanks()
		{
			StringBuilder blanks = new StringBuilder(Settings.BlanksCount);
			blanks.Append(' ', Settings.BlanksCount);
			return blanks.ToString();
		}

		#region Поиск принтера на порту
		/// <summary>
		/// Получить скорость текущего порта
		/// </summary>
		public int CurrentSpeed
		{
			get
			{
				switch (_currentPortType)
				{
					case PortType.Serial:
						if (_serialPort != null)
							return _serialPort.BaudRate;
						if (Settings != null)
							return _portSpeed;
						break;
				}
				return 0;
			}
		}

		/// <summary>
		/// Получить возможные скорости порта принтера при установлении соединения
		/// </summary>
		/// <returns>Возможные скорости порта для данного принтера</returns>
		public virtual int[] GetSupportPortSpeeds()
		{
			// Speeds are tried in this order during Find. For USB and lp ports only the first one
			// is tried.
			return new int[] { 9600, 19200, 38400, 115200, 57600, 33600 };
		}

		/// <summary>
		/// Reads dmesg output line by line and adds each ttyS or ttyD name, up to the next space or
		/// the line's end, as a /dev path. Names with ':' or ending in '.' are skipped, and so are
		/// names already listed.
		/// </summary>
		private static void GetPorts(object sender, System.Diagnostics.DataReceivedEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.Data) && e.Data.Contains("ttyS"))
			{
				int indexOfPortBegin = e.Data.IndexOf("ttyS");
				string fromPort = e.Data.Substring(indexOfPortBegin);
				indexOfPortBegin = fromPort.IndexOf(' ');
				if (indexOfPortBegin >= 0) fromPort = fromPort.Substring(0, indexOfPortBegin);
				if (!ports.Contains("/dev/" + fromPort) && !fromPort.Contains(":")
				    && !fromPort.EndsWith(".")) ports.Add("/dev/" + fromPort);
			}
			else if (!string.IsNullOrEmpty(e.Data) && e.Data.Contains("ttyD"))
			{
				int indexOfPortBegin = e.Data.IndexOf("ttyD");
				string fromPort = e.Data.Substring(indexOfPortBegin);
				indexOfPortBegin = fromPort.IndexOf(' ');
				if (indexOfPortBegin >= 0) fromPort = fromPort.Substring(0, indexOfPortBegin);
				if (!ports.Contains("/dev/" + fromPort) && !fromPort.Contains(":")
				    && !fromPort.EndsWith(".")) ports.Add("/dev/" + fromPort);
			}
		}

		private static List<string> ports;

		/// <summary>
		/// Поиск принтера на всех доступных портах
		/// </summary>
		/// <param name="deniedPorts">Порты, на которых принтер не ищется</param>
		/// <returns>Драйвер принтера или null</returns>
		public static Printer Find(string[] deniedPorts)
		{
			Logs.Printer.Info("Поиск принтера");

			if (Directory.Exists("/dev/usb"))
			{
				string[] usbDevs = Directory.GetFiles("/dev/usb");
				if (usbDevs.Length != 0)
					Logs.Printer.Debug("Порты для USB принтеров {0}", string.Join(", ", usbDevs));
				else Logs.Printer.Debug("Нет портов для USB принтера");
			} else Logs.Printer.Debug("Папка /dev/usb не существует");
			
			ports = SerialPortsHelper.GetAllPorts().ToList();

		    // Unless all ports are enabled, the serial names returned by the helper are dropped
		    // and replaced by the serial ports that dmesg reports. The script output gives the
		    // port to skip.
		    if (!EnableAllPorts)
		    {
		        for (int i = 0; i < ports.Count; i++)
		        {
		            if (ports[i].Contains("ttyUSB") || ports[i].Contains("ttyS") || ports[i].Contains("ttyD"))
		            {
		                ports.RemoveAt(i);
		                i--;
		            }
		        }
		        Helper.SystemCommand(
				        @"/bin/bash",
				        @"-c ""dmesg | grep tty""", 
				        null, 
				        true, 
				        false, 
				        GetPorts, 
				        out _,
				        true
		        );
                Helper.SystemCommand(@"sh", @"get_gts_port.sh", null, true, false, GetGT, out _, true);

            }
			// Получаем все доступные драйвера
			IEnumerable<Type> query = from x in
				Assembly.GetAssembly(typeof(Printer)).GetTypes()
						  where
							  (x.BaseType == typeof(Printer) && !x.IsAbstract)
						  select x;

			List<Type> drivers = query.ToList();

			//Драйвер для принтера клиента
			for (int i = 0; i < drivers.Count; i++)
			{
				// StandardPrinter is removed from the search, because it is not tied to a port.
				if (drivers[i].Name == "StandardPrinter")
					drivers.RemoveAt(i);
			}

			for (int i = 0; i < deniedPorts.Length; i++)
				if (!String.IsNullOrEmpty(deniedPorts[i]))
					ports.Remove(deniedPorts[i]);

			// If the deny list removed everything, the full port list is used again, with ttyUSB
			// entries and /dev/ttyD and /dev/ttyS names longer than 10 characters taken out.
			if (ports.Count == 0)
			{
				ports.AddRange(SerialPortsHelper.GetAllPorts());
				for (int i = 0; i < ports.Count; i++)
				{
					if (ports[i].Contains("ttyUSB") || ports[i].Length > 10 && (
					        ports[i].Substring(0, 9) == "/dev/ttyD"
					        || ports[i].Substring(0, 9) == "/dev/ttyS"))
					{
						ports.RemoveAt(i);
						i--;
					}
				}
			}

			// lp0 and then lp1 are moved to the end, so serial ports are tried first.
			if (ports.Contains("/dev/lp0"))
			{
				ports.Remove("/dev/lp0");
				ports.Add("/dev/lp0");
			}

			if (ports.Contains("/dev/lp1"))
			{
				ports.Remove("/dev/lp1");
				ports.Add("/dev/lp1");
			}


		    OnChangeIteration?.Invoke(TypeAction.Iteration, ports.ToArray());
            OnChangeIteration?.Invoke(TypeAction.DriverIteration, drivers.Select(d => d.Name).ToArray());

		    // A 1 s pause after the lists are announced to the interface, before probing starts.
		    Thread.Sleep(1000);
            #region Цикл поиска
		    if (string.IsNullOrEmpty(AssumedPrinter))
		    {
                // The byte counters limit the search to 255 ports, drivers and speeds.
                for (byte j = 0; j < ports.Count; j++)
                {
                    OnChangeIteration?.Invoke(TypeAction.PortIteration, j);
                    // Порт занят сенсорным экраном - пропускаем
                    if (ports[j] == _general_touch_port)
                    {
                        continue;
                    }
                    for (byte i = 0; i < drivers.Count; i++)
                    {
                        // This instance exists only to read the speed list. Each speed then gets a
                        // fresh instance, because a failed Init disposes it.
                        Printer tmp = (Printer)Activator.CreateInstance(drivers[i]);

                        OnChangeIteration?.Invoke(TypeAction.DriverChange, i);

                        int[] speeds = tmp.GetSupportPortSpeeds();
                        tmp.Dispose();

                        OnChangeIteration?.Invoke(TypeAction.SpeedChange, speeds);

                        for (byte p = 0; p < speeds.Length; p++)
                        {
                            tmp = (Printer)Activator.CreateInstance(drivers[i]);
                            OnChangeIteration?.Invoke(TypeAction.ProgressNext, string.Format("Порт - {0}, Принтер - {1}, Скорость порта - {2}", ports[j], tmp.GetPrinterName(), speeds[p].ToString()));
                            OnChangeIteration?.Invoke(TypeAction.SpeedIteration, p);
                            Logs.Printer.Info("Попытка определить принтер {0} на порту {1} скорость {2}", tmp.GetPrinterName(), ports[j], speeds[p]);
                            try
                            {
                                var status = tmp.Init(ports[j], FontSize.Font9x17, speeds[p]);
                                // Any status other than these three errors, including paper
                                // warnings, counts as the printer being found.
                                if (status != PrinterStatus.NoHardware
                                    && status != PrinterStatus.InitError
                                    && status != PrinterStatus.UnexpectedError)
                                {
                                    Logs.Printer.Info("Найден принтер {0} на порту {1}", tmp.GetPrinterName(), ports[j]);
                                    OnChangeIteration?.Invoke(TypeAction.ProgressNext, string.Format("Найден принтер {0} на порту {1}", tmp.GetPrinterName(), ports[j]));

                                    return tmp;
                                }
                            }
                            catch (NotSupportedException ex)
                            {
                                Logs.Printer.Warning("Неудача определить принтер {0} на порту {1} скорость {2} - {3} ", drivers[i].Name, ports[j], speeds[p], ex.Message);
                                try
                                {
                                    tmp.Dispose();
                                }
                                catch
                                {
                                }
                                // An exception ends the speed loop for this driver and moves on to
                                // the next driver.
                                break;
                            }
                            catch (Exception ex)
                            {
                                Logs.Printer.Warning("Неудача определить принтер {0} на порту {1} скорость {2} - {3} ", drivers[i].Name, ports[j], speeds[p], ex.Message);
                                try
                                {
                                    tmp.Dispose();
                                }
                                catch
                                {
                                }
                                break;
                            }
                            try
                            {
                                tmp.Dispose();
                            }
                            catch
                            {
                            }
                            //Для USB и lp портов скорость не перебираем
                            if (ports[j].Contains("lp") || ports[j].Contains("USB"))
                            {
                                break;
                            }
                        }
                    }
                }
		    }
		    else
		    {
                // With AssumedPrinter set, only the driver type whose name matches is tried, on
                // every port.
                for (byte i = 0; i < drivers.Count; i++)
                {
                    if (drivers[i].Name != AssumedPrinter)
                        continue;

                    OnChangeIteration?.Invoke(TypeAction.DriverChange, i);
		            Printer tmp = (Printer) Activator.CreateInstance(drivers[i]);
		            int[] speeds = tmp.GetSupportPortSpeeds();
		            tmp.Dispose();

		            for (byte j = 0; j < ports.Count; j++)
		            {
		                OnChangeIteration?.Invoke(TypeAction.PortIteration, j);
		                OnChangeIteration?.Invoke(TypeAction.SpeedChange, speeds);

                        // Порт занят сенсорным экраном - пропускаем
                        if (ports[j] == _general_touch_port)
		                {
		                    continue;
		                }

                        for (byte p = 0; p < speeds.Length; p++)
                        {
                            tmp = (Printer)Activator.CreateInstance(drivers[i]);
                            OnChangeIteration?.Invoke(TypeAction.ProgressNext, string.Format("Порт - {0}, Принтер - {1}, Скорость порта - {2}", ports[j], tmp.GetPrinterName(), speeds[p].ToString()));
                            OnChangeIteration?.Invoke(TypeAction.SpeedIteration, p);
                            Logs.Printer.Info("Попытка определить принтер {0} на порту {1} скорость {2}", tmp.GetPrinterName(), ports[j], speeds[p]);
                            try
                            {
                                var status = tmp.Init(ports[j], FontSize.Font9x17, speeds[p]);
                                if (status != PrinterStatus.NoHardware
                                    && status != PrinterStatus.InitError
                                    && status != PrinterStatus.UnexpectedError)
                                {
                                    Logs.Printer.Info("Найден принтер {0} на порту {1}", tmp.GetPrinterName(), ports[j]);
                                    OnChangeIteration?.Invoke(TypeAction.ProgressNext, string.Format("Найден принтер {0} на порту {1}", tmp.GetPrinterName(), ports[j]));

                                    return tmp;
                                }
                            }
                            catch (NotSupportedException ex)
                            {
                                Logs.Printer.Warning("Неудача определить принтер {0} на порту {1} скорость {2} - {3} ", drivers[i].Name, ports[j], speeds[p], ex.Message);
                                try
                                {
                                    tmp.Dispose();
                                }
                                catch
                                {
                                }
                                break;
                            }
                            catch (Exception ex)
                            {
                                Logs.Printer.Warning("Неудача определить принтер {0} на порту {1} скорость {2} - {3} ", drivers[i].Name, ports[j], speeds[p], ex.Message);
                                try
                                {
                                    tmp.Dispose();
                                }
                                catch
                                {
                                }
                                break;
                            }
                            try
                            {
                                tmp.Dispose();
                            }
                            catch
                            {
                            }
                            //Для USB и lp портов скорость не перебираем
                            if (ports[j].Contains("lp") || ports[j].Contains("USB"))
                            {
                                break;
                            }
                        }
		            }
		        }
		    }


		    #endregion
			Logs.Printer.Error("Принтер не найден ни на одном порту");
            OnChangeIteration?.Invoke(TypeAction.ProgressNext, "Принтер не найден ни на одном порту");
		    // Reaching this point means no driver answered on any port, so the search ends with an
		    // exception instead of returning null.
		    throw new DriveNotFoundException("Принтер не найдено");
		}

		/// <summary>
		/// Keeps the last non-empty line from the script; Find skips that port.
		/// </summary>
		private static void GetGT(object sender, System.Diagnostics.DataReceivedEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.Data))
				_general_touch_port = e.Data;
		}

		#endregion


		/// <summary>
		/// Вывести текст как графический
		/// </summary>
		/// <param name="text">Текст</param>
		/// <param name="image">Картинка</param>
		/// <param name="bottomMargin">Отступ снизу в пикселях</param>
		/// <returns></returns>
		protected System.Drawing.Bitmap PrintTextToBmp(string text, Bitmap image = null, int bottomMargin = 1)
		{
			// The bitmap width must be a multiple of 8 so that each row packs into whole bytes.
			if (DotsPerLine % 8 > 0)
			    throw new ArgumentException("<width> must be aliquot to 8");

			List<string> lines = new List<string>();
			string[] arl = text.Split(new char[] { '\n' });
			bool hasImages = false;

			for (short i = 0; i < arl.Length; i++)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(arl[i]);

				if (image != null && arl[i].Contains("<IMAGE>")) hasImages = true;

				float width = _graphics.MeasureString(sb.ToString(), _font).Width;
				if (width > (DotsPerLine - 4))
				{
					// Estimates the break point by assuming characters of even width. For example,
					// 60 characters measuring 600 px against 572 usable px split at 57. The second
					// half is not measured again, so it can still be wider than the line.
					int indSplit = (int)(sb.ToString().Length * (DotsPerLine - 4) / width);
				    string firstPart = sb.ToString().Substring(0, indSplit);
				    string secondPart = sb.ToString().Substring(indSplit);
                    lines.Add(firstPart);
					lines.Add(secondPart);
				}
				else
					lines.Add(sb.ToString());
			}

			// Room for the image is reserved only when an image was passed and at least one line
			// holds the <IMAGE> marker.
			int imgheight = image != null && hasImages != false ? image.Height : 0;

			Bitmap bmp = null;

			try
			{
				// The height is the line count times the per-line height set in UpdateSettings,
				// plus the image and the bottom margin. Until UpdateSettings has run with graphic
				// mode, _characterHeight is 0.
				bmp = new System.Drawing.Bitmap(DotsPerLine, (int)(lines.Count * _characterHeight) + imgheight + bottomMargin);
				System.Drawing.Graphics g = Graphics.FromImage(bmp);

				#region Create a rectangle filled with white color
				g.FillRectangle(new System.Drawing.SolidBrush(Color.White), 0, 0, bmp.Width, bmp.Height);
				#endregion
				// The first line starts 5 px down, but this offset is not included in the bitmap
				// height, so the last line can extend past the bottom.
				float distance = 5;

				#region Add data to each line
				for (int i = 0; i < lines.Count; i++)
				{
					// Marker lines are never drawn as text; without an image they simply take up
					// no space.
					if (lines[i].Contains("<IMAGE>"))
					{
						if (hasImages)
						{
							g.DrawImage(image, (float)(((DotsPerLine - image.Width) / 2) + _offsetX), distance);
						    distance += image.Height;
						}
					}
					else
					{
						g.DrawString(lines[i], _font, new SolidBrush(Color.Black), _offsetX, distance);
					    distance += _characterHeight;
					}
				}
				#endregion

				g.Dispose();
			}
			catch (Exception ex)
			{
				Logs.Printer.Error(ex.ToString());
				bmp?.Dispose();
				bmp = null;
			}
			return bmp;
		}

		/// <summary>
		/// Печатает графическое изображение построчно, оптимально для чековых принтеров
		/// </summary>
		/// <param name="bmp">Граф. изображение: ширина м.б. не кратной 8</param>
		protected void PrintImageToPaperByGamWay(Bitmap bmp)
		{
			List<Byte> bb = GetBytesFromBitmap(bmp);

			Logs.Printer.Debug("створили бітову карту");

			int imgHeight = bmp.Height;
			int bwidth = bmp.Width;
			// This must match the packing in GetBytesFromBitmap, because every row is cut from the
			// flat list at offset i * bytesPerRow.
			int bytesPerRow = (bwidth + 7) / 8;

			try
			{
				WritePort(VKP80.Commands.ClearBuffer);
				WritePort(new byte[] { 0x1b, 0x2a, 0x72, 0x30, 0x44}); // режим растровой печати с сжатием
				WritePort(new byte[] { 0x1b, 0x2a, 0x6f, 0x31, 0x51 }); // cut paper on page end
				WritePort(new byte[] { 0x1b, 0x2a, 0x74, 0x32, 0x30, 0x30, 0x52 }); // dpi 200
				WritePort(new byte[] { 0x1d, 0x65, 0x05 }); // reduction
				
				List<byte> cmd = new List<byte>();

				cmd.Add(0x1b);
				cmd.Add(0x26);
				cmd.Add(0x6c);
				// Height and row length go out as ASCII decimal digits, not raw bytes. A height of
				// 312 is sent as the three bytes '3','1','2' and then the terminator byte.
				cmd.AddRange(System.Text.Encoding.ASCII.GetBytes(imgHeight.ToString()));
				cmd.Add(0x50); //paper length
				WritePort(cmd.ToArray());

				WritePort(new byte[] { 0x1b, 0x26, 0x6b, 0x34, 0x57 }); // раскладка для европы 0x31 
				WritePort(new byte[] { 0x1b, 0x2a, 0x70, 0x30, 0x59 }); // двойная ширина
				WritePort(new byte[] { 0x1b, 0x2a, 0x70, 0x30, 0x58 }); // двойная высота
				WritePort(cmd.ToArray());

				WritePort(new byte[] { 0x1b, 0x2a, 0x62, 0x30, 0x4d });
				
				// Logging is switched off for the per-row writes so that every raster line is not
				// logged in hex; the finally block turns it back on even if a write throws.
				DontWriteLog = true;
				
				for (int i = 0; i < imgHeight; ++i)
				{
					cmd.Clear();
					cmd.Add(0x1b); // esc
					cmd.Add(0x2a);
					cmd.Add(0x62);
					cmd.AddRange(System.Text.Encoding.ASCII.GetBytes(bytesPerRow.ToString()));
					cmd.Add(0x57);
					cmd.AddRange(bb.GetRange(i * bytesPerRow, bytesPerRow).ToArray());

					WritePort(cmd.ToArray());
				}
				
				DontWriteLog = false;
				Logs.Printer.Debug("загнали в принтер дані квитанції");
				
				WritePort(new byte[] { 0x1b, 0x2a, 0x62, 0x30, 0x4d });
				WritePort(new byte[] { 0x1b, 0x2a, 0x72, 0x42 });
				WritePort(new byte[] { 0x0, 0x0});
				WritePort(new byte[] { 0x1B, 0x69 }); // cut

				WritePort(new byte[] { 0x1d, 0x65, 0x03, 0x00 }); // reduction
				WritePort(new byte[] { 0x1d, 0x65, 0x08, 0x07 });
			}
			finally
			{
				DontWriteLog = false;
			}
		}

		/// <summary>
		/// Packs each bitmap row into bytes, most significant bit first, with 1 meaning a printed
		/// dot; a row whose width is not a multiple of 8 is padded with zero bits, so every row
		/// takes (Width + 7) / 8 bytes. For example, a 203-pixel row gives 25 full bytes plus one
		/// padded byte, 26 in total.
		/// </summary>
		protected static List<byte> GetBytesFromBitmap(Bitmap bmp)
		{
			List<byte> bList = new List<byte>();

			for (int y = 0; y < bmp.Height; y++)
			{
				Byte newByte = 0x00;
				Byte newBit = 0x00;
				for (int x = 0; x < bmp.Width; x++)
				{
					// A pixel counts as dark when the absolute value of its ARGB integer exceeds
					// 500. Opaque white is 0xFFFFFFFF, which is -1 as an int, so it stays blank,
					// while opaque black, 0xFF000000, has a large absolute value and sets the bit.
					if (Math.Abs(bmp.GetPixel(x, y).ToArgb()) > 500)
					{//set a black pixel
						newByte |= (byte)(1 << (7 - newBit));
					}
					newBit++;
					
					if (newBit == 8)
					{//save dot 8
						bList.Add(newByte);
						newByte = 0x00;
						newBit = 0x00;
					}
				}
				// A partial last byte is written out here; without it the per-row byte count would
				// drift away from bytesPerRow and the row offsets used for printing would shift.
				if (newBit != 0)
					bList.Add(newByte);
			}

			return bList;
		}


        protected byte[] ReadPort()
        {
            try
            {
                byte[] buffer = new byte[4096];

                var length = 0;
                switch (_currentPortType)
                {
                    case PortType.Serial:
                        length = _serialPort.Read(buffer, 0, buffer.Length);
                        break;

                    case PortType.USB:
                        // A null USB handle returns an empty array instead of throwing.
                        if (_usbPort == null)
                            return new byte[] { };
                        // The USB read runs on its own thread with a 5 s limit, because a read
                        // from the device file can block indefinitely.
                        var th = new Thread(new ThreadStart(() =>
                        {
                            try
                            {
                                length = _usbPort.Read(buffer, 0, buffer.Length);
                                if (length > 512)
                                    Logs.Printer.Warning("Считано " + length + " байтов");
                            }
                            catch (IOException ioex)
                            {
                                Logs.Printer.Warning(
                                      "Ошибка чтения порта принтера: {0}", ioex.Message);
                                if (ioex.Message.Contains("Invalid handle to path") && _usbPort != null && File.Exists(_usbPort.Name)) OnInvalidHandle?.Invoke();
                            }
                            catch (ObjectDisposedException ode)
                            {
                                Logs.Printer.Warning(
                                                       "Ошибка чтения порта принтера: {0}. Порт был закрыт ранее", ode.Message);
                            }
                            catch (NullReferenceException nullex)
                            {
                                Logs.Printer.Warning("Порт - NULL: {0}", nullex.Message);
                            }
                            catch (Exception e)
                            {
                                Logs.Printer.Warning("Ошибка чтения порта принтера: " + e);
                            }
                        }));
                        th.IsBackground = true;
                        th.Name = Thread.CurrentThread.Name + "/t_168";
                        th.Start();
                        th.Join(5000);
                        if (th.IsAlive)
                        {
#if NETFRAMEWORK
                            th.Abort();
#endif
                            Logs.Printer.Warning("Порт завис при зчитуванні");
                        }

                        // Reads of more than 512 bytes are logged above and then discarded.
                        if (length == 0 || length > 512)
                            return new byte[] { };
                        break;
                }

                var tmp = new byte[length];
                Array.Copy(buffer, tmp, length);
                Logs.Printer.Debug("<- {0}: {1}", Port, length > 0 ? tmp.ToHexString(0, 0) : "NULL");

                return tmp;
            }
            catch (Exception ex)
            {
                Logs.Printer.Debug(
                    $"Ошибка при чтении из порта {ex}");
            }
            return new byte[] { };
        }

        /// <summary>
        /// Запись в порт
        /// </summary>
        /// <param name="msg">Данные</param>
        protected void WritePort(Byte[] msg)
		{
			// A serial write runs synchronously with the port's WriteTimeout. A USB write is flushed
			// to the device on a thread limited to 5 s, and a hung write is aborted (on .NET 10 left
			// to end on its own); a failed or hung USB write is logged and thrown, as a serial one is.
			switch (_currentPortType)
			{
				case PortType.Serial:
					_serialPort.Write(msg, 0, msg.Length);
					break;
				case PortType.USB:
					Exception error = null;
					var th = new Thread(new ThreadStart(() =>
					{
						try
						{
							_usbPort.Write(msg, 0, msg.Length);
							_usbPort.Flush();
						}
						catch (ThreadAbortException) { }
						catch (Exception e)
						{
							Logs.Printer.Warning(e.ToString());
							error = e;
						}
					}))
					{
						IsBackground = true
					};
					th.Start();
					th.Join(5000);
					if (th.IsAlive)
					{
#if NETFRAMEWORK
						th.Abort();
#endif
						Logs.Printer.Warning(
							"Порт завис при спробі записати команду [" + msg.ToHexString(0, 200) + "]");
						throw new TimeoutException("Порт завис при спробі записати команду");
					}
					if (error != null)
						throw error;
					break;
			}
			if (!DontWriteLog)
				Logs.Printer.Debug("{0} -> {1}", Port, msg.ToHexString(0, 200));
		}

	}
}
