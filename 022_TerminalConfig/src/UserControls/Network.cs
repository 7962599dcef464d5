/*
 * Provides a WinForms settings page for a terminal's network link. It lists the PPP peer files as
 * primary and reserve connections, shows up to two modems' PIN, balance, port and signal, starts
 * and stops the link with pon and poff, and writes the choices into
 * ApplicationConfig.Instance.NetworkSettings. FillSettings loads the saved settings and creates
 * the retry-parameter dialog. Initialize starts a background thread that pings configured
 * addresses every three seconds and reports to the UI through Invoker; GiveUp stops that thread.
 * timerVerifyNetwork watches for an IP address while a connect is running. The Modems setter
 * orders the modems to match the device identities that SaveSettings recorded, and SaveSettings
 * then disposes the drivers, so a new search is needed afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Providers.Hardware.Modem;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using Connection = Terminal.Entities.Connection;
using NetworkInterface = Terminal.Entities.NetworkInterface;
using Task = System.Threading.Tasks.Task;

namespace Terminal.Config.UserControls
{
    /// <summary>
    /// CheckPing, Connect, Disconnect and the process output handler run off the UI thread. The
    /// other members are UI event handlers or methods called on the control directly.
    /// </summary>
    public class Network : UserControl
    {
        /// <summary>
        /// Signature shared by Invoker: the int selects the action (1 for signal, 2 for status
        /// text, 3 for list enablement) and the two objects carry that action's data.
        /// </summary>
        private delegate void InvokerDelegate(int value, object data, object data2);
        /// <summary>
        /// Set in the constructor; CheckPing passes it to Control.Invoke so Invoker runs on the UI
        /// thread.
        /// </summary>
        private InvokerDelegate invoker;
        /// <summary>
        /// Modem drivers as last assigned through the Modems property: index 0 is the primary modem
        /// and index 1 the reserve. SaveSettings disposes them and sets this to null.
        /// </summary>
        private Modem[] _modems;
        /// <summary>
        /// While false, CheckPing polls modem signal. butUpdate and butOn set it true, which pauses
        /// that polling, and Balance and butOff clear it again.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Set by Connect; cleared when a pon output line longer than 10 characters arrives, when
        /// the timer finds an address, or by Disconnect. While it is true the timer appends
        /// progress stars.
        /// </summary>
        private bool _isConnecting;
        /// <summary>
        /// Timer ticks counted during a connect attempt; when it reaches 7 the attempt is reported
        /// as failed.
        /// </summary>
        private byte _countSeconds;
        /// <summary>
        /// Index into IPAdressForPing, raised after each failed ping so the next pass tries the
        /// next address, always taken modulo the array length. As a byte it wraps from 255 to 0.
        /// </summary>
        private byte _indexIP;

        /// <summary>
        /// Parameter dialog created in FillSettings; butParametres and SaveSettings both
        /// dereference it, so FillSettings must run before either.
        /// </summary>
        private NetworkParams _networkParams;

        private delegate string InvokerDelegate1(int index);

        /// <summary>
        /// Builds the controls and binds the invoker delegate; the ping thread is started only by
        /// Initialize.
        /// </summary>
        public Network()
        {
            InitializeComponent();
            invoker = Invoker;
        }
        /// <summary>
        /// The ping thread started by Initialize. Because it is static and reassigned on each
        /// Initialize call, GiveUp interrupts only the most recently started thread.
        /// </summary>
        internal static Thread ThreadVerifyInternet { get; private set; } = null;

        /// <summary>
        /// Body of the ping thread. Each pass may refresh modem signal, then pings one address,
        /// reports the result through Invoker and sleeps 3 s. The loop ends only on
        /// ThreadInterruptedException, which GiveUp causes with Interrupt; any other exception is
        /// swallowed and the loop goes on.
        /// </summary>
        private void CheckPing()
        {
            while (true)
            {
                try
                {
                    // Signal is read only while _isConnected is false and the lists are enabled. A
                    // successful ping disables the lists (code 3 with false), so polling stops
                    // once the link is up.
                    if (!_isConnected)
                    {
                        if (listBox1.Enabled && _modems != null)
                        {
                            // Readings are treated as 0 to 30 and scaled to a percentage: 15 gives
                            // 15/30*100 = 50. A primary reading outside that range is shown as 0.
                            float signal0 = _modems[0].GetNetworkSignal();
                            float signal1 = 0;
                            // The second modem is read only when present; otherwise signal1 stays
                            // 0, and Invoker displays it only when cbUse2Modems is checked.
                            if (_modems.Length > 1)
                                signal1 = _modems[1].GetNetworkSignal();
                            if (signal0 < 0 || signal0 > 30)
                                signal0 = 0;
                            Invoke(invoker, 1, (int)(signal0/30*100), (int)(signal1/30*100));
                        }
                        
                    }
                    // The checkbox is read on every pass and selects the ping path:
                    // Helper.PingNative called with 5, or the .NET Ping class.
                    if (cbUseNativePingMethod.Checked)
                    {
                        string[] ipAdresses = ApplicationConfig.Instance.NetworkSettings.IPAdressForPing;
                        long time = 0;
                        byte lost = 0;
                        // The address is chosen by _indexIP modulo the list length, so with three
                        // addresses an index of 4 selects the second one. time and lost come back
                        // as out parameters.
                        bool result = Helper.PingNative(ipAdresses[_indexIP % ipAdresses.Length], 5, out time, out lost);
                        // On failure the status shows off, both lists are re-enabled (code 3 with
                        // true) and the next address is used on the following pass.
                        if (!result)
                        {
                            Invoke(invoker, 2, "Состояние интер.: ВЫКЛ.", "");
                            Invoke(invoker, 3, true, true);
                            _indexIP++;
                        }
                        else
                        {
                            // A non-zero loss adds a second line. Invoker colours the label dark
                            // red only when that loss line is present.
                            if (lost > 0)
                                Invoke(invoker, 2, $"Состояние интер.: ВКЛ. Время: {time} мс\nПотери: {lost} %", "");
                            else
                                Invoke(invoker, 2, $"Состояние интер.: ВКЛ. Время: {time} мс", "");
                            // Success disables both lists, which also stops the signal reads
                            // above.
                            Invoke(invoker, 3, false, false);
                        }
                    }
                    else
                    {
                        // A new Ping is created on each pass. The send waits up to 10000 ms and
                        // uses a 36-byte zero buffer.
                        var ping = new Ping();
                        try
                        {
                            string[] ipAdresses = ApplicationConfig.Instance.NetworkSettings.IPAdressForPing;
                            PingReply reply = ping.Send(ipAdresses[_indexIP % ipAdresses.Length], 10000, new byte[36]);
                            if (reply.Status == IPStatus.Success)
                            {
                                // Loss is taken from how many of the 36 sent bytes came back. The
                                // expression reduces to 36 minus the echo length, so a full
                                // 36-byte echo gives 0 and a 30-byte echo gives 100*6/100 = 6.
                                int loss = 100 * (36 - reply.Buffer.Length) / 100;
                                if (loss > 0)
                                    Invoke(invoker, 2, $"Состояние интер.: ВКЛ. Время: {reply.RoundtripTime} мс\nПотери: {loss} %", "");
                                else
                                    Invoke(invoker, 2, $"Состояние интер.: ВКЛ. Время: {reply.RoundtripTime} мс", "");
                                Invoke(invoker, 3, false, false);
                            }
                            else
                            {
                                // A non-success status moves on to the next address and reports
                                // the link as off.
                                _indexIP++;
                                Invoke(invoker, 2, "Состояние интер.: ВЫКЛ.", "");
                                Invoke(invoker, 3, true, true);
                            }
                        }
                        catch (ThreadInterruptedException)
                        {
                            // An Interrupt from GiveUp that arrives during the send ends the
                            // thread.
                            return;
                        }
                        catch (Exception)
                        {
                            // Any other send failure, such as a PingException, reports the link as
                            // off but keeps the current address index.
                            Invoke(invoker, 2, "Состояние интер.: ВЫКЛ.", "");
                            Invoke(invoker, 3, true, true);
                        }
                    }
                    // GiveUp's Interrupt usually lands during this pause; the catch below turns it
                    // into the thread's exit.
                    Thread.Sleep(3000);
                }
                catch (ThreadInterruptedException)
                {
                    return;
                }
                catch (Exception)
                {

                }
            }            
        }
        /// <summary>
        /// Starts a new background ping thread and rebuilds both connection lists from the file
        /// names under /etc/ppp/peers/. It also replaces NetworkSettings.Connections with one
        /// Connection per file. The saved primary and reserve names are then reselected; the empty
        /// catches stop a failed selection from aborting the rest. Each call starts another thread
        /// and overwrites ThreadVerifyInternet.
        /// </summary>
        public void Initialize()
        {
            _countSeconds = 0;

            ThreadVerifyInternet = new Thread(CheckPing);
            // As a background thread it does not keep the process alive if GiveUp is never called.
            ThreadVerifyInternet.IsBackground = true;
            ThreadVerifyInternet.Name = "ThreadVerifyInternet";
            ThreadVerifyInternet.Start();
            listBox1.Items.Clear();
            listBox2.Items.Clear();
            // Cleared before the loop, so afterwards it holds exactly one entry per peer file.
            ApplicationConfig.Instance.NetworkSettings.Connections.Clear();
            foreach (var item in Directory.GetFiles("/etc/ppp/peers/"))
            {
                // Keeps only the last path segment, so "/etc/ppp/peers/gsm" becomes "gsm", the
                // form that Connect later passes to pon.
                var tmp2 = item.Split('/');
                listBox1.Items.Add(tmp2[tmp2.Length - 1]);
                listBox2.Items.Add(tmp2[tmp2.Length - 1]);
                ApplicationConfig.Instance.NetworkSettings.Connections.Add(new Connection { NameConnection = tmp2[tmp2.Length - 1] });
            }
            if (ApplicationConfig.Instance.NetworkSettings != null)//заполняем имеющиеся
            {
                if ((ApplicationConfig.Instance.NetworkSettings.UsedConnection != null) && (ApplicationConfig.Instance.NetworkSettings.UsedConnection.NameConnection != null))
                {
                    try
                    {
                        // Setting SelectedItem raises listBox_SelectedIndexChanged, which replaces
                        // UsedConnection with a new Connection whose NameConnection is this item.
                        listBox1.SelectedItem = ApplicationConfig.Instance.NetworkSettings.UsedConnection.NameConnection;
                    }
                    catch (Exception)
                    {
                    }
                }
                if ((ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection != null) && (ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.NameConnection != null))
                {
                    try
                    {
                        // Same for the reserve list, which rebuilds UsedReservedConnection through
                        // the same handler.
                        listBox2.SelectedItem = ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.NameConnection;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

        }

        /// <summary>
        /// Fires whenever the testing-server radio changes state, in either direction. If queued
        /// single or group payments exist, the user is asked whether to delete them, and on Yes
        /// every loaded record is removed. FillSettings detaches this handler while restoring the
        /// saved server.
        /// </summary>
        private void RbServer_CheckedChanged(object sender, EventArgs e)
        {
            var payments = TotalStorage.Instance.PaymentsData.Load();
            var paymentsGr = TotalStorage.Instance.PaymentsGroupData.Load();
            if (payments.Count() > 0 || paymentsGr.Count() > 0)
            {
                if (MessageBox.Show("В базе данных терминала имеются платежи, ожидающие допроводки. Необходимо предварительно допровести их или удалить, чтобы избежать проблем. Удалить платежи?", "ВНИМАНИЕ!!! ПОДВИСШИЕ ПЛАТЕЖИ", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.Yes)
                {
                    if (payments.Count() > 0)
                    {
                        foreach (var tmp in payments)
                        {
                            TotalStorage.Instance.PaymentsData.Remove(tmp);
                        }
                    }
                    if (paymentsGr.Count() > 0)
                    {
                        foreach (var tmp in paymentsGr)
                        {
                            TotalStorage.Instance.PaymentsGroupData.Remove(tmp);
                        }
                    }

                }
            }
            // Runs on every call, whatever the answer and even when no payments were found, so the
            // task store is emptied on each server switch.
            TotalStorage.Instance.TaskData.RemoveAll();
        }

        /// <summary>
        /// Runs on the UI thread through Control.Invoke from CheckPing. Code 1 writes the signal
        /// percentages, with the second only when two modems are in use. Code 2 writes the status
        /// text and picks its colour, and code 3 enables or disables both lists from data. data2 is
        /// ignored by codes 2 and 3, and unknown codes do nothing.
        /// </summary>
        private void Invoker(int value, object data, object data2)
        {
            switch (value)
            {
                case 1:
                    label1Signal.Text = data.ToString();
                    if (cbUse2Modems.Checked)
                        label2Signal.Text = data2.ToString();
                    break;
                case 2:
                    labelNetworkStatus.Text = data.ToString();
                    // The colour follows the text: CheckPing adds the loss line only when loss is
                    // above 0, so dark red marks pings that reported loss.
                    if (labelNetworkStatus.Text.ToLower().Contains("потери"))
                        labelNetworkStatus.ForeColor = Color.DarkRed;
                    else
                        labelNetworkStatus.ForeColor = Color.Black;
                    break;
                case 3:
                    listBox1.Enabled = (bool)data;
                    listBox2.Enabled = (bool)data;
                    break;
            }
        }

        private void CbUseNativePingMethod_CheckedChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Shows or hides every second-modem control together with the checkbox. On checking, the
        /// swap button is enabled only if Equipment holds at least two modems with a non-null
        /// second one. On unchecking, it is disabled only if that is not the case; otherwise its
        /// Enabled state is left unchanged.
        /// </summary>
        private void Cb2ModemCheckChanged(object sender, EventArgs e)
        {
            if (cbUse2Modems.Checked)//включено
            {
                groupBox7.Visible = true;
                listBox2.Visible = true;
                label2.Visible = true;
                butParametres.Visible = true;
                rbModem1.Visible = true;
                rbModem2.Visible = true;
                butReplaceModems.Visible = true;
                if (Equipment.Instance.Modems != null && Equipment.Instance.Modems.Length > 1 && Equipment.Instance.Modems[1] != null)
                    butReplaceModems.Enabled = true;
            }
            else//выключено
            {
                groupBox7.Visible = false;
                listBox2.Visible = false;
                label2.Visible = false;
                butParametres.Visible = false;
                rbModem1.Visible = false;
                rbModem2.Visible = false;
                butReplaceModems.Visible = false;
                if (!(Equipment.Instance.Modems != null && Equipment.Instance.Modems.Length > 1 && Equipment.Instance.Modems[1] != null))
                    butReplaceModems.Enabled = false;
            }
        }

        /// <summary>
        /// Shuts down the page's background work. If Wi-Fi mode launched the desktop panel and
        /// applet, they are killed, and the connect timer stops. If the ping thread is alive it is
        /// interrupted, which ends CheckPing, and the lists are re-enabled because that thread will
        /// no longer update them.
        /// </summary>
        public void GiveUp()
        {
            if (NetworkConfigManagerUsing == true)
            {
                try
                {
                    // Processes are matched by name through killall; a failure to start killall is
                    // ignored.
                    System.Diagnostics.Process.Start("killall", "lxpanel");
                    System.Diagnostics.Process.Start("killall", "nm-applet");
                }
                catch (Exception)
                {
                }
            }
            timerVerifyNetwork.Stop();
            if (ThreadVerifyInternet != null && ThreadVerifyInternet.IsAlive)
            {
                ThreadVerifyInternet.Interrupt();
                listBox1.Enabled = true;
                listBox2.Enabled = true;
            }
        }
        /// <summary>
        /// Shared click handler for all seven buttons. The case is chosen by the control's Name
        /// string, so a button whose Name differs from its case label does nothing here.
        /// </summary>
        private void Button_Click(object sender, EventArgs e)
        {
            Button _b = sender as Button;
            switch (_b.Name)
            {
                #region отключение модема от системы
                case "butEject":
                    // Takes down every PPP link with poff -a and blocks the UI thread for 5 s. It
                    // then disposes all of Equipment's drivers and nulls its array, so later
                    // checks see no modem.
                    Helper.SystemCommand("poff", "-a", null, true, false, null, out string output, true);
                    Thread.Sleep(5000);
                    if (Equipment.Instance.Modems != null)
                    {
                        for (byte i = 0; i < Equipment.Instance.Modems.Length; i++)
                        {
                            Equipment.Instance.Modems[i].Dispose();
                        }
                        Equipment.Instance.Modems = null;
                    }
                    butEject.Text = "Извлекайте";
                    butReplaceModems.Enabled = false;
                    break;
                #endregion
                #region поиск модема
                case "butFind":
                    // Stops the connect timer and clears the saved primary connection name before
                    // the search. The disposed drivers are not removed from Equipment's array
                    // here.
                    timerVerifyNetwork.Stop();
                    if(ApplicationConfig.Instance.NetworkSettings!=null && ApplicationConfig.Instance.NetworkSettings.UsedConnection!=null)
                    ApplicationConfig.Instance.NetworkSettings.UsedConnection.NameConnection = "";
                    if (Equipment.Instance.Modems != null)
                    {
                        for (byte i = 0; i < Equipment.Instance.Modems.Length; i++)
                        {
                            Equipment.Instance.Modems[i].Dispose();
                        }
                    }

                    // The port labels show the searching text; FindModems then looks for two
                    // modems only when the checkbox is checked.
                    label1Port.Text = "Поиск";
                    label2Port.Text = "Поиск";

                    Equipment.Instance.FindModems(cbUse2Modems.Checked);
                    butEject.Text = "Безопасно извлечь";

                    break;
                #endregion
                #region обновить инфо
                case "butUpdate":                    
                    // Balance is requested only when Equipment has modems. Setting _isConnected
                    // pauses signal polling in CheckPing until Balance clears it.
                    if (Equipment.Instance.Modems != null)
                        Equipment.Instance.GetModemBalance();
                    else
                        label1Balance.Text = "Найдите модем";
                    _isConnected = true;
                    break;
                #endregion
                #region отключиться
                case "butOff":
                    // A primary selection is required. The disconnect runs on a pool thread, and
                    // the UI is reset at once without waiting for it; its failures are only
                    // logged.
                    if (listBox1.SelectedItem != null)
                    {
                        labelProcess.Text = "";
                        Task.Run(() =>
                        {
                            try
                            {
                                Disconnect();
                            }
                            catch (Exception ex)
                            {
                                Logs.AppError.Warning(ex.ToString());
                            }

                        });
                        _isConnected = false;
                        labelProcess.Text = "";
                        listBox1.Enabled = true;
                        listBox2.Enabled = true;
                    }
                    else
                    {
                        labelNetworkStatus.Text = "Нет выбраного подключения";
                    }
                    // The timer is stopped in both branches, whether or not a connection was
                    // selected.
                    timerVerifyNetwork.Stop();
                    break;
                #endregion
                #region соединиться
                case "butOn":
                    // The timer starts before connecting so timer1_Tick can watch for the address.
                    // _isConnected stops signal reads, and Equipment's drivers are disposed after
                    // a 1 s wait.
                    timerVerifyNetwork.Start();
                    _isConnected = true;
                    if (Equipment.Instance.Modems != null)
                    {
                        Thread.Sleep(1000);
                        for (byte i = 0; i < Equipment.Instance.Modems.Length; i++)
                        {
                            Equipment.Instance.Modems[i].Dispose();
                        }
                        Equipment.Instance.Modems = null;
                    }
                    labelProcess.Text = "";
                    // Connect blocks until pon exits, so it runs on a pool thread; any exception
                    // it throws is logged.
                    Task.Run(() =>
                    {
                        try
                        {
                            Connect();
                        }
                        catch (Exception ex)
                        {
                            Logs.AppError.Warning(ex.ToString());
                        }
                    });
                    break;
                #endregion
                #region заменить модем
                case "butReplaceModems":
                    // Needs two modems. Swaps the drivers and every per-modem label, moves the
                    // primary marker to the new first modem and points Connections.ModemPort at
                    // the new first port. The list selections are swapped too, so each connection
                    // follows its modem.
                    if (_modems != null && _modems.Length > 1 && _modems[1] != null)
                    {
                        Modem modem = _modems[0];
                        _modems[0] = _modems[1];
                        _modems[1] = modem;
                        // Only the part before "/" is kept from the first box, so the marker
                        // suffix does not pile up. For example, "A/главный" and "B" become
                        // "B/главный" and "A".
                        string tmp = groupBox6.Text.Split('/')[0];
                        groupBox6.Text = groupBox7.Text + "/главный";
                        groupBox7.Text = tmp;
                        tmp = label1Balance.Text;
                        label1Balance.Text = label2Balance.Text;
                        label2Balance.Text = tmp;
                        tmp = label1PIN.Text;
                        label1PIN.Text = label2PIN.Text;
                        label2PIN.Text = tmp;
                        tmp = label1Port.Text;
                        label1Port.Text = label2Port.Text;
                        label2Port.Text = tmp;
                        tmp = label1Signal.Text;
                        label1Signal.Text = label2Signal.Text;
                        label2Signal.Text = tmp;
                        tmp = rbModem1.Text;
                        rbModem1.Text = rbModem2.Text;
                        rbModem2.Text = tmp;
                        Connections.ModemPort = _modems[0].Port;

                        ApplicationConfig.Instance.NetworkSettings.UsedConnection = new Entities.Connection();
                        // Each SelectedIndex assignment raises listBox_SelectedIndexChanged
                        // partway through the swap. Both Connection objects are then rebuilt from
                        // the final selections, so they match the lists.
                        int index = listBox1.SelectedIndex;
                        listBox1.SelectedIndex = listBox2.SelectedIndex;
                        listBox2.SelectedIndex = index;
                        if (listBox1.SelectedItem != null)
                            ApplicationConfig.Instance.NetworkSettings.UsedConnection.NameConnection = listBox1.SelectedItem.ToString();

                        ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection = new Entities.Connection();
                        if (listBox2.SelectedItem != null)
                            ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.NameConnection = listBox2.SelectedItem.ToString();
                    }
                    break;
                #endregion
                case "butParametres":
                    // Modal dialog created in FillSettings; its values are read back only by
                    // SaveSettings.
                    _networkParams.ShowDialog();
                    break;
            }
        }

        /// <summary>
        /// Shows one modem by name and port and stores that port as the only entry of PortsModem,
        /// replacing any earlier array.
        /// </summary>
        public void SetQualcom(string port, string name)
        {
            rbModem1.Text = name;
            groupBox6.Text = name;
            label1Port.Text = port;
            ApplicationConfig.Instance.NetworkSettings.PortsModem = new string[1];
            ApplicationConfig.Instance.NetworkSettings.PortsModem[0] = port;
        }

        /// <summary>
        /// Свойство драйверов модемов.
        /// </summary>
        public Modem[] Modems
        {
            get
            {
                return _modems;
            }
            // A null value shows the not-found text for both modems. Otherwise the code checks
            // four conditions: two or more modems, two-modem mode on, a reserve connection and a
            // recorded primary IdDevice. When all hold, value[0] and value[1] are first reordered
            // in place so the primary identity sits at index 0. They are then copied into a new
            // array and the labels and PortsModem are filled. Exceptions are logged and leave the
            // labels partly updated.
            set
            {
                try
                {
                    if (value != null)
                    {
                        //создали массив для модемов и наполняем его
                        _modems = new Modem[value.Length];

                        if (value.Length > 1 && ApplicationConfig.Instance.NetworkSettings.Use2modems && ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection != null)
                        {
                            Modem tmp = null;
                            // An empty IdDevice means no identity has been stored yet, so the
                            // detection order is kept.
                            if (!string.IsNullOrEmpty(ApplicationConfig.Instance.NetworkSettings.UsedConnection.IdDevice))
                            {//модем уже один раз выбирали
                                switch (ApplicationConfig.Instance.NetworkSettings.ModemComparator)
                                {
                                    // A /dev/ttyS port is compared in full. Other ports are
                                    // compared on their first 9 characters: "/dev/ttyUSB0" and
                                    // "/dev/ttyUSB3" both give "/dev/ttyU", while "/dev/ttyACM0"
                                    // gives "/dev/ttyA".
                                    case DeviceComparator.Port:
                                        if (value[0].Port.StartsWith("/dev/ttyS"))
                                        {
                                            if (value[0].Port == ApplicationConfig.Instance.NetworkSettings.UsedConnection.IdDevice)
                                            {
                                                // break leaves the switch and keeps the order,
                                                // because the first modem already carries the
                                                // primary identity.
                                                break;
                                            }
                                            else if (value[0].Port == ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.IdDevice)
                                            {
                                                // The first modem carries the reserve identity, so
                                                // the two are swapped. The swap also changes the
                                                // array the caller passed in.
                                                tmp = value[0];
                                                value[0] = value[1];
                                                value[1] = tmp;
                                            }
                                            else
                                            {

                                            }
                                        }
                                        else if (value[1].Port.StartsWith("/dev/ttyS"))
                                        {
                                            if (value[1].Port == ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.IdDevice)
                                            {
                                                break;
                                            }
                                            else if (value[1].Port == ApplicationConfig.Instance.NetworkSettings.UsedConnection.IdDevice)
                                            {
                                                tmp = value[0];
                                                value[0] = value[1];
                                                value[1] = tmp;
                                            }
                                            else
                                            {

                                            }
                                        }
                                        else
                                        {
                                            // Substring(0, 9) needs at least 9 characters in both
                                            // strings; a shorter port or IdDevice throws, and the
                                            // setter's catch handles it.
                                            if (value[0].Port.Substring(0, 9) == ApplicationConfig.Instance.NetworkSettings.UsedConnection.IdDevice.Substring(0, 9))
                                            {
                                                break;
                                            }
                                            else if (value[0].Port.Substring(0, 9) == ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.IdDevice.Substring(0, 9))
                                            {
                                                tmp = value[0];
                                                value[0] = value[1];
                                                value[1] = tmp;
                                            }
                                            else
                                            {
                                                // When the first modem matches neither identity, the
                                                // second decides: if it matches the primary the pair
                                                // is swapped, otherwise the order stays.
                                                if (value[1].Port.Substring(0, 9) == ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.IdDevice.Substring(0, 9))
                                                {
                                                    break;
                                                }
                                                else if (value[1].Port.Substring(0, 9) == ApplicationConfig.Instance.NetworkSettings.UsedConnection.IdDevice.Substring(0, 9))
                                                {
                                                    tmp = value[0];
                                                    value[0] = value[1];
                                                    value[1] = tmp;
                                                }
                                                else
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                        break;
                                    // Same decision using each modem's name. SaveSettings picks
                                    // this comparator when both modems share a port family but
                                    // report different names.
                                    case DeviceComparator.TextValueFromPort:
                                        {
                                            if (value[0].GetModemName() == ApplicationConfig.Instance.NetworkSettings.UsedConnection.IdDevice)
                                            {
                                                break;
                                            }
                                            else if (value[0].GetModemName() == ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.IdDevice)
                                            {
                                                tmp = value[0];
                                                value[0] = value[1];
                                                value[1] = tmp;
                                            }
                                            else
                                            {
                                                if (value[1].GetModemName() == ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.IdDevice)
                                                {
                                                    break;
                                                }
                                                else if (value[1].GetModemName() == ApplicationConfig.Instance.NetworkSettings.UsedConnection.IdDevice)
                                                {
                                                    tmp = value[0];
                                                    value[0] = value[1];
                                                    value[1] = tmp;
                                                }
                                                else
                                                {
                                                    break;
                                                }
                                            }

                                        }
                                        break;
                                    // Same decision using serial numbers. SaveSettings picks this
                                    // comparator when the modems share both port family and name.
                                    case DeviceComparator.SerialNumber:
                                        {
                                            if (value[0].GetSerialNumber() == ApplicationConfig.Instance.NetworkSettings.UsedConnection.IdDevice)
                                            {
                                                break;
                                            }
                                            else if (value[0].GetSerialNumber() == ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.IdDevice)
                                            {//нужно поменять местами индексы в массиве модемов
                                                tmp = value[0];
                                                value[0] = value[1];
                                                value[1] = tmp;
                                            }
                                            else
                                            {
                                                if (value[1].GetSerialNumber() == ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.IdDevice)
                                                {
                                                    break;
                                                }
                                                else if (value[1].GetSerialNumber() == ApplicationConfig.Instance.NetworkSettings.UsedConnection.IdDevice)
                                                {//нужно поменять местами индексы в массиве модемов
                                                    tmp = value[0];
                                                    value[0] = value[1];
                                                    value[1] = tmp;
                                                }
                                                else
                                                {
                                                }
                                            }

                                        }
                                        break;
                                }
                            }
                        }

                        butUpdate.Enabled = true;

                        // Stays disabled unless the two-modem branch below enables it.
                        butReplaceModems.Enabled = false;
                        _modems[0] = value[0];
                        // Modems without a SIM slot get a fixed text; otherwise the PIN status
                        // enum name is shown. GetPinStatus is called a second time in that case.
                        label1PIN.Text = _modems[0].GetPinStatus() == ModemResult.ModemWithoutSim ? "симкарта не предусмотр." : _modems[0].GetPinStatus().ToString();
                        label1Port.Text = _modems[0].Port;
                        // PortsModem is reallocated at the modem count: index 0 holds the primary
                        // port and index 1 the reserve port.
                        ApplicationConfig.Instance.NetworkSettings.PortsModem = new string[value.Length];
                        ApplicationConfig.Instance.NetworkSettings.PortsModem[0] = _modems[0].Port;
                       
                        // The display name falls back to the port when the modem reports no name.
                        if (!string.IsNullOrEmpty(_modems[0].GetModemName()))
                        {
                            rbModem1.Text = _modems[0].GetModemName();
                            groupBox6.Text = _modems[0].GetModemName();
                        }
                        else
                        {
                            rbModem1.Text = _modems[0].Port;
                            groupBox6.Text = _modems[0].Port;
                        }
                        if (value.Length > 1)//используем два модема
                        {

                            _modems[1] = value[1];
                            if (!string.IsNullOrEmpty(_modems[1].GetModemName()))
                            {
                                groupBox7.Text = _modems[1].GetModemName();
                                rbModem2.Text = _modems[1].GetModemName();
                            }
                            else
                            {
                                // Without a name, the reserve modem is labelled by the identity
                                // its comparator uses, the port or the serial number. With
                                // TextValueFromPort the empty name is shown as it is.
                                switch (ApplicationConfig.Instance.NetworkSettings.ModemComparator)
                                {
                                    case DeviceComparator.TextValueFromPort:
                                        {
                                            groupBox7.Text = _modems[1].GetModemName();
                                            rbModem2.Text = _modems[1].GetModemName();
                                            break;
                                        }
                                    case DeviceComparator.Port:
                                        {
                                            rbModem2.Text = _modems[1].Port;
                                            groupBox7.Text = _modems[1].Port;
                                            break;
                                        }
                                    case DeviceComparator.SerialNumber:
                                        {
                                            groupBox7.Text = _modems[1].GetSerialNumber();
                                            rbModem2.Text = _modems[1].GetSerialNumber();
                                            break;
                                        }

                                }


                            }
                            butReplaceModems.Enabled = true;
                            label2PIN.Text = _modems[1].GetPinStatus() == ModemResult.ModemWithoutSim ? "симкарта не предусмотр." : _modems[1].GetPinStatus().ToString();
                            label2Port.Text = _modems[1].Port;
                            ApplicationConfig.Instance.NetworkSettings.PortsModem[1] = _modems[1].Port;
                        }
                        else
                            label2Port.Text = "модем не найден";
                    }
                    else
                    {
                        label1Port.Text = "модем не найден";
                        label2Port.Text = "модем не найден";
                    }
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            }
        }
       
        /// <summary>
        /// Validates the MTU box on every edit and, when the value is usable, writes it into every
        /// peer file. Empty text is accepted and changes nothing. Text that is not a whole number
        /// from 0 to 65535 is rejected and cleared, and numbers above 1500 are replaced by the
        /// saved value.
        /// </summary>
        private void TextChangedHandler(object sender, EventArgs e)
        {
            string value = (sender as TextBox).Text;
            ushort number = 0;
            if (!string.IsNullOrEmpty(value) && !UInt16.TryParse(value, out number))
            {
                MessageBox.Show("Введите положительное число", "ОШИБКА ПОЛЬЗОВАТЕЛЯ!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The handler is detached while clearing so the empty text does not re-enter it.
                tbMtu.TextChanged -= TextChangedHandler;
                tbMtu.Text = "";
                tbMtu.TextChanged += TextChangedHandler;
            }
            else if (number > 1500)
            {
                // This assignment keeps the handler attached, so the handler runs again with the
                // saved value and, if that value is non-empty, rewrites the peer files with it.
                tbMtu.Text = ApplicationConfig.Instance.NetworkSettings.Mtu;
                MessageBox.Show("Число MTU не должно быть больше 1500", "ОШИБКА ПОЛЬЗОВАТЕЛЯ!", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (!string.IsNullOrEmpty(value))
            {
                // Each peer file is read into temp, dropping every line that contains "mtu"
                // anywhere, then rewritten with those lines plus a final "mtu <value>" line;
                // "1400" appends "mtu 1400". temp is cleared per file so lines do not carry over
                // between files.
                List<string> temp = new List<string>();
                foreach (var item in Directory.GetFiles("/etc/ppp/peers"))
                {
                    temp.Clear();
                    using (StreamReader sr = new StreamReader(item))
                    {
                        while (true)
                        {
                            string line = sr.ReadLine();
                            if (line == null)
                            {
                                break;
                            }
                            else if (!line.Contains("mtu"))
                                temp.Add(line);
                        }
                    }
                    using (StreamWriter sw = new StreamWriter(item))
                    {
                        foreach (var item1 in temp)
                        {
                            sw.WriteLine(item1);
                        }
                        sw.WriteLine("mtu " + value);
                    }
                }                
                // Only the in-memory settings change here; SaveSettings persists them.
                ApplicationConfig.Instance.NetworkSettings.Mtu = value;
            }
        }

        /// <summary>
        /// Opens the on-screen KeyBoard dialog with the box's text and Tag. On OK the text is
        /// written back, which for tbMtu raises TextChangedHandler.
        /// </summary>
        private void textBox1_MouseClick(object sender, MouseEventArgs e)
        {
            TextBox text = (sender as TextBox);
            KeyBoard k = new KeyBoard(text.Text, text.Tag as string);
            if (k.ShowDialog() == DialogResult.OK)
                text.Text = k.GetText();
        }

        /// <summary>
        /// Any selection change replaces the matching Connection with a new one whose
        /// NameConnection is the chosen item. The old object, with any IdDevice it held, is
        /// discarded. Only the list named "listBox1" maps to the primary connection.
        /// </summary>
        private void listBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            ListBox _list = sender as ListBox;
            if (_list.Name == "listBox1")
            {
                ApplicationConfig.Instance.NetworkSettings.UsedConnection = new Entities.Connection();
                if (listBox1.SelectedItem != null)
                    ApplicationConfig.Instance.NetworkSettings.UsedConnection.NameConnection = listBox1.SelectedItem.ToString();
            }
            else
            {
                ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection = new Entities.Connection();
                if (listBox2.SelectedItem != null)
                    ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.NameConnection = listBox2.SelectedItem.ToString();
            }
        }

        /// <summary>
        /// Loads NetworkSettings into the controls. It adds the peer names to both lists without
        /// clearing them first and reselects the saved connections. It then sets the server,
        /// interface type, two-modem, modem-management, MTU and ping-method controls and creates
        /// the parameter dialog. When no settings exist, defaults are created instead, with a
        /// three-slot ping address array.
        /// </summary>
        public void FillSettings()
        {
            foreach (var item in Directory.GetFiles("/etc/ppp/peers/"))
            {
                var tmp2 = item.Split('/');
                listBox1.Items.Add(tmp2[tmp2.Length - 1]);
                listBox2.Items.Add(tmp2[tmp2.Length - 1]);
            }
            if (ApplicationConfig.Instance.NetworkSettings != null)//заполняем имеющиеся
            {
                if ((ApplicationConfig.Instance.NetworkSettings.UsedConnection != null) && (ApplicationConfig.Instance.NetworkSettings.UsedConnection.NameConnection != null))
                {
                    try
                    {
                        listBox1.SelectedItem = ApplicationConfig.Instance.NetworkSettings.UsedConnection.NameConnection;
                    }
                    catch (Exception)
                    {
                    }
                }
                if ((ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection != null) && (ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.NameConnection != null))
                {
                    try
                    {
                        listBox2.SelectedItem = ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.NameConnection;
                    }
                    catch (Exception)
                    {
                    }
                }
                rbTestingServer.CheckedChanged -= RbServer_CheckedChanged;
                // Detached so restoring the saved server does not prompt about payments or clear
                // the task store.
                rbTestingServer.Checked = ApplicationConfig.Instance.NetworkSettings.UsedServer == ServerInterface.Testing ? true : false;
                rbTestingServer.CheckedChanged += RbServer_CheckedChanged;
                if (ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.Modem)
                {
                    rbModem.Checked = true;
                    // Checking the box raises Cb2ModemCheckChanged, so the second-modem controls
                    // match the saved value.
                    cbUse2Modems.Checked = ApplicationConfig.Instance.NetworkSettings.Use2modems;
                }
                else
                {
                    if (ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.Cable)
                        rbLAN.Checked = true;
                    else if (ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.PPPoE)
                        rbPPPoE.Checked = true;
                    else if (ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WIFI)
                        rbWiFi.Checked = true;
                    else
                        rbHiLink.Checked = true;
                }
                // Non-positive saved values fall back to 3 tries, 1 cycle and 60 for the reserve
                // timeout.
                int tries = ApplicationConfig.Instance.NetworkSettings.TriesConnect > 0 ? ApplicationConfig.Instance.NetworkSettings.TriesConnect : 3;
                int cycles = ApplicationConfig.Instance.NetworkSettings.QuantityCycles > 0 ? ApplicationConfig.Instance.NetworkSettings.QuantityCycles : 1;
                int timeout = ApplicationConfig.Instance.NetworkSettings.TimeoutForReserve > 0 ? ApplicationConfig.Instance.NetworkSettings.TimeoutForReserve : 60;

                _networkParams = new NetworkParams(tries, cycles, timeout);

                if (ApplicationConfig.Instance.NetworkSettings.DoNotManagerModem)
                    cbDoNotManagerModem.Checked = true;
                if (!string.IsNullOrEmpty(ApplicationConfig.Instance.NetworkSettings.Mtu))
                {
                    // Detached so loading the saved MTU does not rewrite every peer file.
                    tbMtu.TextChanged -= TextChangedHandler;
                    tbMtu.Text = ApplicationConfig.Instance.NetworkSettings.Mtu;
                    tbMtu.TextChanged += TextChangedHandler;
                }
                cbUseNativePingMethod.Checked = ApplicationConfig.Instance.NetworkSettings.UseNativePing;
            }
            else
            {
                // Defaults: a new settings object with an empty connection list and a blank
                // primary connection. UsedReservedConnection keeps whatever the NetworkSettings
                // constructor gives it.
                _networkParams = new NetworkParams();
                //заполняем по умолчанию
                ApplicationConfig.Instance.NetworkSettings = new NetworkSettings();
                ApplicationConfig.Instance.NetworkSettings.IPAdressForPing = new string[3];
                ApplicationConfig.Instance.NetworkSettings.Connections = new List<Connection>();
                ApplicationConfig.Instance.NetworkSettings.UsedConnection = new Connection();
                ApplicationConfig.Instance.NetworkSettings.DoNotManagerModem = false;
            }
        }

        /// <summary>
        /// Takes balance text as a string array: element 0 for the primary modem and element 1 for
        /// the reserve. A null argument or element shows the unsupported text, and texts over 36
        /// characters are cut to 36 plus "...". It also restarts the timer and clears _isConnected,
        /// which resumes the signal polling that butUpdate paused.
        /// </summary>
        public  void Balance(object obj)
        {
            
            timerVerifyNetwork.Start();
            _isConnected = false;
            if (obj == null)
            {
                label1Balance.Text = "Услуга не поддерживает.";
                label2Balance.Text = "Услуга не поддерживает.";
            }
            else
            {
                string[] tmp = obj as string[];
                if (tmp[0] != null)
                    label1Balance.Text = tmp[0].Length > 36 ? tmp[0].Substring(0, 36) + "..." : tmp[0];
                else
                    label1Balance.Text = "Услуга не поддерживает.";
                if (tmp.Length > 1 && tmp[1] != null)
                    label2Balance.Text = tmp[1].Length > 36 ? tmp[1].Substring(0, 36) + "..." : tmp[1];
                else
                    label2Balance.Text = "Услуга не поддерживает.";
            }
        }
        /// <summary>
        /// Runs on a pool thread from butOn. For GSM or PPPoE it takes the connection from the list
        /// matching the checked modem radio and runs pon with it. It blocks until pon exits,
        /// sending output lines to process_OutputDataReceived. Wi-Fi starts a connection editor
        /// through the shell; LAN and HiLink do nothing.
        /// </summary>
        private void Connect()
        {
            _isConnecting = true;
            if (rbModem.Checked || rbPPPoE.Checked)
            {
                // PPPoE is refused with a warning when the OS string contains "ubuntu".
                if (rbPPPoE.Checked && ApplicationConfig.Instance.OS.ToLower().Contains("ubuntu"))
                {
                    MessageBox.Show("Интерфейс PPPoE не поддерживается в ОС Ubuntu", "ПРЕДУПРЕЖДЕНИЕ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;                    
                }


                string connection = "";
                // rbModem1 starts checked, so the first list is used unless the second-modem radio
                // has been chosen.
                if (rbModem1.Checked)
                {
                    if (listBox1.SelectedItem == null)
                    {
                        MessageBox.Show("", "Выберите подключение в первом списке", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    connection = listBox1.SelectedItem.ToString();
                }
                else
                {
                    if (listBox2.SelectedItem == null)
                    {
                        MessageBox.Show("", "Выберите подключение во втором списке", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    connection = listBox2.SelectedItem.ToString();
                }

                try
                {
                    // Both redirected streams are subscribed to the same handler, and line reading
                    // is started on standard output. The process is disposed after it exits, and a
                    // start failure is ignored.
                    using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
                    {
                        proc.StartInfo.FileName = "pon";
                        proc.StartInfo.Arguments = connection;
                        proc.StartInfo.UseShellExecute = false;
                        proc.StartInfo.RedirectStandardOutput = true;
                        proc.StartInfo.RedirectStandardError = true;
                        proc.OutputDataReceived += process_OutputDataReceived;
                        proc.ErrorDataReceived += process_OutputDataReceived;
                        proc.StartInfo.CreateNoWindow = true;
                        proc.Start();
                        proc.BeginOutputReadLine();
                        proc.WaitForExit();
                    }                    
                }
                catch (Exception)
                {
                }

            }
            else if (rbWiFi.Checked)
                Helper.SyscallSystem("nm-connection-editor &");

        }
        /// <summary>
        /// Stops the star animation and resets its counter. Only the GSM type also runs poff -a.
        /// </summary>
        private void Disconnect()
        {
            _isConnecting = false;
            _countSeconds = 0;
            if (rbModem.Checked)
                Helper.SyscallSystem("poff -a");
        }

        /// <summary>
        /// Called on a process reader thread for each output line. Lines longer than 10 characters
        /// stop the star animation and go to labelProcess through BeginInvoke; shorter lines and
        /// the final null are ignored.
        /// </summary>
        private void process_OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (e.Data != null && e.Data.Length > 10)
            {
                _isConnecting = false;
                string data = e.Data;
                BeginInvoke((Action)(() => labelProcess.Text = data));
            }
        }

        /// <summary>
        /// Predicate matching a Connection by name against the primary list's selection, which must
        /// be non-null.
        /// </summary>
        private bool FindConnection(Connection connection)
        {
            if (connection.NameConnection == listBox1.SelectedItem.ToString())
                return true;

            return false;
        }

        /// <summary>
        /// Runs every 5000 ms while the timer is on. Unless labelProcess already shows a dotted
        /// address, it asks SupportConnection for the active interface's IP. Four dot-separated
        /// parts count as connected: the lists are locked, and during a connect the address is
        /// shown. While connecting, one "* " is added per tick until the seventh tick, about 35 s
        /// in, shows the retry text.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!(labelProcess.Text.Split('.').Length == 4))
                {
                    string address = SupportConnection.GetActiveInternetInterface().IP;
                    if (address != null)
                    {
                        if (address.Split('.').Length == 4)
                        {
                            if (_isConnecting)
                            {
                                _isConnecting = false;
                                _countSeconds = 0;
                                labelProcess.Text = address;
                            }
                            listBox1.Enabled = false;
                            listBox2.Enabled = false;
                        }
                    }
                }

                // Ticks 1 to 6 append stars; tick 7 sets _countSeconds to 7 and shows the retry
                // text. Later ticks skip this block because 7 is not below 7, even though
                // _isConnecting stays true.
                if (_isConnecting && _countSeconds < 7)
                {
                    _countSeconds++;
                    if (_countSeconds == 7)
                    {
                        labelProcess.Text = "Попробуйте еще раз";
                        return;
                    }
                    labelProcess.Text += "* ";
                }
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
            }
        }

        /// <summary>
        /// Copies the controls into NetworkSettings, checks the modem choices, then stores and logs
        /// the settings. It returns false without storing when a check fails. With two detected GSM
        /// modems it also chooses how to tell them apart next time and records each modem's
        /// identity as IdDevice, which the Modems setter matches later.
        /// </summary>
        public bool SaveSettings()
        {
            ApplicationConfig.Instance.NetworkSettings.UsedServer = rbTestingServer.Checked ? ServerInterface.Testing : ServerInterface.Working;
            if (rbModem.Checked)
                ApplicationConfig.Instance.NetworkSettings.Type = NetworkInterface.Modem;
            else if (rbLAN.Checked)
                ApplicationConfig.Instance.NetworkSettings.Type = NetworkInterface.Cable;
            else if (rbPPPoE.Checked)
                ApplicationConfig.Instance.NetworkSettings.Type = NetworkInterface.PPPoE;
            else if (rbHiLink.Checked)
                ApplicationConfig.Instance.NetworkSettings.Type = NetworkInterface.Hilink;
            else
                ApplicationConfig.Instance.NetworkSettings.Type = NetworkInterface.WIFI;
            if (rbModem.Checked)
            {
                // GSM needs a primary selection and connection object; with two modems checked,
                // the reserve connection object is needed too.
                if (listBox1.SelectedItem == null || ApplicationConfig.Instance.NetworkSettings.UsedConnection == null)
                {
                    MessageBox.Show("Укажите на вкладке \"Сеть\" главное подключение к интенету.\n Сохранение отклонено.", "Ошибка пользователя", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                if (cbUse2Modems.Checked && ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection == null)
                {
                    MessageBox.Show("Укажите на вкладке \"Сеть\" резервное подключение к интенету.\nСохранение отклонено.", "Ошибка пользователя", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                //выбор порта для подключения к модему.
                if (_modems != null)
                {
                    if (_modems.Length > 1)
                    {
                        // When both modems sit on the same port family, the port cannot tell them
                        // apart, so the name is used, and identical names fall back to serial
                        // numbers. Mixed families such as "/dev/ttyUSB0" with "/dev/ttyACM0", or
                        // any /dev/ttyS port, use the port.
                        if ((_modems[0].Port.StartsWith("/dev/ttyUSB") && _modems[1].Port.StartsWith("/dev/ttyUSB"))||
                            (_modems[0].Port.StartsWith("/dev/ttyACM") && _modems[1].Port.StartsWith("/dev/ttyACM")))
                        {
                            if (_modems[0].GetModemName() == _modems[1].GetModemName())
                            {
                                // Rejected only when both serials are null; if one serial is
                                // available, the SerialNumber comparator is still chosen.
                                if (_modems[0].GetSerialNumber() == null && _modems[1].GetSerialNumber() == null)//не можем отличить модемы
                                {//нужно менять модемы, если один из них подходит, но второй в порту другого - он спалит вполовину больше
                                    //UPD. если серийный номер не заблокирован - указываем его
                                    MessageBox.Show("Oops!", "Недостаточно различий между модемами.\nЗамените один модем или обратитесь в техническую службу поддержки.\nСохранение отклонено", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    return false;
                                }
                                else
                                {
                                    ApplicationConfig.Instance.NetworkSettings.ModemComparator = DeviceComparator.SerialNumber;
                                    ApplicationConfig.Instance.NetworkSettings.UsedConnection.IdDevice = _modems[0].GetSerialNumber();
                                    ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.IdDevice = _modems[1].GetSerialNumber();
                                }
                            }
                            else
                            {
                                ApplicationConfig.Instance.NetworkSettings.ModemComparator = DeviceComparator.TextValueFromPort;
                                //при любом информативном значении будет понятно какой модем включать.
                                ApplicationConfig.Instance.NetworkSettings.UsedConnection.IdDevice = _modems[0].GetModemName();
                                ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.IdDevice = _modems[1].GetModemName();
                            }
                        }
                        else
                        {
                            ApplicationConfig.Instance.NetworkSettings.ModemComparator = DeviceComparator.Port;
                            ApplicationConfig.Instance.NetworkSettings.UsedConnection.IdDevice = _modems[0].Port;
                            ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.IdDevice = _modems[1].Port;
                        }
                        // Names are taken from the lists only when empty, so a name already set by
                        // the selection handler is kept.
                        if (string.IsNullOrEmpty(ApplicationConfig.Instance.NetworkSettings.UsedConnection.NameConnection))
                            ApplicationConfig.Instance.NetworkSettings.UsedConnection.NameConnection = listBox1.SelectedItem.ToString();
                        if (string.IsNullOrEmpty(ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.NameConnection))
                            ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.NameConnection = listBox2.SelectedItem.ToString();
                    }
                    else
                    {
                        // A single detected modem with two-modem mode checked unchecks the box,
                        // which hides the second-modem controls through Cb2ModemCheckChanged, and
                        // is saved as one modem.
                        if (cbUse2Modems.Checked)
                        {
                            MessageBox.Show("Oops!", "Вы хотите использовать 2 модема, но у вас не найдено 2 модема.\nБудет использоваться 1 модем", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            cbUse2Modems.Checked = false;
                        }
                        else if (string.IsNullOrEmpty(ApplicationConfig.Instance.NetworkSettings.UsedConnection.NameConnection))
                            ApplicationConfig.Instance.NetworkSettings.UsedConnection.NameConnection = listBox1.SelectedItem.ToString();
                    }

                    // Updated only when drivers are present; with _modems null, the previously
                    // saved value is kept.
                    ApplicationConfig.Instance.NetworkSettings.Use2modems = cbUse2Modems.Checked;
                }
                // Indices 0, 1 and 2 map to tries, cycles and reserve timeout, the same order
                // FillSettings passes to the NetworkParams constructor.
                int[] values = _networkParams.Values();
                ApplicationConfig.Instance.NetworkSettings.TriesConnect = values[0];
                ApplicationConfig.Instance.NetworkSettings.QuantityCycles = values[1];
                ApplicationConfig.Instance.NetworkSettings.TimeoutForReserve = values[2];

            }
            ApplicationConfig.Instance.NetworkSettings.DoNotManagerModem = cbDoNotManagerModem.Checked;
            // An empty MTU box keeps the previously saved value.
            if (!string.IsNullOrEmpty(tbMtu.Text))
                ApplicationConfig.Instance.NetworkSettings.Mtu = tbMtu.Text;
            ApplicationConfig.Instance.NetworkSettings.UseNativePing = cbUseNativePingMethod.Checked;
            TotalStorage.Instance.SettingsData.Store<NetworkSettings>(ApplicationConfig.Instance.NetworkSettings);
            Logs.Main.Info(ApplicationConfig.Instance.NetworkSettings.ToString());

            // After saving, the drivers are disposed and the array is dropped. Modems must
            // be searched again before further modem actions.
            if (_modems != null)
            {
                for (byte i = 0; i < _modems.Length; i++)
                {
                    _modems[i].Dispose();
                    _modems[i] = null;
                }
                _modems = null;
            }
            return true;
        }

        /// <summary>
        /// Set true when the Wi-Fi radio is clicked and false when GSM is clicked. GiveUp kills the
        /// panel processes only while it is true.
        /// </summary>
        public static bool NetworkConfigManagerUsing { get; private set; }
        
        /// <summary>
        /// свойство, хранит строку wifi подключения, если настраиваем wifi
        /// </summary>
        public static string WiFiConnection { get; set; }


        /// <summary>
        /// Click handler of the GSM, PPPoE, LAN and Wi-Fi radios; HiLink has none. An existing
        /// "ppp1" interface triggers a reboot notice. GSM on an OS string containing "arch" makes
        /// sure resolv.conf has a nameserver line, and Wi-Fi may launch the desktop network tools.
        /// </summary>
        private void NetworkInterfaceChanged(object sender, EventArgs e)
        {
            if (System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name == "ppp1") != null)
                MessageBox.Show("После смены сетевого интерфейса"+
                    " для работы NFC терминала (Ingenico UC160B) нужно перезагрузить терминал");
            if (rbModem.Checked)
            {
                NetworkConfigManagerUsing = false;
                if (ApplicationConfig.Instance.OS.ToLower().Contains("arch"))
                {
                    bool isNamesever = false;
                    // The file is scanned up to the first line containing "nameserver"; a missing
                    // file counts as having none.
                    if (File.Exists("/etc/resolv.conf"))
                    {
                        using (StreamReader sr = new StreamReader("/etc/resolv.conf"))
                        {
                            while (true)
                            {
                                string line = sr.ReadLine();
                                if (line == null)
                                {
                                    break;
                                }
                                else if (line.Contains("nameserver"))
                                {
                                    isNamesever = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!isNamesever)
                    {
                        try
                        {
                            // The file is overwritten with a single nameserver line and then set
                            // to mode 444, read-only for all users. Write failures are ignored.
                            using (StreamWriter sw = new StreamWriter("/etc/resolv.conf", false))
                            {
                                sw.WriteLine("nameserver 8.8.8.8");
                            }
                            Helper.SyscallSystem("chmod 444 /etc/resolv.conf");
                            Logs.Main.Info("Переписали файл /etc/resolv.cong");
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
            else if (rbWiFi.Checked)
            {
                // Once the flag is set, further Wi-Fi clicks return here; only a GSM click clears
                // it.
                if (NetworkConfigManagerUsing)
                    return;
                NetworkConfigManagerUsing = true;
                if (NetworkConfigManagerUsing == true && ApplicationConfig.Instance.OS.ToLower().Contains("arch") && ApplicationConfig.Instance.OS.ToLower().Contains("-"))
                {
                    // The version is the text after the first "-" up to its first ".", so
                    // "arch-3.10" gives 3. A value of 3 or more starts the connection editor, the
                    // panel and the applet, then returns.
                    string tmp = ApplicationConfig.Instance.OS.Split('-')[1].Split('.')[0];
                    byte number = 0;
                    if (Byte.TryParse(tmp, out number) && number >= 3)
                    {
                        System.Diagnostics.Process.Start("nm-connection-editor");
                        System.Diagnostics.Process.Start("lxpanel");
                        System.Diagnostics.Process.Start("nm-applet");
                        return;
                    }
                }
                if (Commons.IsLinuxVersion3())
                    return;
            }
        }

        /// <summary>
        /// Designer-created controls. Button_Click and listBox_SelectedIndexChanged compare their
        /// Name strings, not the field names.
        /// </summary>
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.GroupBox groupBox5;
        private System.Windows.Forms.GroupBox groupBox6;
        private System.Windows.Forms.GroupBox groupBox7;
        private System.Windows.Forms.Label labelProcess;
        private System.Windows.Forms.Label labelNetworkStatus;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button butUpdate;
        private System.Windows.Forms.Button butFind;
        private System.Windows.Forms.Button butOff;
        private System.Windows.Forms.Button butOn;
        private System.Windows.Forms.Button butEject;
        private System.Windows.Forms.Button butReplaceModems;
        private System.Windows.Forms.Button butParametres;
        private System.Windows.Forms.RadioButton rbTestingServer;
        private System.Windows.Forms.RadioButton rbWorkingServer;
        private System.Windows.Forms.RadioButton rbModem1;
        private System.Windows.Forms.RadioButton rbModem2;
        private System.Windows.Forms.RadioButton rbLAN;
        private System.Windows.Forms.RadioButton rbModem;
        private System.Windows.Forms.RadioButton rbPPPoE;
        private System.Windows.Forms.RadioButton rbWiFi;
        private System.Windows.Forms.RadioButton rbHiLink;
        /// <summary>
        /// listBox1 holds primary connections and listBox2 reserve ones; both are filled from the
        /// same peer file names.
        /// </summary>
        private System.Windows.Forms.ListBox listBox1;
        private System.Windows.Forms.ListBox listBox2;
        private System.Windows.Forms.Label label1PIN;
        private System.Windows.Forms.Label label1Signal;
        private System.Windows.Forms.Label labelMTU;
        private System.Windows.Forms.Label label1Balance;
        private System.Windows.Forms.Label label1Port;
        private System.Windows.Forms.Label label2PIN;
        private System.Windows.Forms.Label label2Signal;
        private System.Windows.Forms.Label label2Balance;
        private System.Windows.Forms.Label label2Port;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
        /// <summary>
        /// Fires timer1_Tick every 5000 ms. It is started by butOn and Balance and stopped by
        /// butOff, butFind and GiveUp.
        /// </summary>
        private System.Windows.Forms.Timer timerVerifyNetwork;
        private System.Windows.Forms.CheckBox cbDoNotManagerModem;
        private System.Windows.Forms.CheckBox cbUse2Modems;
        /// <summary>
        /// CheckPing reads this checkbox directly on every pass to choose the ping path.
        /// </summary>
        private System.Windows.Forms.CheckBox cbUseNativePingMethod;
        private System.Windows.Forms.TextBox tbMtu;

        /// <summary>
        /// Owns the timer, so Dispose releases it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposes the component container, and with it the timer, before the base control. Modem
        /// drivers and the ping thread are not touched here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout that also wires the events. rbTestingServer goes to
        /// RbServer_CheckedChanged, tbMtu to the MTU handler and the keyboard, and four interface
        /// radios to NetworkInterfaceChanged. Both lists go to listBox_SelectedIndexChanged, all
        /// seven buttons to Button_Click, and the timer (5000 ms) to timer1_Tick. The second-modem
        /// controls start hidden and the swap button starts disabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.rbTestingServer = new System.Windows.Forms.RadioButton();
            this.rbWorkingServer = new System.Windows.Forms.RadioButton();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.rbHiLink = new System.Windows.Forms.RadioButton();
            this.rbLAN = new System.Windows.Forms.RadioButton();
            this.rbWiFi = new System.Windows.Forms.RadioButton();
            this.rbModem = new System.Windows.Forms.RadioButton();
            this.rbPPPoE = new System.Windows.Forms.RadioButton();
            this.rbModem1 = new System.Windows.Forms.RadioButton();
            this.rbModem2 = new System.Windows.Forms.RadioButton();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.butOff = new System.Windows.Forms.Button();
            this.labelProcess = new System.Windows.Forms.Label();
            this.labelNetworkStatus = new System.Windows.Forms.Label();
            this.butOn = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.listBox2 = new System.Windows.Forms.ListBox();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.cbDoNotManagerModem = new System.Windows.Forms.CheckBox();
            this.cbUse2Modems = new System.Windows.Forms.CheckBox();
            this.cbUseNativePingMethod = new System.Windows.Forms.CheckBox();
            this.butUpdate = new System.Windows.Forms.Button();
            this.butEject = new System.Windows.Forms.Button();
            this.butFind = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.label1PIN = new System.Windows.Forms.Label();
            this.label1Signal = new System.Windows.Forms.Label();
            this.label1Balance = new System.Windows.Forms.Label();
            this.label1Port = new System.Windows.Forms.Label();
            this.groupBox7 = new System.Windows.Forms.GroupBox();
            this.label2PIN = new System.Windows.Forms.Label();
            this.label2Signal = new System.Windows.Forms.Label();
            this.label2Balance = new System.Windows.Forms.Label();
            this.label2Port = new System.Windows.Forms.Label();
            this.labelMTU = new System.Windows.Forms.Label();
            this.timerVerifyNetwork = new System.Windows.Forms.Timer(this.components);
            this.butReplaceModems = new System.Windows.Forms.Button();
            this.butParametres = new System.Windows.Forms.Button();
            this.tbMtu = new System.Windows.Forms.TextBox();
            this.groupBox1.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.groupBox5.SuspendLayout();
            this.groupBox6.SuspendLayout();
            this.groupBox7.SuspendLayout();
            this.SuspendLayout();
            // 
            // rbTestingServer
            // 
            this.rbTestingServer.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.rbTestingServer.ForeColor = System.Drawing.SystemColors.ControlText;
            this.rbTestingServer.Location = new System.Drawing.Point(80, 16);
            this.rbTestingServer.Name = "rbTestingServer";
            this.rbTestingServer.Size = new System.Drawing.Size(70, 26);
            this.rbTestingServer.TabIndex = 2;
            this.rbTestingServer.Text = "Тестовый";
            this.rbTestingServer.UseVisualStyleBackColor = true;
            this.rbTestingServer.CheckedChanged += new System.EventHandler(this.RbServer_CheckedChanged);
            // 
            // rbWorkingServer
            // 
            this.rbWorkingServer.AutoSize = true;
            this.rbWorkingServer.Checked = true;
            this.rbWorkingServer.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.rbWorkingServer.ForeColor = System.Drawing.SystemColors.ControlText;
            this.rbWorkingServer.Location = new System.Drawing.Point(10, 16);
            this.rbWorkingServer.Name = "rbWorkingServer";
            this.rbWorkingServer.Size = new System.Drawing.Size(102, 26);
            this.rbWorkingServer.TabIndex = 1;
            this.rbWorkingServer.TabStop = true;
            this.rbWorkingServer.Text = "Рабочий";
            this.rbWorkingServer.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.rbTestingServer);
            this.groupBox1.Controls.Add(this.rbWorkingServer);
            this.groupBox1.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.groupBox1.ForeColor = System.Drawing.Color.Blue;
            this.groupBox1.Location = new System.Drawing.Point(5, 16);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(155, 50);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Сервер";
            // 
            // labelMTU
            // 
            this.labelMTU.Location = new System.Drawing.Point(175,35);
            this.labelMTU.Size = new System.Drawing.Size(30, 25);
            this.labelMTU.Name = "labelMtu";
            this.labelMTU.Text = "MTU";
            // 
            // tbMtu
            // 
            this.tbMtu.Font = new System.Drawing.Font("Arial", 20f);
            this.tbMtu.Location = new System.Drawing.Point(205, 31);
            this.tbMtu.Name = "tbMtu";
            this.tbMtu.Size = new System.Drawing.Size(45, 30);
            this.tbMtu.TabIndex = 3;
            this.tbMtu.Tag = "MTU (не более 1500, пустое значение = \"автоматически\")";
            this.tbMtu.TextChanged += new System.EventHandler(this.TextChangedHandler);
            this.tbMtu.MouseClick += new System.Windows.Forms.MouseEventHandler(this.textBox1_MouseClick);
            // 
            // cbUseNativePingMethod
            // 
            this.cbUseNativePingMethod.AutoSize = true;
            this.cbUseNativePingMethod.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbUseNativePingMethod.Location = new System.Drawing.Point(265, 28);
            this.cbUseNativePingMethod.Name = "cbUseNativePingMethod";
            this.cbUseNativePingMethod.Size = new System.Drawing.Size(116, 26);
            this.cbUseNativePingMethod.TabIndex = 10;
            this.cbUseNativePingMethod.Text = "терминальный\nping";
            this.cbUseNativePingMethod.UseVisualStyleBackColor = true;
            this.cbUseNativePingMethod.CheckedChanged += new System.EventHandler(this.CbUseNativePingMethod_CheckedChanged);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.rbHiLink);
            this.groupBox3.Controls.Add(this.rbLAN);
            this.groupBox3.Controls.Add(this.rbWiFi);
            this.groupBox3.Controls.Add(this.rbModem);
            this.groupBox3.Controls.Add(this.rbPPPoE);
            this.groupBox3.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.groupBox3.ForeColor = System.Drawing.Color.Blue;
            this.groupBox3.Location = new System.Drawing.Point(5, 78);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(360, 50);
            this.groupBox3.TabIndex = 2;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Тип связи";
            // 
            // rbModem
            // 
            this.rbModem.Checked = true;
            this.rbModem.ForeColor = System.Drawing.SystemColors.ControlText;
            this.rbModem.Location = new System.Drawing.Point(9, 16);
            this.rbModem.Name = "rbModem";
            this.rbModem.Size = new System.Drawing.Size(50, 26);
            this.rbModem.TabIndex = 3;
            this.rbModem.Text = "GSM";
            this.rbModem.UseVisualStyleBackColor = true;
            this.rbModem.Click += new System.EventHandler(this.NetworkInterfaceChanged);
            // 
            // rbPPPoE
            // 
            this.rbPPPoE.ForeColor = System.Drawing.SystemColors.ControlText;
            this.rbPPPoE.Location = new System.Drawing.Point(72, 16);
            this.rbPPPoE.Name = "rbPPPoE";
            this.rbPPPoE.Size = new System.Drawing.Size(80, 26);
            this.rbPPPoE.TabIndex = 3;
            this.rbPPPoE.Text = "PPPoE";
            this.rbPPPoE.UseVisualStyleBackColor = true;
            this.rbPPPoE.Click += new System.EventHandler(this.NetworkInterfaceChanged);
            // 
            // rbLAN
            // 
            this.rbLAN.ForeColor = System.Drawing.SystemColors.ControlText;
            this.rbLAN.Location = new System.Drawing.Point(146, 16);
            this.rbLAN.Name = "rbLAN";
            this.rbLAN.Size = new System.Drawing.Size(60, 26);
            this.rbLAN.TabIndex = 4;
            this.rbLAN.Text = "Кабель";
            this.rbLAN.UseVisualStyleBackColor = true;
            this.rbLAN.Click += new System.EventHandler(this.NetworkInterfaceChanged);
            // 
            // rbWiFi
            // 
            this.rbWiFi.ForeColor = System.Drawing.SystemColors.ControlText;
            this.rbWiFi.Location = new System.Drawing.Point(230, 16);
            this.rbWiFi.Name = "rbWiFi";
            this.rbWiFi.Size = new System.Drawing.Size(50, 26);
            this.rbWiFi.TabIndex = 5;
            this.rbWiFi.Text = "Wi-Fi";
            this.rbWiFi.UseVisualStyleBackColor = true;
            this.rbWiFi.Click += new System.EventHandler(this.NetworkInterfaceChanged);
            // 
            // rbHiLink
            // 
            this.rbHiLink.ForeColor = System.Drawing.SystemColors.ControlText;
            this.rbHiLink.Location = new System.Drawing.Point(300, 16);
            this.rbHiLink.Name = "rbHiLink";
            this.rbHiLink.Size = new System.Drawing.Size(45, 26);
            this.rbHiLink.TabIndex = 5;
            this.rbHiLink.Text = "HiLink";
            this.rbHiLink.UseVisualStyleBackColor = true;
            // 
            // rbModem1
            // 
            this.rbModem1.AutoSize = true;
            this.rbModem1.Checked = true;
            this.rbModem1.ForeColor = System.Drawing.Color.DarkViolet;
            this.rbModem1.Location = new System.Drawing.Point(12, 11);
            this.rbModem1.Name = "rbModem1";
            this.rbModem1.Size = new System.Drawing.Size(39, 26);
            this.rbModem1.TabIndex = 3;
            this.rbModem1.TabStop = true;
            this.rbModem1.Text = "1";
            this.rbModem1.UseVisualStyleBackColor = true;
            this.rbModem1.Visible = false;
            // 
            // rbModem2
            // 
            this.rbModem2.AutoSize = true;
            this.rbModem2.ForeColor = System.Drawing.Color.DarkViolet;
            this.rbModem2.Location = new System.Drawing.Point(12, 159);
            this.rbModem2.Name = "rbModem2";
            this.rbModem2.Size = new System.Drawing.Size(39, 26);
            this.rbModem2.TabIndex = 3;
            this.rbModem2.TabStop = true;
            this.rbModem2.Text = "2";
            this.rbModem2.UseVisualStyleBackColor = true;
            this.rbModem2.Visible = false;
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.listBox1);
            this.groupBox4.Controls.Add(this.butOff);
            this.groupBox4.Controls.Add(this.labelProcess);
            this.groupBox4.Controls.Add(this.labelNetworkStatus);
            this.groupBox4.Controls.Add(this.butOn);
            this.groupBox4.Controls.Add(this.label1);
            this.groupBox4.Controls.Add(this.label2);
            this.groupBox4.Controls.Add(this.listBox2);
            this.groupBox4.Controls.Add(this.rbModem1);
            this.groupBox4.Controls.Add(this.rbModem2);
            this.groupBox4.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.groupBox4.ForeColor = System.Drawing.Color.Blue;
            this.groupBox4.Location = new System.Drawing.Point(386, 16);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(253, 405);
            this.groupBox4.TabIndex = 4;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Подключения";
            // 
            // listBox1
            // 
            this.listBox1.Font = new System.Drawing.Font("Arial", 24F);
            this.listBox1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.listBox1.FormattingEnabled = true;
            this.listBox1.ItemHeight = 36;
            this.listBox1.Location = new System.Drawing.Point(12, 60);
            this.listBox1.Name = "listBox1";
            this.listBox1.Size = new System.Drawing.Size(230, 76);
            this.listBox1.TabIndex = 11;
            this.listBox1.SelectedIndexChanged += new System.EventHandler(this.listBox_SelectedIndexChanged);
            // 
            // butOff
            // 
            this.butOff.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butOff.Location = new System.Drawing.Point(167, 360);
            this.butOff.Name = "butOff";
            this.butOff.Size = new System.Drawing.Size(75, 35);
            this.butOff.TabIndex = 16;
            this.butOff.Text = "Выключить";
            this.butOff.UseVisualStyleBackColor = true;
            this.butOff.Click += new System.EventHandler(this.Button_Click);
            // 
            // labelProcess
            // 
            this.labelProcess.Font = new System.Drawing.Font("Arial", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelProcess.ForeColor = System.Drawing.Color.Green;
            this.labelProcess.Location = new System.Drawing.Point(12, 320);
            this.labelProcess.Name = "labelProcess";
            this.labelProcess.Size = new System.Drawing.Size(200, 31);
            this.labelProcess.TabIndex = 1;
            // 
            // labelNetworkStatus
            // 
            this.labelNetworkStatus.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelNetworkStatus.Location = new System.Drawing.Point(12, 290);
            this.labelNetworkStatus.Name = "labelNetworkStatus";
            this.labelNetworkStatus.Size = new System.Drawing.Size(300, 40);
            this.labelNetworkStatus.TabIndex = 1;
            this.labelNetworkStatus.Text = "Состояние интер.:";
            // 
            // butOn
            // 
            this.butOn.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butOn.Location = new System.Drawing.Point(12, 360);
            this.butOn.Name = "butOn";
            this.butOn.Size = new System.Drawing.Size(75, 35);
            this.butOn.TabIndex = 15;
            this.butOn.Text = "Включить";
            this.butOn.UseVisualStyleBackColor = true;
            this.butOn.Click += new System.EventHandler(this.Button_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label1.Location = new System.Drawing.Point(12, 40);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(349, 22);
            this.label1.TabIndex = 1;
            this.label1.Text = "Выберите используемое подключение";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label2.Location = new System.Drawing.Point(12, 190);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(349, 22);
            this.label2.TabIndex = 1;
            this.label2.Text = "Выберите используемое подключение";
            this.label2.Visible = false;
            // 
            // listBox2
            // 
            this.listBox2.Font = new System.Drawing.Font("Arial", 24F);
            this.listBox2.ForeColor = System.Drawing.SystemColors.ControlText;
            this.listBox2.FormattingEnabled = true;
            this.listBox2.ItemHeight = 36;
            this.listBox2.Location = new System.Drawing.Point(12, 209);
            this.listBox2.Name = "listBox2";
            this.listBox2.Size = new System.Drawing.Size(230, 76);
            this.listBox2.TabIndex = 11;
            this.listBox2.Visible = false;
            this.listBox2.SelectedIndexChanged += new System.EventHandler(this.listBox_SelectedIndexChanged);
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.cbDoNotManagerModem);
            this.groupBox5.Controls.Add(this.cbUse2Modems);
            this.groupBox5.Controls.Add(this.butUpdate);
            this.groupBox5.Controls.Add(this.butReplaceModems);
            this.groupBox5.Controls.Add(this.butEject);
            this.groupBox5.Controls.Add(this.butFind);
            this.groupBox5.Controls.Add(this.label4);
            this.groupBox5.Controls.Add(this.label5);
            this.groupBox5.Controls.Add(this.label6);
            this.groupBox5.Controls.Add(this.label7);
            this.groupBox5.Controls.Add(this.butParametres);
            this.groupBox5.Controls.Add(this.groupBox6);
            this.groupBox5.Controls.Add(this.groupBox7);
            this.groupBox5.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.groupBox5.ForeColor = System.Drawing.Color.Blue;
            this.groupBox5.Location = new System.Drawing.Point(5, 140);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new System.Drawing.Size(360, 280);
            this.groupBox5.TabIndex = 3;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "Данные модема";
            // 
            // cbDoNotManagerModem
            // 
            this.cbDoNotManagerModem.AutoSize = true;
            this.cbDoNotManagerModem.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbDoNotManagerModem.Location = new System.Drawing.Point(20, 85);
            this.cbDoNotManagerModem.Name = "cbDoNotManagerModem";
            this.cbDoNotManagerModem.Size = new System.Drawing.Size(234, 26);
            this.cbDoNotManagerModem.TabIndex = 9;
            this.cbDoNotManagerModem.Text = "Не управлять модемом";
            this.cbDoNotManagerModem.UseVisualStyleBackColor = true;
            // 
            // cbUse2Modems
            // 
            this.cbUse2Modems.AutoSize = true;
            this.cbUse2Modems.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbUse2Modems.Location = new System.Drawing.Point(180, 85);
            this.cbUse2Modems.Name = "cbUse2Modems";
            this.cbUse2Modems.Size = new System.Drawing.Size(116, 26);
            this.cbUse2Modems.TabIndex = 10;
            this.cbUse2Modems.Text = "2 Модема";
            this.cbUse2Modems.UseVisualStyleBackColor = true;
            this.cbUse2Modems.CheckedChanged += new System.EventHandler(this.Cb2ModemCheckChanged);
            // 
            // butUpdate
            // 
            this.butUpdate.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butUpdate.Location = new System.Drawing.Point(124, 25);
            this.butUpdate.Name = "butUpdate";
            this.butUpdate.Size = new System.Drawing.Size(110, 40);
            this.butUpdate.TabIndex = 7;
            this.butUpdate.Text = "Обновить инфо";
            this.butUpdate.UseVisualStyleBackColor = true;
            this.butUpdate.Click += new System.EventHandler(this.Button_Click);
            // 
            // butEject
            // 
            this.butEject.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butEject.Location = new System.Drawing.Point(242, 25);
            this.butEject.Name = "butEject";
            this.butEject.Size = new System.Drawing.Size(110, 40);
            this.butEject.TabIndex = 8;
            this.butEject.Text = "Безопасно извлечь";
            this.butEject.UseVisualStyleBackColor = true;
            this.butEject.Click += new System.EventHandler(this.Button_Click);
            // 
            // butFind
            // 
            this.butFind.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butFind.Location = new System.Drawing.Point(8, 25);
            this.butFind.Name = "butFind";
            this.butFind.Size = new System.Drawing.Size(110, 40);
            this.butFind.TabIndex = 6;
            this.butFind.Text = "Найти модем";
            this.butFind.UseVisualStyleBackColor = true;
            this.butFind.Click += new System.EventHandler(this.Button_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label4.Location = new System.Drawing.Point(149, 162);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(114, 22);
            this.label4.TabIndex = 1;
            this.label4.Text = "-      PIN      -";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label5.Location = new System.Drawing.Point(149, 188);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(109, 22);
            this.label5.TabIndex = 1;
            this.label5.Text = "-   Баланс  -";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label6.Location = new System.Drawing.Point(149, 240);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(110, 22);
            this.label6.TabIndex = 1;
            this.label6.Text = "-     Порт    -";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label7.Location = new System.Drawing.Point(149, 214);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(110, 22);
            this.label7.TabIndex = 1;
            this.label7.Text = "-Сигнал, %-";
            // 
            // groupBox6
            // 
            this.groupBox6.Controls.Add(this.label1PIN);
            this.groupBox6.Controls.Add(this.label1Signal);
            this.groupBox6.Controls.Add(this.label1Balance);
            this.groupBox6.Controls.Add(this.label1Port);
            this.groupBox6.Font = new System.Drawing.Font("Arial", 12.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.groupBox6.ForeColor = System.Drawing.Color.DarkViolet;
            this.groupBox6.Location = new System.Drawing.Point(14, 150);
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.Size = new System.Drawing.Size(130, 115);
            this.groupBox6.TabIndex = 1;
            this.groupBox6.TabStop = false;
            this.groupBox6.Text = "1";
            // 
            // label1PIN
            // 
            this.label1PIN.AutoSize = true;
            this.label1PIN.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label1PIN.Location = new System.Drawing.Point(20, 14);
            this.label1PIN.Name = "label1PIN";
            this.label1PIN.Size = new System.Drawing.Size(15, 19);
            this.label1PIN.TabIndex = 1;
            this.label1PIN.Text = "-";
            // 
            // label1Signal
            // 
            this.label1Signal.AutoSize = true;
            this.label1Signal.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label1Signal.Location = new System.Drawing.Point(20, 66);
            this.label1Signal.Name = "label1Signal";
            this.label1Signal.Size = new System.Drawing.Size(15, 19);
            this.label1Signal.TabIndex = 1;
            this.label1Signal.Text = "-";
            // 
            // label1Balance
            // 
            this.label1Balance.AutoSize = true;
            this.label1Balance.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label1Balance.Location = new System.Drawing.Point(20, 40);
            this.label1Balance.Name = "label1Balance";
            this.label1Balance.Size = new System.Drawing.Size(15, 19);
            this.label1Balance.TabIndex = 1;
            this.label1Balance.Text = "-";
            // 
            // label1Port
            // 
            this.label1Port.AutoSize = true;
            this.label1Port.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label1Port.Location = new System.Drawing.Point(20, 92);
            this.label1Port.Name = "label1Port";
            this.label1Port.Size = new System.Drawing.Size(15, 19);
            this.label1Port.TabIndex = 1;
            this.label1Port.Text = "-";
            // 
            // groupBox7
            // 
            this.groupBox7.Controls.Add(this.label2PIN);
            this.groupBox7.Controls.Add(this.label2Signal);
            this.groupBox7.Controls.Add(this.label2Balance);
            this.groupBox7.Controls.Add(this.label2Port);
            this.groupBox7.Font = new System.Drawing.Font("Arial", 12.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.groupBox7.ForeColor = System.Drawing.Color.DarkViolet;
            this.groupBox7.Location = new System.Drawing.Point(216, 150);
            this.groupBox7.Name = "groupBox7";
            this.groupBox7.Size = new System.Drawing.Size(130, 115);
            this.groupBox7.TabIndex = 1;
            this.groupBox7.TabStop = false;
            this.groupBox7.Text = "2";
            this.groupBox7.Visible = false;
            // 
            // label2PIN
            // 
            this.label2PIN.AutoSize = true;
            this.label2PIN.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label2PIN.Location = new System.Drawing.Point(20, 14);
            this.label2PIN.Name = "label2PIN";
            this.label2PIN.Size = new System.Drawing.Size(15, 19);
            this.label2PIN.TabIndex = 1;
            this.label2PIN.Text = "-";
            // 
            // label2Signal
            // 
            this.label2Signal.AutoSize = true;
            this.label2Signal.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label2Signal.Location = new System.Drawing.Point(20, 66);
            this.label2Signal.Name = "label2Signal";
            this.label2Signal.Size = new System.Drawing.Size(15, 19);
            this.label2Signal.TabIndex = 1;
            this.label2Signal.Text = "-";
            // 
            // label2Balance
            // 
            this.label2Balance.AutoSize = true;
            this.label2Balance.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label2Balance.Location = new System.Drawing.Point(20, 40);
            this.label2Balance.Name = "label2Balance";
            this.label2Balance.Size = new System.Drawing.Size(15, 19);
            this.label2Balance.TabIndex = 1;
            this.label2Balance.Text = "-";
            // 
            // label2Port
            // 
            this.label2Port.AutoSize = true;
            this.label2Port.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label2Port.Location = new System.Drawing.Point(20, 92);
            this.label2Port.Name = "label2Port";
            this.label2Port.Size = new System.Drawing.Size(15, 19);
            this.label2Port.TabIndex = 1;
            this.label2Port.Text = "-";
            // 
            // butParametres
            // 
            this.butParametres.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butParametres.Location = new System.Drawing.Point(274, 80);
            this.butParametres.BackColor = System.Drawing.Color.Ivory;
            this.butParametres.Name = "butParametres";
            this.butParametres.Size = new System.Drawing.Size(70, 25);
            this.butParametres.Text = "Параметры";
            this.butParametres.TabIndex = 17;
            this.butParametres.UseVisualStyleBackColor = true;
            this.butParametres.Visible=false;
            this.butParametres.Click += new System.EventHandler(this.Button_Click);
            // 
            // timerVerifyNetwork
            // 
            this.timerVerifyNetwork.Interval = 5000;
            this.timerVerifyNetwork.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // butReplaceModems
            // 
            this.butReplaceModems.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butReplaceModems.Image = global::Terminal.Config.Properties.Resources.replacement;
            this.butReplaceModems.Location = new System.Drawing.Point(159, 160);
            this.butReplaceModems.Name = "butReplaceModems";
            this.butReplaceModems.Size = new System.Drawing.Size(43, 22);
            this.butReplaceModems.TabIndex = 15;
            this.butReplaceModems.UseVisualStyleBackColor = true;
            this.butReplaceModems.Visible = false;
            this.butReplaceModems.Enabled = false;
            this.butReplaceModems.Click += new System.EventHandler(this.Button_Click);
            // 
            // Network
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(Commons.HorizontalScaling, Commons.VerticalScaling);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox5);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.labelMTU);
            this.Controls.Add(this.tbMtu);
            this.Controls.Add(this.cbUseNativePingMethod);
            this.Name = "Network";
            this.Size = new System.Drawing.Size(1114, 743);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.groupBox5.ResumeLayout(false);
            this.groupBox5.PerformLayout();
            this.groupBox6.ResumeLayout(false);
            this.groupBox6.PerformLayout();
            this.groupBox7.ResumeLayout(false);
            this.groupBox7.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
