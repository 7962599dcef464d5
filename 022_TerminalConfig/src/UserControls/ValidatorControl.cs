/*
 * Lets an operator choose a serial port and bill validator protocol, search for the validator,
 * start or stop it, and set which banknotes are returned always or once a limit is reached. The
 * constructor fills both lists and subscribes to the static BillValidatorConfig events; their
 * handlers share _banknote to show the last detected note and check it against the always-return
 * list. Outside code pushes state in through Settings, Validator, State and ResultInitDevice, and
 * calls SaveSettings to write the form back. Each text box edit is parsed at once into the note
 * lists that SaveSettings later copies into the settings.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Windows.Forms;

namespace Terminal.Config.UserControls
{
    using Terminal.Engine;
    using Terminal.Entities;
    using Terminal.Providers.Hardware.BillValidator;
    using Terminal.Providers.Storage;
    using Terminal.Service.Loging;

    public partial class ValidatorControl : UserControl
    {
        string[] _ports;
        IEnumerable<Type> _protocols;
        BillValidator _billValidator; // Найденный валидатор
        ValidatorSettings _validatorSettings;
        /// <summary>
        /// Filled by parsing the always-return text box or copied from Settings; read by the
        /// DefinedBanknote handler and by SaveSettings, and stays null until one of these fills it.
        /// </summary>
        List<decimal> _listNotesToRetunAlways;
        /// <summary>
        /// Filled only by parsing the after-limit text box; SaveSettings copies it when it is not
        /// null.
        /// </summary>
        List<decimal> _listNotesToRetunAfterLimit;
        /// <summary>
        /// Last value reported through DefinedBanknote; the ReceiveBanknote handler and ShowNote
        /// display this value, not their own argument.
        /// </summary>
        decimal _banknote;

        /// <summary>
        /// Raised by the Find button after any current validator has been disposed and before the
        /// new search starts.
        /// </summary>
        public event Action OnFindValidator;

        public ValidatorControl()
        {
            InitializeComponent();

            _ports = SerialPort.GetPortNames();
            // Sorting uses the default string comparer, so COM10 is listed before COM2.
            var sortPort = new List<string>(_ports);
            sortPort.Sort();
            _ports = sortPort.ToArray();

            listBoxPort.Items.AddRange(_ports);

            // Only types whose direct base type is BillValidator are listed; a class that derives
            // from another protocol class is left out. Where is lazy, so ToArray below is what
            // runs the reflection query.
            _protocols = Assembly.GetAssembly(typeof(BillValidator)).GetTypes()
                .Where(x => x.BaseType == typeof(BillValidator));
            foreach (var t in _protocols.ToArray())
            {
                // Под root не давать выбрать VirtualValidator
                if (t.Name == "VirtualValidator" && Environment.UserName == "root")
                    continue;

                listBoxProtocol.Items.Add(t.Name);
            }

            // The bool returned goes back to BillValidatorConfig: false for a zero or negative
            // note, or when always-return is checked and the list holds the note, otherwise true.
            // With the box checked and the list {50,100}, a 100 note gives false and a 500 note
            // gives true.
            BillValidatorConfig.DefinedBanknote += (banknote, type) =>
            {
                _banknote = banknote;
                if (_banknote > 0)
                {
                    // The event may come from a non-UI thread, so the label update goes through
                    // Invoke when needed.
                    if (InvokeRequired)
                    {
                        Invoke(new Action(() => ShowNote()));
                    }
                    else
                        labelState.Text = "Состояние: определил " + _banknote;
                    // Если возвращать купюру всегда
                    if (cbReturnBanknoteAlways.Checked && _listNotesToRetunAlways != null &&
                        _listNotesToRetunAlways.Contains(_banknote))
                        return false;
                    return true;
                }
                else
                    return false;
            };

            BillValidatorConfig.ReceiveBanknote += BillValidatorConfig_ReceivedBanknote;
        }

        /// <summary>
        /// Ignores its own arguments and shows _banknote from the latest DefinedBanknote, using
        /// Invoke when called off the UI thread.
        /// </summary>
        private void BillValidatorConfig_ReceivedBanknote(decimal banknote, MoneyType moneyType)
        {
            if (_banknote > 0)
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() => ShowNote()));
                }
                else
                    labelState.Text = "Состояние: определил " + _banknote;
            }
        }

        void ShowNote()
        {
            labelState.Text = "Состояние: определил " + _banknote;
        }

        public ValidatorSettings Settings
        {
            get
            {
                return _validatorSettings;
            }
            set
            {
                _validatorSettings = value;
                if (_validatorSettings != null)
                {
                    // Port and protocol are preselected only while no protocol is selected, so a
                    // selection already made by Validator is kept.
                    if (listBoxProtocol.SelectedIndex == -1)
                    {
                        listBoxPort.SelectedItem = _validatorSettings.Port;
                        listBoxProtocol.SelectedItem = _validatorSettings.Protocol;
                    }
                    checkBox2.Checked = _validatorSettings.CheckAccepting;
                    // Setting Checked raises CheckedChanged, which enables or disables the
                    // matching text boxes.
                    cbReturnBanknoteAlways.Checked = _validatorSettings.ReturnBanknotes;
                    cbReturnBanknoteFromQuantity.Checked = _validatorSettings.ReturnBanknotesAfterLimit;
                    // Any stored limit outside 200 to 5000 is shown as 500; for example 100
                    // becomes "500" and 1000 stays "1000". This keeps the TextChanged check from
                    // showing its error box.
                    tbQuantityToReturn.Text = _validatorSettings.Limit > 199 && _validatorSettings.Limit < 5001 ? _validatorSettings.Limit.ToString() : "500";
                    if (_validatorSettings.BlockedBanknote != null)
                    {
                        // Setting Text also raises TextChanged, which parses the joined values
                        // into the same list that is rebuilt on the next lines.
                        tbBanknotesToReturnAlways.Text = string.Join(",", _validatorSettings.BlockedBanknote);
                        _listNotesToRetunAlways = new List<decimal>();
                        _listNotesToRetunAlways.AddRange(_validatorSettings.BlockedBanknote);
                    }
                    if (_validatorSettings.BlockedBanknoteAfterLimit != null)
                        tbBanknotesToReturnFromQuantity.Text = string.Join(",", _validatorSettings.BlockedBanknoteAfterLimit);
                }
            }
        }

        /// <summary>
        /// Handles both buttons and picks the action by the sender's Name.
        /// </summary>
        void button1_Click(object sender, EventArgs e)
        {
            Button b = sender as Button;
            switch (b.Name)
            {
                case "butFind":
                    if (Equipment.Instance.Validator != null)
                    {
                        Equipment.Instance.Validator.Dispose();
                        Equipment.Instance.Validator = null;
                    }
                    OnFindValidator?.Invoke();
                    // Запустить поиск валидатора платы
                    labelState.Text = "Состояние: Поиск валидатора";
                    List<string> ports = new List<string>();
                    // The ports of all known modems are gathered and passed to FindValidator along
                    // with the search request.
                    if (Equipment.Instance.Modems != null)
                    {
                        for (byte i = 0; i < Equipment.Instance.Modems.Length; i++)
                            ports.Add(Equipment.Instance.Modems[i].Port);
                    }
                    Equipment.Instance.FindValidator(ports.ToArray());
                    break;

                case "butStartStop":
                    if (Equipment.Instance.Validator == null)
                        return;
                    // Пошла проверка процесса
                    if (butStartStop.Text == "Запуск")
                    {
                        Equipment.Instance.StartValidator();
                    }
                    else
                    {
                        Equipment.Instance.StopValidator();
                    }
                    break;
            }
        }

        void TextBox_Click(Object sender, EventArgs e)
        {
            var tb = sender as TextBox;
            // Opens the on-screen keyboard with the current text and the box's Tag as hint text;
            // on OK the new text raises TextChanged and is parsed there.
            var keyBoard = new KeyBoard(tb.Text, tb.Tag as string);
            if (keyBoard.ShowDialog() == DialogResult.OK)
            {
                tb.Text = keyBoard.GetText();
            }
        }

        /// <summary>
        /// Stores a found validator, enables the start button and selects its port and protocol in
        /// the lists; if selecting fails, the error is logged and the method goes on. A null
        /// validator only changes the label, and only when showInfo is true.
        /// </summary>
        public void Validator(BillValidator validator, bool showInfo)
        {
            // Пришел валидатор
            if (validator != null)
            {
                if (showInfo)
                    labelState.Text = "Состояние: найден купюроприемник";
                _billValidator = validator;
                butStartStop.Enabled = true;
                try
                {
                    listBoxPort.SelectedItem = _billValidator.Port;
                    listBoxProtocol.SelectedItem = _billValidator.GetType().Name;
                }
                catch (Exception)
                {
                    Logs.Main.Error("Найден валидатор с несуществующим портом (и)или именем");
                }
            }
            // Есть нет валидаторал, но может он есть в файле
            else if (showInfo)
                labelState.Text = "Состояние: купюроприемник не найден";

            // Loads saved settings when none are held yet; when storage has no such object,
            // _validatorSettings stays null.
            if (_validatorSettings == null)
            {
                try
                {
                    _validatorSettings = TotalStorage.Instance.SettingsData.Load<ValidatorSettings>();
                }
                catch (ObjectNotFoundException) { }
            }
        }

        /// <summary>
        /// True means the validator is running, so the caption switches to stop for the next click.
        /// </summary>
        public void State(bool state)
        {
            if (state)
                butStartStop.Text = "Стоп";
            else
                butStartStop.Text = "Запуск";
        }

        public void ResultInitDevice(bool result)
        {
            if (result)
                labelState.Text = "Состояние: купюроприемник инициализировался";
            else
                labelState.Text = "Состояние: купюроприемник не инициализировался. Сделайте поиск вручную";
        }

        /// <summary>
        /// The after-limit checkbox enables both the note list and the limit box together.
        /// </summary>
        void cbReturnBanknote_CheckedChanged(object sender, EventArgs e)
        {
            if (sender == cbReturnBanknoteAlways)
                tbBanknotesToReturnAlways.Enabled = cbReturnBanknoteAlways.Checked;
            else if (sender == cbReturnBanknoteFromQuantity)
                tbBanknotesToReturnFromQuantity.Enabled = tbQuantityToReturn.Enabled = cbReturnBanknoteFromQuantity.Checked;
        }

        /// <summary>
        /// Each note box is split on commas and only whole numbers are kept: "50,100,abc" gives
        /// {50,100}, while "1.5" or " 100" are skipped. An empty box leaves the earlier list as it
        /// was.
        /// </summary>
        void tbBanknotes_TextChanged(object sender, EventArgs e)
        {
            if (sender == tbBanknotesToReturnFromQuantity)
            {
                if (!string.IsNullOrEmpty(tbBanknotesToReturnFromQuantity.Text))
                {
                    string[] str = tbBanknotesToReturnFromQuantity.Text.Split(',');
                    if (str.Length > 0)
                    {
                        _listNotesToRetunAfterLimit = new List<decimal>();
                        foreach (var i in str)
                        {
                            int value;
                            // Пройдет, если число
                            if (int.TryParse(i, out value))
                                _listNotesToRetunAfterLimit.Add(value);
                        }
                    }
                }
            }
            else if (sender == tbBanknotesToReturnAlways)
            {
                if (!string.IsNullOrEmpty(tbBanknotesToReturnAlways.Text))
                {
                    string[] str = tbBanknotesToReturnAlways.Text.Split(',');
                    if (str.Length > 0)
                    {
                        _listNotesToRetunAlways = new List<decimal>();
                        foreach (var i in str)
                        {
                            int value;
                            // Пройдет, если число
                            if (int.TryParse(i, out value))
                                _listNotesToRetunAlways.Add(value);
                        }
                    }
                }
            }
            else if (sender == tbQuantityToReturn)
            {
                if (!string.IsNullOrEmpty(tbQuantityToReturn.Text))
                {
                    int x;
                    // Values outside 200 to 5000 show an error and reset the box to 500; for
                    // example "150" is reset. The reset raises this handler again with a valid
                    // value.
                    if (!int.TryParse(tbQuantityToReturn.Text.Trim(), out x) || x < 200 || x > 5000)
                    {
                        MessageBox.Show("Введите число от 200 до 5000", "ОШИБКА ПОЛЬЗОВАТЕЛЯ!!!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        tbQuantityToReturn.Text = "500";
                    }
                }
            }
        }

        /// <summary>
        /// Saves only when both a port and a protocol are selected; settings are loaded first, or
        /// created new when storage has none.
        /// </summary>
        public void SaveSettings()
        {
            if (listBoxPort.SelectedItem != null && listBoxProtocol.SelectedItem != null)
            {
                if (_validatorSettings == null)
                {
                    try
                    {
                        _validatorSettings = TotalStorage.Instance.SettingsData.Load<ValidatorSettings>();
                    }
                    catch (ObjectNotFoundException)
                    {
                        _validatorSettings = new ValidatorSettings();
                    }
                }
                _validatorSettings.Port = listBoxPort.SelectedItem.ToString();
                _validatorSettings.Protocol = listBoxProtocol.SelectedItem.ToString();
                // The serial comes from the found validator's model; without one the stored serial
                // is kept.
                _validatorSettings.Serial = _billValidator == null ? _validatorSettings.Serial : _billValidator.GetModel();
                _validatorSettings.CheckAccepting = checkBox2.Checked;
                int x;
                // The limit is written only when the text parses; otherwise the stored limit
                // stays.
                if (int.TryParse(tbQuantityToReturn.Text, out x))
                    _validatorSettings.Limit = x;
                if (_listNotesToRetunAlways != null)
                    _validatorSettings.BlockedBanknote = _listNotesToRetunAlways.ToArray();
                if (_listNotesToRetunAfterLimit != null)
                    _validatorSettings.BlockedBanknoteAfterLimit = _listNotesToRetunAfterLimit.ToArray();
                // Включаем или выключаем возврат купюр 
                _validatorSettings.ReturnBanknotes = cbReturnBanknoteAlways.Checked && _validatorSettings.BlockedBanknote != null && _validatorSettings.BlockedBanknote.Length > 0;
                // Each return flag needs its checkbox and a non-empty note array, so a checked box
                // with an empty list saves the flag as false.
                _validatorSettings.ReturnBanknotesAfterLimit = cbReturnBanknoteFromQuantity.Checked && _validatorSettings.BlockedBanknoteAfterLimit != null && _validatorSettings.BlockedBanknoteAfterLimit.Length > 0;

                // The settings are stored and then written to the main log.
                TotalStorage.Instance.SettingsData.Store(_validatorSettings);
                Logs.Main.Info(_validatorSettings.ToString());
            }
        }
    }
}
