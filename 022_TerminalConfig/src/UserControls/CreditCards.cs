/*
 * Configures the terminal's card hardware: a POS terminal, whose model is picked from every
 * concrete IPos type in IPos's assembly, and an NFC reader driven through the Acs122u singleton.
 * FillSettings copies ApplicationConfig values into the controls, and SaveSettings validates them,
 * writes them back and stores both settings objects through TotalStorage. A model is kept as its
 * type name, which FillSettings matches back against type names. An NFC search disposes the
 * reader, re-initializes it off the UI thread and shows the result, while card events fired by the
 * reader are shown as a formatted number.
 */
#region Using

using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Terminal.Providers.Hardware.PosTerminal;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

#endregion

namespace Terminal.Config.UserControls
{
    public partial class CreditCard : UserControl
    {
        public CreditCard()
        {
            InitializeComponent();

            Acs122u.Instance.OnCardReceived += FillCardData;

            // GetInterfaces also returns interfaces inherited from base types, so indirect
            // implementers are listed too; sorting by name fixes the list order.
            var types = Assembly.GetAssembly(typeof(IPos)).GetTypes().Where(x => x.GetInterfaces().Contains(typeof(IPos)) && !x.IsAbstract).OrderBy(x => x.Name);

            foreach (var item in types.ToArray())
            {
                // VirtualPos is offered only when a file named virtualPos exists in the current
                // user's home directory.
                if (item.Name == "VirtualPos" && !System.IO.File.Exists("/home/"+ Environment.UserName + "/virtualPos")) continue;
                listBoxPos.Items.Add(item.Name);
            }
        }

        public void FillSettings()
        {
            // Setting Checked raises CheckedChanged only when the value changes, and only then
            // does CbUsePos_Click enable the list box as well.
            cbUsePos.Checked = tbClosingDayPos.Enabled = ApplicationConfig.Instance.PosSettings.UsePosTerminal;
            // A null or empty stored time falls back to 19:55.
            tbClosingDayPos.Text = string.IsNullOrEmpty(ApplicationConfig.Instance.PosSettings.ClosingPosEncashmentTime) ? "19:55" : ApplicationConfig.Instance.PosSettings.ClosingPosEncashmentTime;

            if (string.IsNullOrEmpty(ApplicationConfig.Instance.PosSettings.Protocol))
                groupBoxPos.Text += " (нет данных)";
            else
            {
                listBoxPos.SelectedItem = ApplicationConfig.Instance.PosSettings.Protocol;
                // The type is matched by simple name across the whole assembly, then built with
                // its parameterless constructor only to read the bank name for the group caption.
                var type = Assembly.GetAssembly(typeof(IPos)).GetTypes().SingleOrDefault(x => x.Name == ApplicationConfig.Instance.PosSettings.Protocol);
                if (type != null)
                {
                    IPos posTerm = (IPos)Activator.CreateInstance(type);
                    groupBoxPos.Text += $" ({posTerm.GetBankName()})";
                }
            }

            cbUseNfcReader.Checked = ApplicationConfig.Instance.NfcReaderSettings.UseNfcReader;
            // FindNfcReader is async void, so this call returns before the search ends.
            if (cbUseNfcReader.Checked) FindNfcReader();
        }

        private void SetNfcReaderName(string name)
        {
            labelNfcName.Text = name;
            Acs122u.Instance.Name = labelNfcName.Text;
            label2.Text = "Для тестирования приложите карту";
        }

        private void CbUsePos_Click(object sender, EventArgs e)
        {
            // One handler serves both checkboxes and tells them apart by sender.
            if (sender == this.cbUsePos) this.tbClosingDayPos.Enabled = this.listBoxPos.Enabled = this.cbUsePos.Checked;
            else if (sender == this.cbUseNfcReader) this.buttonFindNfcReader.Enabled = this.cbUseNfcReader.Checked;
        }

