/*
 * Lets the user pick which Linux input device the main program should read touches from, and saves
 * that choice as the useNativeInputEvents entry in TerminalUI.exe.config. On opening, the form
 * reads the current value from the config and lists devices from /proc/bus/input/devices,
 * reselecting the saved one. Selecting a device starts a background thread that runs evtest on its
 * /dev/input node. Each touch or left-button line it prints shows the pointer position reported by
 * xdotool. Before saving, cancelling or rescanning, any running evtest is killed with killall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Diagnostics;
using Mono.Unix.Native;

using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Config
{
    public class NotStandardTouchScreen : Form
    {
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button butOk;
        private System.Windows.Forms.Button butCancel;
        private System.Windows.Forms.Button butInfo;
        private System.Windows.Forms.Button butRescan;
        private System.Windows.Forms.ListBox listBox;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Value read from the config in the constructor. It stays null if the key is missing or
        /// the line cannot be parsed, and RescanDevices reselects the list item equal to it.
        /// </summary>
        private string _selectedInputDevice;

        /// <summary>
        /// The current evtest listener thread. It is aborted and replaced each time the selection
        /// changes.
        /// </summary>
        private Thread _thread;

        public NotStandardTouchScreen()
        {
            InitializeComponent();

            // Only the first line mentioning useNativeInputEvents is examined. The loop then
            // stops, whether or not parsing succeeds.
            using (StreamReader stream = new StreamReader("TerminalUI.exe.config"))
                while (true)
                {
                    string line = stream.ReadLine();
                    if (line == null)
                        break;
                    else if (line.Contains("useNativeInputEvents"))
                    {
                        try
                        {
                            // Example: for `<add key="useNativeInputEvents" value="event5" />`,
                            // splitting on '=' gives `"event5" />` at index 2. Splitting that on
                            // '"' gives "event5" at index 1. An empty value gives "". A line with
                            // fewer parts throws, and the empty catch leaves the field null.
                            _selectedInputDevice = line.Split('=')[2].Split('"')[1];
                        }
                        catch { }
                        break;
                    }
                }

            // Adding the list items may set SelectedIndex, which raises SelectedIndexChanged and
            // so starts listening on the saved device right away.
            RescanDevices();
        }

        /// <summary>
        /// A single handler serves all four buttons and branches on which one raised the event.
        /// </summary>
        private void Button_Click(object sender, EventArgs e)
        {
            if (sender == butInfo)
            {
                MessageBox.Show("Если у вас не работает сенсорное стекло в конфигураторе (в данной программе), эта функциональность вам бесполезна." +
                    "\nЕсли в платежной программе сенсорное стекло не работает через внутренний обработчик Monogame, то выбирайте из списка устройства по очереди и кликайте пальцем по екрану." +
                    "\nЕсли на каком-то выбранном устройстве текст \"ПОЛОЖЕНИЕ\" будет менятся, то вы определили сенсорное стекло, сохраняйте изменения." +
                    "\nЕсли вы хотите вернутся к внутреннему обработчику Monogame, то выберите в конце списка \"<ничего>\" и сохраните", "ИНСТРУКЦИЯ", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (sender == butOk)
            {
                if (listBox.SelectedIndex == -1)
                {
                    MessageBox.Show("Не вибрано устройство ввода", "ОШИБКА ПОЛЬЗОВАТЕЛЯ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                string text = listBox.Items[listBox.SelectedIndex].ToString();
                // Only names shared by more than one device keep a "|eventN" suffix (see
                // RescanDevices). The user then chooses whether to store the event node or the
                // shared name. Cancel returns with the form and any running evtest left as they
                // are.
                if (text.Contains("|event"))
                {
                    string event0 = text.Split('|')[1];
                    string name = text.Split('|')[0];
                    DialogResult result = MessageBox.Show("Сохранить " + event0 + " или название устройства?" + Environment.NewLine + "ДА(YES) - будет сохранено " + event0 + Environment.NewLine + "НЕТ(NO) - будет сохранено " + name, "ОДИНАКОВЫЕ УСТРОЙСТВА", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    switch (result)
                    {
                        case DialogResult.Yes:
                            text = event0;
                            break;
                        case DialogResult.No:
                            text = name;
                            break;
                        case DialogResult.Cancel:
                            return;
                    }
                }
                // Stops the listener's evtest before the config is rewritten and the form closes.
                Stdlib.system("killall evtest");
                // The whole file is read into memory first because opening the StreamWriter on the
                // same path truncates it.
                List<string> buf = new List<string>(50);
                using (StreamReader stream = new StreamReader("TerminalUI.exe.config"))
                    while (true)
                    {
                        string line = stream.ReadLine();
                        if (line == null)
                            break;
                        buf.Add(line);
                    }
                using (StreamWriter stream = new StreamWriter("TerminalUI.exe.config"))
                    foreach (var item in buf)
                    {
                        // Every existing useNativeInputEvents line is dropped, and one fresh entry
                        // is written right after each line containing <appSettings>. A file
                        // without that tag ends up with no entry at all.
                        if (item.Contains("useNativeInputEvents"))
                            continue;
                        stream.WriteLine(item);
                        if (item.Contains("<appSettings>"))
                        {
                            // The "<ничего>" item is stored as an empty value rather than as its
                            // own text.
                            if (text == "<ничего>")
                                stream.WriteLine("    <add key=\"useNativeInputEvents\" value=\"\" />");
                            else
                                stream.WriteLine("    <add key=\"useNativeInputEvents\" value=\"" + text + "\" />");
                        }
                    }
                Close();
            }
            else if (sender == butCancel)
            {
                Stdlib.system("killall evtest");
                Close();
            }
            else if (sender == butRescan)
                RescanDevices();
        }

        /// <summary>
        /// Runs on every selection change. It first stops the previous listener thread and its
        /// evtest, so at most one listener is meant to run at a time.
        /// </summary>
        private void ListBox_SelectedValueChanged(object sender, EventArgs e)
        {
            _thread?.Abort();
            if (listBox.SelectedIndex == -1)
                return;
            string text = listBox.Items[listBox.SelectedIndex].ToString();
            Stdlib.system("killall evtest");
            if (text != "<ничего>")
            {
                string @event = String.Empty;
                // For a "name|eventN" item, the event node comes straight from the suffix. For a
                // plain name, it is looked up again in /proc/bus/input/devices by GetEvent.
                if (text.Contains("|event"))
                    @event = text.Split('|')[1];
                else
                {
                    try
                    {
                        @event = GetEvent(text);
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Warning("Ошибка получения хендлера Zytronic {0}", ex.ToString());
                    }
                }
                if (String.IsNullOrEmpty(@event))
                {
                    MessageBox.Show("По выбраному имени не найдено номера события", "ОШИБКА ПРОГРАММЫ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // The thread is a background thread, so it does not keep the application alive.
                // Abort raises ThreadAbortException in it, which the inner catch only logs.
                _thread = new Thread(() =>
                {
                    try
                    {
                        Logs.Main.Debug("Начат процесс evtest");
                        using (var process = new Process())
                        {
                            process.StartInfo.FileName = "evtest";
                            // Example: event "event3" makes evtest read /dev/input/event3.
                            process.StartInfo.Arguments = $"/dev/input/{@event}";
                            process.StartInfo.CreateNoWindow = true;
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.RedirectStandardOutput = true;
                            // This callback runs on a thread-pool thread for each output line.
                            // Errors are logged per line, so one bad line does not stop reading.
                            process.OutputDataReceived += (obj, args) =>
                            {
                                try
                                {
                                    if (!String.IsNullOrEmpty(args.Data))
                                    {
                                        // Only touch and left-button key events update the status.
                                        // Motion lines are ignored, and the position is taken from
                                        // the X pointer instead of from evtest.
                                        if (args.Data.Contains("BTN_TOUCH") || args.Data.Contains("BTN_LEFT"))
                                        {
                                            string X, Y, position = "отпущена";
                                            using (var process0 = new Process())
                                            {
                                                process0.StartInfo.FileName = "xdotool";
                                                process0.StartInfo.Arguments = "getmouselocation";
                                                process0.StartInfo.CreateNoWindow = true;
                                                process0.StartInfo.UseShellExecute = false;
                                                process0.StartInfo.RedirectStandardOutput = true;
                                                process0.Start();
                                                string line = process0.StandardOutput.ReadLine();
                                                string[] arr = line.Trim().Split(' ');
                                                // Example: xdotool output "x:512 y:300 screen:0
                                                // window:…" splits on spaces into "x:512" and
                                                // "y:300". The text after ':' gives X=512 and Y=300.
                                                X = arr[0].Split(':')[1];
                                                Y = arr[1].Split(':')[1];
                                            }
                                            // Example: the evtest line "…, code 330 (BTN_TOUCH),
                                            // value 1" has " value 1" as its last comma segment,
                                            // which gives "нажата" (pressed). A value of 0 gives
                                            // "отпущена" (released), and any other value keeps the
                                            // default "отпущена".
                                            string value = args.Data.Trim().Split(',').Last();
                                            if (value.Contains("value 0")) position = "отпущена"; else if (value.Contains("value 1")) position = "нажата";
                                            UpdateStatus($"ПОЛОЖЕНИЕ:\nкнопка: {position}\nX: {X} Y: {Y}");
                                            Logs.Main.Debug($"Нестандартный сенсор: ПОЛОЖЕНИЕ:\nкнопка: {position}X: {X} Y: {Y}");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logs.AppError.Warning($"evtest error: {ex}");
                                }
                            };
                            process.Start();
                            process.BeginOutputReadLine();
                            // Blocks the thread until evtest exits, either when killall stops it
                            // or when the device goes away.
                            process.WaitForExit();
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        Logs.Main.Debug("Остановлен процесс evtest");
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Warning(ex.ToString());
                    }
                }) { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_84" };
                _thread.Start();
            }
        }

        /// <summary>
        /// Finds the event node for a device name in /proc/bus/input/devices and returns "" if none
        /// is found. The caller treats "" as "no event number found".
        /// </summary>
        private string GetEvent(string touchName)
        {
            Console.WriteLine($"touch name: <{touchName}>");
            bool haveEvent = false;
            string @event = String.Empty;
            using (StreamReader stream = new StreamReader("/proc/bus/input/devices"))
                while (true)
                {
                    string line = stream.ReadLine()?.Trim();
                    if (line == null)
                        break;
                    // The "N: Name" line must match exactly once the quotes after '=' are removed,
                    // so a name that merely contains touchName is skipped.
                    if (line.Contains(touchName) && line.Contains("N: Name"))
                    {
                        string name = line.Split('=')[1].Replace("\"", "");
                        Console.WriteLine($"found: <{name}>");
                        if (name == touchName)
                        {
                            haveEvent = true;
                            continue;
                        }
                    }
                    // Once the name has matched, the first later line mentioning both handlers and
                    // event ends the search.
                    if (haveEvent && line.ToLower().Contains("handlers") && line.ToLower().Contains("event"))
                    {
                        // Example: "H: Handlers=mouse0 event3" becomes the words "H:", "Handlers",
                        // "mouse0", "event3"; "event3" is the first word containing "event".
                        string[] arr = line.Replace('=', ' ').Trim().Split(' ');
                        foreach (string word in arr)
                        {
                            if (word.ToLower().Contains("event"))
                            {
                                @event = word;
                                break;
                            }
                        }
                        break;
                    }
                }
            return @event;
        }

        /// <summary>
        /// Rebuilds the list: "&lt;ничего&gt;" first, then one entry per device in file order.
        /// Names unique among all devices appear bare, and repeated names keep their "|eventN"
        /// suffix so the entries can be told apart.
        /// </summary>
        private void RescanDevices()
        {
            Stdlib.system("killall evtest");
            listBox.Items.Clear();
            List<string> names = new List<string>();
            try
            {
                using (StreamReader stream = new StreamReader("/proc/bus/input/devices"))
                {
                    while (true)
                    {
                        string line = stream.ReadLine();
                        if (line == null)
                            break;
                        // The name is the text between the first pair of quotes in the "N: Name="
                        // line.
                        if (line.Contains("N: Name="))
                        {
                            string name = line.Split('"')[1].Trim();
                            // Reads forward to the first Handlers line that mentions an event and
                            // appends its event word. The name is added to the list whether or not
                            // such a line was found.
                            while (true)
                            {
                                line = stream.ReadLine();
                                if (line == null)
                                    break;
                                if (line.ToLower().Contains("handlers") && line.ToLower().Contains("event"))
                                {
                                    string[] arr = line.Replace('=', ' ').Trim().Split(' ');
                                    foreach (var word in arr)
                                    {
                                        if (word.ToLower().Contains("event"))
                                        {
                                            name += "|" + word;
                                            break;
                                        }
                                    }
                                    break;
                                }
                            }
                            names.Add(name);
                        }
                    }
                    listBox.Items.Add("<ничего>");
                }
                // Example: "A|event3", "A|event4", "B|event5" stay, stay, and become "B", because
                // only A's base name occurs twice. Comparison uses the base name before '|'.
                for (byte i = 0; i < names.Count; i++)
                {
                    string printName = names[i].Split('|')[0];
                    bool haveTwoItems = false;
                    for (byte j = 0; j < names.Count; j++)
                    {
                        if (i == j)
                            continue;
                        string checkName = names[j].Split('|')[0];
                        if (printName == checkName)
                        {
                            haveTwoItems = true;
                            break;
                        }
                    }
                    if (!haveTwoItems)
                        names[i] = printName;
                }
                // Only an item exactly equal to the saved config value is reselected. Setting
                // SelectedIndex starts the evtest listener for it.
                foreach (string name in names)
                {
                    listBox.Items.Add(name);
                    if (name == _selectedInputDevice)
                        listBox.SelectedIndex = listBox.Items.Count - 1;
                }
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning("Ошибка получения хендлера Zytronic {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Called from the evtest callback thread. It re-invokes itself on the UI thread, where
        /// InvokeRequired is false, so the label is only changed there. Invoke blocks the caller
        /// until the update is done.
        /// </summary>
        private void UpdateStatus(string text)
        {
            if (label2.InvokeRequired) label2.Invoke(new Action(() => UpdateStatus(text)));
            else label2.Text = text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.listBox = new System.Windows.Forms.ListBox();
            this.butOk = new System.Windows.Forms.Button();
            this.butRescan = new System.Windows.Forms.Button();
            this.butCancel = new System.Windows.Forms.Button();
            this.butInfo = new System.Windows.Forms.Button();
            this.SuspendLayout();

            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(118, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Устройства ввода-вывода";

            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(380, 10);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(186, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "ПОЛОЖЕНИЕ:";

            this.listBox.FormattingEnabled = true;
            this.listBox.ItemHeight = 30;
            this.listBox.Location = new System.Drawing.Point(10, 40);
            this.listBox.Name = "listBox";
            this.listBox.Size = new System.Drawing.Size(360, 460);
            this.listBox.TabIndex = 9;
            this.listBox.SelectedIndexChanged += new System.EventHandler(ListBox_SelectedValueChanged);

            this.butInfo.Location = new System.Drawing.Point(380, 100);
            this.butInfo.Name = "butInfo";
            this.butInfo.Size = new System.Drawing.Size(100, 40);
            this.butInfo.TabIndex = 4;
            this.butInfo.Text = "?";
            this.butInfo.UseVisualStyleBackColor = true;
            this.butInfo.Click += new System.EventHandler(Button_Click);

            this.butRescan.Location = new System.Drawing.Point(380, 150);
            this.butRescan.Name = "butReScan";
            this.butRescan.Size = new System.Drawing.Size(100, 40);
            this.butRescan.TabIndex = 3;
            this.butRescan.Text = "Перескани-\nровать";
            this.butRescan.UseVisualStyleBackColor = true;
            this.butRescan.Click += new System.EventHandler(Button_Click);

            this.butOk.Location = new System.Drawing.Point(380, 200);
            this.butOk.Name = "butOk";
            this.butOk.Size = new System.Drawing.Size(100, 40);
            this.butOk.TabIndex = 3;
            this.butOk.Text = "OK";
            this.butOk.UseVisualStyleBackColor = true;
            this.butOk.Click += new System.EventHandler(Button_Click);

            this.butCancel.Location = new System.Drawing.Point(380, 250);
            this.butCancel.Name = "button2";
            this.butCancel.Size = new System.Drawing.Size(100, 40);
            this.butCancel.TabIndex = 3;
            this.butCancel.Text = "Отмена";
            this.butCancel.UseVisualStyleBackColor = true;
            this.butCancel.Click += new System.EventHandler(Button_Click);

            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(500, 500);
            this.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.Controls.Add(this.butInfo);
            this.Controls.Add(this.butCancel);
            this.Controls.Add(this.butOk);
            this.Controls.Add(this.butRescan);
            this.Controls.Add(this.listBox);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CleanLogs";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Обработка нестандартного сенсора";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
