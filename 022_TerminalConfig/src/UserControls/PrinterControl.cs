/*
 * A settings page for a receipt printer. It lists printer protocols found by reflection, plus
 * serial ports, speeds and code pages, and lets the user initialise, test-print, search for and
 * save a printer. Two pieces of state are shared by every handler: _printerSettings, which
 * ApplyPrintSettings fills from the controls before any printer receives it, and
 * Equipment.Instance.Printer, which is disposed before a new instance replaces it. Initialize and
 * FillSettings load stored values into the controls, while SaveSettings checks them against the
 * CUPS printer list and stores them. Printer classes are always resolved by the name pattern
 * "Terminal.Providers.Hardware.Printer.{Name}.{Name}".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using Terminal.Entities;
using Terminal.Engine;
using Terminal.Providers;
using Terminal.Providers.Hardware;
using Terminal.Providers.Hardware.Printer;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Button = System.Windows.Forms.Button;

namespace Terminal.Config.UserControls
{
  public partial class PrinterControl : UserControl
  {
    /// <summary>
    /// Stays null until Initialize loads stored settings or FillSettings assigns them.
    /// ApplyPrintSettings, SaveSettings and the graphic settings dialog create an empty instance
    /// when it is still null.
    /// </summary>
    private PrinterSettings _printerSettings;

    public PrinterControl()
    {
      this.InitializeComponent();

      #region Check and add all printers into drop down list

      // Keeps non-abstract classes whose parent or grandparent is Printer, sorted by name. A class
      // three levels below Printer is not listed.
      var printers = Assembly.GetAssembly(typeof(Terminal.Providers.Hardware.Printer.Printer)).GetTypes().Where(
          x => (x.BaseType == typeof(Terminal.Providers.Hardware.Printer.Printer) || x.BaseType != null && x.BaseType.BaseType == typeof(Terminal.Providers.Hardware.Printer.Printer)) && !x.IsAbstract)
          .OrderBy(x => x.Name);

      foreach (var printer in printers.ToArray())
      {
        // The driver printer is chosen with cbUseDriver instead. It is saved under this name and
        // mapped back to the checkbox on load.
        if (printer.Name == "StandardPrinter") continue;
        listBoxProtocol.Items.Add(printer.Name);
      }

      // Stored as strings. Init and SaveSettings turn them back into numbers with Convert.ToInt32,
      // for example "115200" becomes 115200.
      listBoxSpeed.Items.AddRange(new string[] { "9600", "19200", "33600", "38400", "57600", "115200"  });


      GetPorts();

      #endregion
    }

    /// <summary>
    /// One handler serves cbUseDriver, cbForcePrint and rbTextMode and branches on the sender.
    /// rbGraphicMode is in the same group, so switching modes raises rbTextMode's event either way.
    /// </summary>
    private void CheckBox_Changed(object sender, EventArgs e)
    {
      if (sender == this.cbUseDriver)
      {
        // Uses the protocol's width from Commons.DictPrintWidth only while printing without the
        // driver. Checking the driver box, or choosing a protocol with no entry in the table,
        // gives 40.
        if (!cbUseDriver.Checked && listBoxProtocol.SelectedItem != null && Commons.DictPrintWidth.ContainsKey(listBoxProtocol.SelectedItem.ToString()))
        {
          spinCharsPerLine.Value = Commons.DictPrintWidth[listBoxProtocol.SelectedItem.ToString()];
        }
        else
        {
          spinCharsPerLine.Value = 40;
        }
        this.butInit.Enabled = !this.cbForcePrint.Checked && !this.cbUseDriver.Checked;
        // The Settings button opens the graphic print dialog or the system printer tool. It is
        // therefore shown only for graphic mode or driver mode.
        this.butSettings.Visible = !this.rbTextMode.Checked || this.cbUseDriver.Checked;
      }
      else if (sender == this.rbTextMode)
      {
        this.butSettings.Visible = !this.rbTextMode.Checked || this.cbUseDriver.Checked;
      }
      else if (sender == this.cbForcePrint)
      {
        // Init needs a port, a speed and a protocol, and is unavailable in force-print and driver
        // modes, which create their printer at print time.
        if (this.listBoxPort.SelectedIndex >= 0 && this.listBoxSpeed.SelectedIndex >= 0 && this.listBoxProtocol.SelectedIndex >= 0 && !this.cbForcePrint.Checked && !this.cbUseDriver.Checked)
          this.butInit.Enabled = true;
        else
          this.butInit.Enabled = false;
      }
    }

    /// <summary>
    /// Requires a selected protocol; the only caller checks SelectedIndex first. Shows the
    /// text/graphic selector and the Settings button depending on the modes the protocol's class
    /// supports.
    /// </summary>
    private void CheckTwoPrintModesSupport()
    {
      var protocol = this.listBoxProtocol.SelectedItem.ToString();
      // A printer of this protocol already in Equipment (one found or initialised) is kept. Any
      // other is disposed before the probe instance replaces it in Equipment, so only one
      // instance holds the port.
      var kept = Equipment.Instance.Printer?.GetType().Name == protocol;
      if (!kept) Equipment.Instance.Printer?.Dispose();
      var printerType = Assembly.GetAssembly(typeof(Terminal.Providers.Hardware.Printer.Printer)).GetType("Terminal.Providers.Hardware.Printer." + protocol + "." + protocol);
      if (printerType == null)
        return;
      // A new instance needs a public parameterless constructor and is installed without Init
      // being called on it.
      Printer printer = kept ? Equipment.Instance.Printer : (Terminal.Providers.Hardware.Printer.Printer)Activator.CreateInstance(printerType);

      // HasFlag with both bits is true only when the printer supports both modes. A Text-only
      // printer hides the selector.
      this.groupBox3.Visible = printer.SupportedPrintModes.HasFlag(PrintMode.Text | PrintMode.Graphic);
      // A Graphic-only printer always gets the Settings button, because graphic settings are its
      // only choice.
      this.butSettings.Visible = (this.groupBox3.Visible && this.rbGraphicMode.Checked) || this.cbUseDriver.Checked || printer.SupportedPrintModes == PrintMode.Graphic;

      Equipment.Instance.Printer = printer;
    }

    /// <summary>
    /// Reads storage only while no protocol is selected and driver mode is off, so later calls just
    /// refresh the port list and keep the user's current choices.
    /// </summary>
    public void Initialize()
    {
      this.butInit.Enabled = listBoxProtocol.SelectedIndex >= 0 && !cbForcePrint.Checked;

      if (listBoxProtocol.SelectedIndex >= 0 || cbUseDriver.Checked)
      {
        GetPorts();
        return;
      }

      _printerSettings = null;
      try
      {
        // A missing entry raises ObjectNotFoundException, which leads to the older storage type
        // being tried.
        _printerSettings = TotalStorage.Instance.SettingsData.Load<PrinterSettings>();
      }
      catch (ObjectNotFoundException)
      {
        try
        {
          // Settings found in the older type are converted and stored back in the new form, so the
          // next Load finds them directly.
          _printerSettings = PrinterSettings.MigrateToNewType(TotalStorage.Instance.SettingsData.Load<PrinterSettingsForStorage>());
          var printerType = Assembly.GetAssembly(typeof(Terminal.Providers.Hardware.Printer.Printer)).GetType("Terminal.Providers.Hardware.Printer." + _printerSettings.Name + "." + _printerSettings.Name);
          if (printerType == null)
            Logs.Printer.Error($"Тип принтера {_printerSettings.Name} не определился");
          else
          {
            Printer printer = (Terminal.Providers.Hardware.Printer.Printer)Activator.CreateInstance(printerType);
            // A printer supporting Text|Graphic gets Text; one supporting only Graphic gets
            // Graphic.
            _printerSettings.PrintSettings.PrintMode = printer.SupportedPrintModes.HasFlag(PrintMode.Text | PrintMode.Graphic) ? PrintMode.Text : printer.SupportedPrintModes;
            TotalStorage.Instance.SettingsData.Store(_printerSettings);
          }
        }
        catch (ObjectNotFoundException) { }
      }

      // Stays null when neither stored type exists. The controls then keep their designer
      // defaults, for example 40 characters per line.
      if (_printerSettings != null)
      {
        // Only 866, 1251 and 1252 are in the list. A stored 0 or any other value leaves nothing
        // selected.
        if(_printerSettings.PrintSettings.Encoding > 0 && this.listBoxCodePage.Items.Contains(_printerSettings.PrintSettings.Encoding.ToString()))
          this.listBoxCodePage.SelectedItem = _printerSettings.PrintSettings.Encoding.ToString();
        if (_printerSettings.PrintSettings.BlanksCount > 0)
          this.spinOffsetText.Value = _printerSettings.PrintSettings.BlanksCount;
        this.cbForcePrint.Checked = _printerSettings.PrintSettings.PrintWithoutAllowing;
        if (_printerSettings.PrintSettings.VerticalIndention > 0)
          this.spinEmptyLines.Value = _printerSettings.PrintSettings.VerticalIndention;
        // Checking the driver box raises CheckBox_Changed, which resets the line width to 40 until
        // the stored width is applied below.
        if (_printerSettings.Name == "StandardPrinter")
        {
          this.cbUseDriver.Checked = true;
          this.butSettings.Visible = true;
        }
        else
        {
          // Selecting the protocol raises OnChangeProtocol, which probes the class's print modes
          // and installs an instance in Equipment.
          if (!string.IsNullOrEmpty(_printerSettings.Name) && this.listBoxProtocol.Items.Contains(_printerSettings.Name))
            this.listBoxProtocol.SelectedItem = _printerSettings.Name;
          // The port list was filled by the constructor. A port missing from it is not selected.
          if (!string.IsNullOrEmpty(_printerSettings.Port) && this.listBoxPort.Items.Contains(_printerSettings.Port))
            this.listBoxPort.SelectedItem = _printerSettings.Port;
          if (_printerSettings.SpeedPort > 0)
            this.listBoxSpeed.SelectedItem = _printerSettings.SpeedPort.ToString();
        }
        // Set after the driver flag and the protocol, whose change handlers reset the line width.
        if (_printerSettings.PrintSettings.MaxLetterInLine > 0)
          this.spinCharsPerLine.Value = _printerSettings.PrintSettings.MaxLetterInLine;
      }
      GetPorts();
    }

    /// <summary>
    /// Rebuilds the port list while keeping the user's selection. Reselecting changes the index
    /// from none, so OnChangeData runs again, including its /dev/lp warning.
    /// </summary>
    private void GetPorts()
    {
      string portName = null;
      if (listBoxPort.SelectedItem != null)
      {
        portName = listBoxPort.SelectedItem.ToString();
      }

      listBoxPort.Items.Clear();

      foreach (string port in SerialPortsHelper.GetAllPorts())
      {
        // Skips "/dev/ttyS" names longer than 10 characters. "/dev/ttyS0" has 10 and is kept,
        // while "/dev/ttyS12" has 11 and is dropped. The length test also makes Substring(0, 9)
        // safe.
        if (port.Length > 10 && port.Substring(0, 9) == "/dev/ttyS")
        {
          continue;
        }

        listBoxPort.Items.Add(port);
      }

      if (!string.IsNullOrEmpty(portName))
      {
        try
        {
          listBoxPort.SelectedItem = portName;
        }
        catch (Exception exc)
        {
          // A failed reselection is only logged, and the port list stays without a selection.
          Logs.Main.Warning("ERROR {0} Change port {1}", exc.Message, portName);
        }
      }
    }

    /// <summary>
    /// Runs for both the port and the speed list. Choosing a /dev/lp port first needs a Yes in the
    /// warning dialog.
    /// </summary>
    private void OnChangeData(object sender, EventArgs e)
    {
      if (sender == this.listBoxPort)
        if (listBoxPort.SelectedIndex > -1 && listBoxPort.SelectedItem.ToString().StartsWith("/dev/lp"))
        {
          if (MessageBox.Show("Для начала убедитесь, что к данному порту действительно что-то подключено.\n" +
                              "Иначе при обращении к выбраному порту конфигуратор будет зависать.\n" +
                              "Выбрав данный порт вы берете на себя ответственность за свое действие.\n" +
                              "Вы согласны взять на себя ответственность?", "ПРЕДУПРЕЖДЕНИЕ О ВОЗМОЖНЫХ ПРОБЛЕМАХ", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning) ==
              DialogResult.Yes)
          {
            Logs.Main.Info("Клиент на свой страх и риск выбрал LPT порт");
            // On Yes this returns before the Init button is recalculated.
            return;
          }
          else
          {
            // Clearing the selection raises this handler again with index -1, and that run
            // disables Init.
            this.listBoxPort.SelectedIndex = -1;
          }
        }

      if (this.listBoxPort.SelectedIndex >= 0 && this.listBoxSpeed.SelectedIndex >= 0 && this.listBoxProtocol.SelectedIndex >= 0 && !this.cbForcePrint.Checked && !this.cbUseDriver.Checked)
        this.butInit.Enabled = true;
      else
        this.butInit.Enabled = false;
    }

    /// <summary>
    /// Recomputes the Init button, resets the line width for the new protocol, then probes its
    /// print modes.
    /// </summary>
    private void OnChangeProtocol(object sender, EventArgs e)
    {
      if (this.listBoxPort.SelectedIndex >= 0 && this.listBoxSpeed.SelectedIndex >= 0 && this.listBoxProtocol.SelectedIndex >= 0 && !this.cbForcePrint.Checked && !this.cbUseDriver.Checked)
        this.butInit.Enabled = true;
      else
        this.butInit.Enabled = false;

      if (this.listBoxProtocol.SelectedItem != null && Commons.DictPrintWidth.ContainsKey(this.listBoxProtocol.SelectedItem.ToString()))
      {
        this.spinCharsPerLine.Value = Commons.DictPrintWidth[this.listBoxProtocol.SelectedItem.ToString()];
      }
      else
      {
        this.spinCharsPerLine.Value = 40;
      }

      // Without a protocol there is no mode probe, so Settings is shown only for driver mode.
      if(listBoxProtocol.SelectedIndex >= 0)
        CheckTwoPrintModesSupport();
      else
        this.butSettings.Visible = this.cbUseDriver.Checked;
    }

    /// <summary>
    /// Dispatches on the button's Name, which must match the names given in the designer.
    /// </summary>
    private void Button_Click(object sender, EventArgs e)
    {
      Button button = sender as Button;
      Printer printer;

      switch (button.Name)
      {
        case "butSearchByName":
          {
            if (this.listBoxProtocol.SelectedIndex == -1)
            {
              labelState.Text = "Выберите в списке принтер";
              return;
            }

            // These static values are set before the search starts. checkBox1 widens the search to
            // all ports.
            Printer.AssumedPrinter = listBoxProtocol.SelectedItem.ToString();
            Printer.EnableAllPorts = checkBox1.Checked;
            this.FindPrinter();
            break;
          }
        case "butPrint":
          {
            // Driver mode always uses the StandardPrinter class. Its Init receives fixed values
            // ("com1", 9600) no matter what the lists show.
            if (cbUseDriver.Checked)
            {
              Equipment.Instance.Printer?.Dispose();

              var standardPrinterType = Assembly.GetAssembly(typeof(Printer)).GetType("Terminal.Providers.Hardware.Printer.StandardPrinter.StandardPrinter");
              if (standardPrinterType == null)
              {
                Logs.Printer.Error("Тип CUPS принтера не определился");
                return;
              }

              printer = (Terminal.Providers.Hardware.Printer.Printer)Activator.CreateInstance(standardPrinterType);
              printer.Init("com1", FontSize.Standard, 9600);

              // Makes sure _printerSettings exists and holds the current control values before the
              // printer receives them.
              ApplyPrintSettings();
              this._printerSettings.PrintSettings.BlanksCount = this.spinOffsetText.Value;
              this._printerSettings.PrintSettings.VerticalIndention = this.spinEmptyLines.Value;
              this._printerSettings.PrintSettings.MaxLetterInLine = this.spinCharsPerLine.Value;

              printer.UpdateSettings(_printerSettings.PrintSettings);

              // The new printer is put into Equipment before Print is called on Equipment.
              Equipment.Instance.Printer = printer;
              Equipment.Instance.Print();
              break;
            }

            // Force-print mode creates and initialises a fresh printer on every print, because
            // there is no earlier Init step to reuse. The previous one is disposed first, so it
            // does not keep the port.
            if (this.cbForcePrint.Checked)
            {
              // Force mode needs all three selections, because it opens the printer itself here.
              if (this.listBoxProtocol.SelectedIndex == -1 || this.listBoxPort.SelectedIndex == -1 || this.listBoxSpeed.SelectedIndex == -1)
              {
                this.labelState.Text = "Выберите в списках данные";
                return;
              }

              var printerType =
                  Assembly.GetAssembly(typeof(Printer)).GetType("Terminal.Providers.Hardware.Printer." +
                      this.listBoxProtocol.SelectedItem?.ToString() + "." + this.listBoxProtocol.SelectedItem?.ToString());

              if (printerType == null)
              {
                Logs.Printer.Error("Тип принтера " + this.listBoxProtocol.SelectedItem?.ToString() + " не определился");
                return;
              }

              Equipment.Instance.Printer?.Dispose();
              Equipment.Instance.Printer = null;
              printer = (Printer)Activator.CreateInstance(printerType);
              printer.Settings.PrintWithoutAllowing = this.cbForcePrint.Checked;
              try
              {
                // If Init throws, the new printer is disposed and Equipment keeps no printer,
                // since it was set to null above.
                printer.Init(this.listBoxPort.SelectedItem.ToString(), FontSize.Small, Convert.ToInt32(this.listBoxSpeed.SelectedItem));
              }
              catch (Exception)
              {
                printer.Dispose();
                this.labelState.Text = "Соcтояние: ошибка";
                return;
              }

              ApplyPrintSettings();

              printer.UpdateSettings(_printerSettings.PrintSettings);

              Equipment.Instance.Printer = printer;
              Equipment.Instance.Print();
              break;
            }

            // Any printer in Equipment passes this check, including one set by Init, by a search
            // through PrinterProperties, or by the protocol probe.
            if (Equipment.Instance.Printer == null)
            {
              MessageBox.Show("Принтер не инициализирован. " +
                                    "Печать невозможна", "ВНИМАНИЕ!");
              return;
            }

            this.labelState.Text = "Соcтояние: Идет печать";
            // Unsaved edits to the spins, code page and mode are pushed to the printer before each
            // print.
            ApplyPrintSettings();
            Equipment.Instance.Printer.UpdateSettings(_printerSettings.PrintSettings);
            Equipment.Instance.Print();
            break;
          }
        case "butInit":
          {
            // Init needs a protocol, a port and a speed.
            bool b = this.listBoxProtocol.SelectedIndex == -1 || this.listBoxPort.SelectedIndex == -1;
            bool b2 = this.listBoxSpeed.SelectedIndex == -1;
            if (b || b2)
            {
              this.labelState.Text = "Выберите в списках данные";
              return;
            }

            this.labelState.Text = "Состояние: инициализация";

            // The old printer is disposed before the new one opens, so the port is free for it.
            Equipment.Instance.Printer?.Dispose();
            Equipment.Instance.Printer = null;

            string printerName = this.listBoxProtocol.SelectedItem.ToString();
            Type printerType = Assembly.GetAssembly(typeof(Printer)).GetType("Terminal.Providers.Hardware.Printer." + printerName + "." + printerName);
            if (printerType == null)
            {
              Logs.Printer.Error("Тип принтера " + printerName + " не определился");
              this.labelState.Text = "Соcтояние: не инициализирован";
              return;
            }
            printer = (Printer)Activator.CreateInstance(printerType);
            printer.Settings.PrintWithoutAllowing = this.cbForcePrint.Checked;
            string port = this.listBoxPort.SelectedItem.ToString();
            try
            {
              int speed = Convert.ToInt32(this.listBoxSpeed.SelectedItem);
              // The returned status decides below whether this printer replaces the one in
              // Equipment.
              PrinterStatus printerState = printer.Init(port, FontSize.Small, speed);
              // Only the states Normal, NoSheet and SheetEnds count as initialised. Any other
              // state, or an exception, disposes the new printer and leaves Equipment's printer
              // unset after the old one was disposed.
              bool set = true;
              switch (printerState)
              {
                case PrinterStatus.Normal:
                  this.labelState.Text = "Соcтояние: инициализировали как отличное";
                  break;
                case PrinterStatus.NoSheet:
                  this.labelState.Text = "Соcтояние: инициализировали как нет бумаги";
                  break;
                case PrinterStatus.SheetEnds:
                  this.labelState.Text = "Соcтояние: инициализировали как заканчивается бумага";
                  break;
                default:
                  this.labelState.Text = "Соcтояние: не инициализирован";
                  set = false;
                  break;
              }
              if (set) Equipment.Instance.Printer = printer;
              else printer.Dispose();
            }
            catch (Exception)
            {
              printer.Dispose();
              this.labelState.Text = "Соcтояние: не инициализирован";
              return;
            }

            break;
          }
        case "butSettings":
          {
            // In driver mode this only starts the system printer configuration tool. Any exception
            // from the launch is ignored.
            if (this.cbUseDriver.Checked)
            {
              try
              {
                Terminal.Providers.Helper.SystemCommand("/usr/share/system-config-printer/system-config-printer.py", null, null, false, false, null, out var str, true);
              }
              catch (Exception) { }

              break;
            }
            // The dialog's values are copied only on OK, then passed to the current printer if
            // there is one. Text mode without the driver does nothing here.
            if (rbGraphicMode.Checked)
            {
              if (_printerSettings == null) _printerSettings = new PrinterSettings();
              var gpsForm = new GraphicPrintSettings(_printerSettings.PrintSettings);
              if (gpsForm.ShowDialog() == DialogResult.OK)
                gpsForm.Values(_printerSettings.PrintSettings);
              gpsForm.Dispose();

              if (Equipment.Instance.Printer != null)
                Equipment.Instance.Printer.UpdateSettings(_printerSettings.PrintSettings);
            }
            break;
          }
      }
    }

    /// <summary>
    /// Copies the spins, the force flag, the print mode and the code page into PrintSettings. Name,
    /// port and speed are left untouched. With no code page selected, the previous encoding is
    /// kept; "1251" selected becomes 1251.
    /// </summary>
    private void ApplyPrintSettings()
    {
      if (_printerSettings == null) _printerSettings = new PrinterSettings();
      _printerSettings.PrintSettings.BlanksCount = spinOffsetText.Value;
      _printerSettings.PrintSettings.VerticalIndention = spinEmptyLines.Value;
      _printerSettings.PrintSettings.MaxLetterInLine = spinCharsPerLine.Value;
      _printerSettings.PrintSettings.PrintWithoutAllowing = cbForcePrint.Checked;
      _printerSettings.PrintSettings.PrintMode = rbTextMode.Checked ? PrintMode.Text : PrintMode.Graphic;
      if (listBoxCodePage.SelectedIndex > -1) _printerSettings.PrintSettings.Encoding = Convert.ToInt32(listBoxCodePage.SelectedItem);
    }

    /// <summary>
    /// Public entry that takes a printer and a status text. A null printer only updates the text.
    /// Otherwise the printer gets the current settings, is installed in Equipment, and the controls
    /// are made to match it.
    /// </summary>
    public void PrinterProperties(Printer printer, string text)
    {
      this.butSearchByName.Enabled = true;
      if (!string.IsNullOrEmpty(text))
        this.labelState.Text = "Состояние: " + text;

      if (printer != null)
      {
        ApplyPrintSettings();
        printer.UpdateSettings(_printerSettings.PrintSettings);

        Equipment.Instance.Printer = printer;

        try
        {
          if (printer is Terminal.Providers.Hardware.Printer.StandardPrinter.StandardPrinter)
          {
            cbUseDriver.Checked = true;
            butSettings.Visible = true;
          }
          else
          {
            cbUseDriver.Checked = false;
            // If this changes the selection, OnChangeProtocol runs. The probe then keeps this
            // instance, because its type name equals the protocol.
            listBoxProtocol.SelectedItem = printer.GetType().Name;
            // In force-print mode, port and speed come from the saved settings; otherwise they
            // come from the printer's own Port and CurrentSpeed.
            if (_printerSettings != null && _printerSettings.PrintSettings.PrintWithoutAllowing)
            {
              listBoxPort.SelectedItem = _printerSettings.Port;
              listBoxSpeed.SelectedItem = _printerSettings.SpeedPort.ToString();
            }
            else
            {
              listBoxPort.SelectedItem = printer.Port;
              listBoxSpeed.SelectedItem = printer.CurrentSpeed.ToString();
            }
          }
        }
        catch (Exception exc)
        {
          // A port or name missing from the lists is only logged. The printer stays installed in
          // Equipment.
          Logs.Main.Error("Найден принтер с несуществующим портом ({0}) (и)или именем {1}", printer.Port, printer.GetType().Name);
          Logs.AppError.Error("Найден принтер с несуществующим портом или именем {0}", exc.StackTrace);
        }
      }
    }

    /// <summary>
    /// Deletes the stored "PrinterSettings" entry, refreshes the ports and disposes the current
    /// printer before the search starts.
    /// </summary>
    private void FindPrinter()
    {
      TotalStorage.Instance.SettingsData.Remove("PrinterSettings");
      GetPorts();
      labelState.Text = "Состояние: Поиск принтера";
      if (Equipment.Instance.Printer != null)
      {
        Equipment.Instance.Printer.Dispose();
        Equipment.Instance.Printer = null;
      }
      // The list passed always contains /dev/lp0 and /dev/lp1, plus the validator's port when a
      // validator exists.
      Equipment.Instance.FindPrinter(Equipment.Instance.Validator != null
      	? new string[] {Equipment.Instance.Validator.Port, "/dev/lp0", "/dev/lp1"}
      	: new string[] {"/dev/lp0", "/dev/lp1"});
    }

    /// <summary>
    /// The protocol and the driver flag are set before the line width because their change handlers
    /// reset it. The stored width then overrides it, with 0 becoming 40.
    /// </summary>
    public void FillSettings(PrinterSettings settings)
    {
      listBoxProtocol.SelectedItem = settings.Name;
      _printerSettings = settings;
      spinEmptyLines.Value = _printerSettings.PrintSettings.VerticalIndention;
      spinOffsetText.Value = _printerSettings.PrintSettings.BlanksCount;
      // Port and speed are selected only if the lists contain them.
      listBoxPort.SelectedItem = settings.Port;
      listBoxSpeed.SelectedItem = settings.SpeedPort.ToString();
      cbForcePrint.Checked = _printerSettings.PrintSettings.PrintWithoutAllowing;
      // This raises CheckBox_Changed, which resets the width before the stored value replaces it
      // on the next line.
      cbUseDriver.Checked = settings.Name == "StandardPrinter";
      spinCharsPerLine.Value = _printerSettings.PrintSettings.MaxLetterInLine == 0 ? 40 : _printerSettings.PrintSettings.MaxLetterInLine;
      rbGraphicMode.Checked = _printerSettings.PrintSettings.PrintMode == PrintMode.Graphic;
      try
      {
        // An encoding of 0 becomes "0", which is not in the list, so no code page is selected.
        listBoxCodePage.SelectedItem = _printerSettings.PrintSettings.Encoding.ToString();
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Returns false to cancel closing when the user declines a warning. Otherwise it stores the
    /// settings and returns true. Driver mode requires a printer in CUPS, and protocol mode
    /// requires that there is none.
    /// </summary>
    public bool SaveSettings()
    {
      if (this._printerSettings == null) _printerSettings = new PrinterSettings();
      bool cupsSet = false;
      // Any output line from "lpstat -a" that is non-empty and lacks "lpstat:" counts as a CUPS
      // printer. A line like "p1 accepting requests" sets the flag; the tool's own "lpstat:" error
      // lines do not.
      Helper.SystemCommand("lpstat", "-a", null, true, false, (sender, args) => {
        if (!string.IsNullOrEmpty(args.Data) && !args.Data.Contains("lpstat:"))
        {
          cupsSet = true;
        }
      }, out var err, true);
      if (cbUseDriver.Checked)
      {
        // Driver mode always saves this fixed name, speed and port, whatever the lists show.
        _printerSettings.Name = "StandardPrinter";
        _printerSettings.SpeedPort = 9600;
        _printerSettings.Port = "/dev/usb/lp0";
        if (!cupsSet)
        {
          if (MessageBox.Show("Настройка принтера не сохранится, т.к. Вы указали печать через драйвер\n" +
                             "но при этом в системе печати CUPS отсутствует принтер\n" +
                             "Все равно сохранить игнорируя настройку принтера???\n" +
                             "Yes - закрывает конфигуратор игнорируя настройку принтера\n" +
                             "No - Отменяет закрытие конфигуратора", "ПРЕДУПРЕЖДЕНИЕ", MessageBoxButtons.YesNo,
                  MessageBoxIcon.Warning) == DialogResult.No)
            return false;
          Logs.Main.Info("Обслуживающий персонал проигнорировал предупреждение о ненастроеном принтере");
        }
      }
      else
      {
        bool isSetPrinterData = false;
        // A missing selection throws on ToString, and an unknown class makes CreateInstance throw.
        // Either exception leaves isSetPrinterData false.
        try
        {
          _printerSettings.Name = listBoxProtocol.SelectedItem.ToString();
          _printerSettings.Port = listBoxPort.SelectedItem.ToString();
          _printerSettings.SpeedPort = Convert.ToInt32(listBoxSpeed.SelectedItem.ToString());
          _printerSettings.PrintSettings.PrintWithoutAllowing = cbForcePrint.Checked;
          if (Equipment.Instance.Printer != null)
          {
            // A printer that supports Text follows the radio buttons. Otherwise its supported
            // modes are stored as they are, for example Graphic.
            if (Equipment.Instance.Printer.SupportedPrintModes.HasFlag(PrintMode.Text))
              _printerSettings.PrintSettings.PrintMode = rbGraphicMode.Checked ? PrintMode.Graphic : PrintMode.Text;
            else _printerSettings.PrintSettings.PrintMode = Equipment.Instance.Printer.SupportedPrintModes;
          }
          else
          {
            var printerName = listBoxProtocol.SelectedItem.ToString();
            var typePrinter = Assembly.GetAssembly(typeof(Terminal.Providers.Hardware.Printer.Printer))
              .GetType("Terminal.Providers.Hardware.Printer." + printerName + "." + printerName);
            Printer printer = (Terminal.Providers.Hardware.Printer.Printer)Activator.CreateInstance(typePrinter);
            if (printer.SupportedPrintModes.HasFlag(PrintMode.Text))
              _printerSettings.PrintSettings.PrintMode = rbGraphicMode.Checked ? PrintMode.Graphic : PrintMode.Text;
            else _printerSettings.PrintSettings.PrintMode = printer.SupportedPrintModes;
          }
          isSetPrinterData = true;
        }
        catch (Exception) { }
        // Protocol printing together with a CUPS printer is refused without an option to continue.
        if (cupsSet && isSetPrinterData)
        {
          MessageBox.Show(
              "Настройка принтера не сохранится, т.к. Вы собираетесь печатать через протокол, но при этом в системе печати CUPS добавлен принтер.\n" +
              "Удалите принтер из системы печати CUPS или поставьте флажок \"Печать через драйвер\"", "ПРЕДУПРЕЖДЕНИЕ", MessageBoxButtons.OK, MessageBoxIcon.Error);
          return false;
        }
        // On Yes, saving continues with whatever fields were assigned before the exception.
        if (!isSetPrinterData)
        {
          if (MessageBox.Show("Настройка принтера не сохранится, т.к. Вы не указали на вкладке\n" +
            "\"Принтер\"имя принтера и порт принтера в списках.\n" +
            "Все равно сохранить игнорируя настройку принтера???\n" +
            "Yes - закрывает конфигуратор игнорируя настройку принтера\n" +
            "No - Отменяет закрытие конфигуратора", "ПРЕДУПРЕЖДЕНИЕ", MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning) == DialogResult.No)
            return false;
          Logs.Main.Info("Обслуживающий персонал проигнорировал предупреждение о ненастроеном терминале");
        }
      }
      // No selected code page is stored as 0, which Initialize and ApplyPrintSettings treat as
      // unset.
      _printerSettings.PrintSettings.Encoding = listBoxCodePage.SelectedItem == null ? 0 : Convert.ToInt32(listBoxCodePage.SelectedItem);

      _printerSettings.PrintSettings.BlanksCount = spinOffsetText.Value;
      _printerSettings.PrintSettings.VerticalIndention = spinEmptyLines.Value;
      _printerSettings.PrintSettings.MaxLetterInLine = spinCharsPerLine.Value;
      // Initialize reads this back through Load<PrinterSettings> the next time it runs with
      // nothing selected.
      TotalStorage.Instance.SettingsData.Store(_printerSettings);

      Logs.Main.Info(_printerSettings.ToString());

      return true;
    }
  }
}