        private void Button_Click(object sender, EventArgs e)
        {
            labelNfcName.Text = "поиск...";
            label2.Text = "";
            // Stays disabled until FindNfcReader re-enables it, on success or on error.
            buttonFindNfcReader.Enabled = false;

            // Dispose runs on a pool thread and the search is started back on the UI thread;
            // FindNfcReader is async void, so its own errors never reach this catch.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    Acs122u.Instance.Dispose();
                    this.BeginInvoke(new Action(FindNfcReader));
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            });
        }

        private void FillCardData(string pan, bool card)
        {
            // Card events can arrive off the UI thread, so the call is replayed through Invoke.
            // The PAN is split by inserting at 12, then 8, then 4, highest first so earlier
            // inserts don't shift later positions: "1234567812345678" becomes "1234 5678 1234
            // 5678"; a PAN shorter than 12 characters makes Insert throw.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() =>
                {
                    FillCardData(pan, card);
                }));
            }
            else label2.Text = (card ? "номер карти " : "номер токена ") + pan.Insert(12, " ").Insert(8, " ").Insert(4, " ");
        }

        private async void FindNfcReader()
        {
            try
            {
                string result = string.Empty;
                // Init blocks on a pool thread; the await resumes on the UI thread, so the labels
                // below are set there.
                bool success = await System.Threading.Tasks.Task.Run(() => Acs122u.Instance.Init(out result));

                if (success)
                {
                    labelNfcName.Text = result;

                    // Case-insensitive; only an ACR122U reader gets its name pushed to Acs122u and
                    // the test prompt, while other results are only shown.
                    if (result.ToLower().Contains("acr122u"))
                    {
                        SetNfcReaderName(result);
                    }
                }
                else
                    labelNfcName.Text = "<отсутствует>";

                buttonFindNfcReader.Enabled = true;
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
                buttonFindNfcReader.Enabled = true;
            }
        }

        private void TextBox_MouseClick(object sender, MouseEventArgs e)
        {
            TextBox selectedTextBox = sender as TextBox;
            // The Tag text serves as the keyboard's prompt, and input is masked as a 24-hour time.
            var keyBoard = new KeyBoard(selectedTextBox.Text, selectedTextBox.Tag as string, KeyBoard.KeyBoardMaskType.TimeEuropean);

            if (keyBoard.ShowDialog() == DialogResult.OK)
            {
                string text = keyBoard.GetText();
                if (sender == this.tbClosingDayPos)
                {
                    selectedTextBox.Text = text;
                }
            }
        }

        public bool SaveSettings()
        {
            // Returns false before storing anything if a POS is in use but no model is selected;
            // when unchecked, Protocol keeps its previous value.
            if (cbUsePos.Checked)
            {
                if (listBoxPos.SelectedIndex == -1)
                {
                    MessageBox.Show("Сохранение не возможно. Вы указали что используете POS-терминал, но при этом не указали модель оборудования", "ОШИБКА ПОЛЬЗОВАТЕЛЯ",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                ApplicationConfig.Instance.PosSettings.Protocol = listBoxPos.SelectedItem.ToString();
            }

            ApplicationConfig.Instance.PosSettings.UsePosTerminal = this.cbUsePos.Checked;
            ApplicationConfig.Instance.PosSettings.ClosingPosEncashmentTime = tbClosingDayPos.Text;

            ApplicationConfig.Instance.NfcReaderSettings.UseNfcReader = this.cbUseNfcReader.Checked;
            // Saves the label as displayed, i.e. the last search result or the placeholder.
            ApplicationConfig.Instance.NfcReaderSettings.Name = labelNfcName.Text;

            TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.PosSettings);
            TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.NfcReaderSettings);
            Logs.Main.Info(ApplicationConfig.Instance.PosSettings.ToString());
            Logs.Main.Info(ApplicationConfig.Instance.NfcReaderSettings.ToString());
            return true;
        }
    }
}
