/*
 * Builds an administrator tab for working with removable USB storage. It has a partition list, a
 * file list and four buttons: rescan, unmount, install a software update from a .tar.lzma archive,
 * and copy logs onto the drive. ScanStorages enumerates block devices through lsblk and mounts any
 * unmounted partitions under /mnt/flashN. It returns labels whose Tag holds the mount path, and
 * every button and the file list read that Tag from the selected disk item. Scans run on
 * background tasks and hand their labels back through BetweenRedraw. The update path unpacks the
 * chosen archive into Data/Updates beside WorkDir, requires Updater.exe there, unmounts the drive
 * and starts the updater under mono.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Newtonsoft.Json;
using Terminal.Providers;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using Terminal.Providers.Network;
using XNA.Controls;
using XNA.Themes;
using Control = XNA.Controls.Control;
using Label = XNA.Controls.Label;
using Panel = XNA.Controls.Panel;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Панель обновления и копирования логов
    /// </summary>
    internal partial class Administrator : Screen
    {
        private void TabFlash()
        {
            _selectedIndexTab = 5;
            // The tab is rebuilt from nothing each time it opens, so every control and handler
            // below is created fresh and the old ones are dropped.
            _controls.Clear();
            Panel panelFlash = new Panel(30, 130, 1220, 352, PanelType.RoundedRectangle);
            panelFlash.Color = new Color(0, 0, 0, 40);
            panelFlash.WithShadow = true;
            // The label is rotated 270 degrees so that one label can caption both lists
            // vertically. The run of blank lines separates the two captions along the rotated
            // axis.
            Label labelListCaptions = new Label(10, 290, _textColor, Fonts.OpenSansBold18)
            {
                Angle = 270
            };
            labelListCaptions.SetText(
                "ДИСКИ І РОЗДІЛИ\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n  СПИСОК ФАЙЛІВ");
            panelFlash.Controls.Add(labelListCaptions);
            Panel panelDisks = new Panel(60, 20, 450, 312, PanelType.RoundedRectangle);
            panelDisks.Color = new Color(0, 0, 0, 40);
            ListBoxUniversal listBoxDisks = new ListBoxUniversal(15, 0, 420, 312, 52);
            listBoxDisks.SeparatorColor = _titleColor * 0.4f;
            listBoxDisks.BackColor = Color.Transparent;
            // The first scan runs off the calling thread because ScanStorages runs lsblk and may
            // run mount commands. The preloader is shown for its duration and closed in finally,
            // whether the scan succeeds or throws.
            Task.Run(() =>
            {
                Thread.CurrentThread.Name = "t_227";
                try
                {
                    Preloader.Instance.Show();
                    var labels = ScanStorages();
                    // An empty result leaves the list untouched. Otherwise the filling is deferred
                    // to BetweenRedraw, and the delegate clears itself first so the labels are
                    // added only once.
                    if (labels.Any())
                        BetweenRedraw = () =>
                        {
                            BetweenRedraw = null;
                            foreach (var label in labels)
                            {
                                listBoxDisks.Add(label);
                            }
                        };
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
                finally
                {
                    Preloader.Instance.Close(false);
                }
            });
            panelDisks.Controls.Add(listBoxDisks);
            Panel panelFiles = new Panel(585, 20, 615, 312, PanelType.RoundedRectangle);
            panelFiles.Color = new Color(0, 0, 0, 40);
            ListBoxUniversal listBoxFiles = new ListBoxUniversal(15, 0, 585, 312, 52);
            listBoxFiles.SeparatorColor = _titleColor * 0.4f;
            listBoxFiles.BackColor = Color.Transparent;
            // Selecting a partition replaces the file list with the files directly in that
            // partition's mount directory. Directory.GetFiles is not recursive. An index of -1
            // means nothing is selected and leaves the file list as it was.
            listBoxDisks.IndexOnChanged += (control, index) =>
            {
                if (index != -1)
                {
                    if (listBoxDisks.Items[index] is Label label && label.Tag is string dir)
                    {
                        Logs.Debug.Debug("index " + index + ". Dir " + dir);
                        listBoxFiles.Clear();

                        foreach (var file in Directory.GetFiles(dir))
                        {
                            Label labelName = new Label(0, 10, _textColor, Fonts.OpenSans16);
                            // Only the part after the last '/' is shown. For example,
                            // /mnt/flash1/update.tar.lzma appears as update.tar.lzma, and the
                            // update button later rebuilds the full path from this text.
                            labelName.SetText(file.Split('/').Last());
                            listBoxFiles.Add(labelName);
                            Logs.Debug.Debug("Added " + labelName.GetTextValue());
                        }
                    }
                }
            };
            panelFiles.Controls.Add(listBoxFiles);
            Panel panelButtons = new Panel(30, 512, 520, 300, PanelType.RoundedRectangle);
            panelButtons.Color = new Color(0, 0, 0, 40);
            panelButtons.WithShadow = true;
            ButtonZoomable[] buttons = new ButtonZoomable[4];
            for (byte i = 0; i < 4; i++)
            {
                // Lays the buttons out in a two-by-two grid, with the column taken from i % 2 and
                // the row from i / 2. For example, i = 3 gives x = 20 + 250 = 270 and y = 20 + 140
                // = 160.
                buttons[i] = new ButtonZoomable(20 + 250 * (i % 2), 20 + 140 * (i / 2), 230, 120,
                    ButtonZoomableRadius.Default);
                buttons[i].Unit = "Admin";
                buttons[i].UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Common);
                buttons[i].UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Common);
                buttons[i].Font = Fonts.OpenSansSemiBold15;
                panelButtons.Controls.Add(buttons[i]);
            }

            buttons[0].Name = "Перечитать";
            buttons[0].SetText("ПЕРЕЧИТАТИ");
            // Rescan repeats the initial scan. Unlike the first fill, its delegate clears the disk
            // list before adding the new labels. A scan that finds nothing leaves the previous
            // entries on screen.
            buttons[0].OnClickAsync += (control) =>
            {
                Task.Run(() =>
                {
                    Thread.CurrentThread.Name = "t_227";
                    try
                    {
                        Preloader.Instance.Show();
                        var labels = ScanStorages();
                        if (labels.Any())
                            BetweenRedraw = () =>
                            {
                                BetweenRedraw = null;
                                listBoxDisks.Clear();
                                foreach (var label in labels)
                                {
                                    listBoxDisks.Add(label);
                                }
                            };
                    }
                    catch (Exception e)
                    {
                        Logs.AppError.Warning(e.ToString());
                    }
                    finally
                    {
                        Preloader.Instance.Close(false);
                    }
                });
            };
            buttons[1].Name = "Демонтировать";
            buttons[1].SetText("ДЕМОНТУВАТИ");
            buttons[1].OnClickAsync += (control) =>
            {
                // Unmounting is attempted only when the process runs as root. For any other user
                // the click does nothing and shows no message.
                if (Environment.UserName == "root")
                {
                    try
                    {
                        if (listBoxDisks.SelectedIndex == -1)
                        {
                            MessageBox.Show(SharedElements.MessageBoxTitle,
                                "~Виберіть диск який потрібно демонтувати", MessageBoxButtons.Ok, null, 10000);
                            return;
                        }

                        // The Tag is the mount directory, for example /mnt/flash1, so the command
                        // becomes "umount /mnt/flash1". A result of 0 is taken as success, and
                        // both lists are then cleared because their entries no longer point at a
                        // mounted drive.
                        string tag = ((listBoxDisks.SelectedItem as Label).Tag) as string;
                        if (Helper.SyscallSystem("umount " + tag) == 0)
                        {
                            Popup.Instance.Show("Демонтували успішно");
                            Logs.Main.Debug("Відмонтували " + tag);
                            listBoxFiles.Clear();
                            listBoxDisks.Clear();
                        }
                        else
                        {
                            Popup.Instance.Show("Не вдалось демонтувати");
                            Logs.Main.Debug("Відмонтували " + tag);
                        }
                    }
                    catch (Exception)
                    {
                        Popup.Instance.Show("Не вдалось демонтувати");
                    }
                }
            };
            buttons[2].Name = "Обновить_ПО";
            buttons[2].SetText("ОНОВИТИ ПЗ");
            buttons[2].OnClickAsync += (control) =>
            {
                // Three preconditions are checked in order, each showing a popup and stopping the
                // click: a drive is listed, a file is selected, and that file name ends in
                // .tar.lzma, compared case-insensitively.
                if (listBoxDisks.Items.Count == 0)
                {
                    Popup.Instance.Show("Примонтуйте флеш-накопичувач");
                    return;
                }
                else if (listBoxFiles.SelectedIndex == -1)
                {
                    Popup.Instance.Show("Виберіть файл");
                    return;
                }
                else if (!(listBoxFiles.SelectedItem as Label)
                    .GetTextValue().EndsWith(".tar.lzma", StringComparison.CurrentCultureIgnoreCase))
                {
                    Popup.Instance.Show("Виберіть саме архів *.tar.lzma");
                    return;
                }
                // The button is disabled once all checks pass. It is not re-enabled anywhere in
                // this handler, even on the early returns further down.
                control.Enabled = false;
                // Ensures Data exists next to WorkDir. An existing Updates directory is deleted
                // with its contents so that no files from an older package remain. When Updates
                // did not exist, it is created instead.
                if (!Directory.Exists(ApplicationConfig.Instance.WorkDir + "/../Data/"))
                    Directory.CreateDirectory(ApplicationConfig.Instance.WorkDir + "/../Data/");
                if (Directory.Exists(ApplicationConfig.Instance.WorkDir + "/../Data/Updates/"))
                    Directory.Delete(ApplicationConfig.Instance.WorkDir + "/../Data/Updates/", true);
                else Directory.CreateDirectory(ApplicationConfig.Instance.WorkDir + "/../Data/Updates/");
                Logs.Updater.Info("Распаковываем архив");

                try
                {
                    // The archive path is the selected partition's mount directory plus the
                    // displayed file name, for example /mnt/flash1 + "/" + update.tar.lzma. The
                    // target uses GetParent(WorkDir), which points at the same Data/Updates folder
                    // as WorkDir + "/../Data/Updates/" when WorkDir has no trailing separator. For
                    // example, /opt/app gives /opt/Data/Updates/ both ways.
                    string fileSrc = ((listBoxDisks.SelectedItem as Label).Tag as string) + Path.DirectorySeparatorChar +
                                     ((listBoxFiles.SelectedItem as Label).GetTextValue());
                    if (!Helper.DecompressFromTarLzma(fileSrc,
                            Directory.GetParent(ApplicationConfig.Instance.WorkDir).FullName +
                            "/Data/Updates/"))
                    {
                        Popup.Instance.Show("Не розпакували архів");
                        return;
                    }

                    Logs.Updater.Info("Распаковали архив");
                    // An archive without Updater.exe at its top level is rejected here, after
                    // unpacking but before the drive is unmounted or anything is launched.
                    if (!File.Exists(ApplicationConfig.Instance.WorkDir + "/../Data/Updates/Updater.exe"))
                    {
                        Popup.Instance.Show("В архіві немає програми оновлювача");
                        return;
                    }

                    // As root, the drive is unmounted before the updater starts, and the result is
                    // only logged. A failed unmount does not stop the update, and non-root users
                    // skip this step.
                    if (Environment.UserName == "root" &&
                        Helper.SyscallSystem("umount " + ((listBoxDisks.SelectedItem as Label).Tag)) == 0)
                        Logs.Updater.Info(
                            "Размонтировали " + ((listBoxDisks.SelectedItem as Label).Tag));
                    Thread.Sleep(3000);
                    try
                    {
                        Popup.Instance.Show("Запуск оновлювача");
                        // Runs "mono Updater.exe <main process id> <current assembly version>"
                        // with the unpacked Updates folder as the working directory. Each
                        // non-empty output line from the updater is written to the updater log.
                        Helper.SystemCommand("mono",
                            "Updater.exe " + CommandProcessor.IdMainProcesses + " " +
                            Assembly.GetExecutingAssembly().GetName().Version + "",
                            Directory.GetParent(ApplicationConfig.Instance.WorkDir).FullName + "/Data/Updates",
                            true, false, (_, e) =>
                            {
                                if (!string.IsNullOrEmpty(e.Data))
                                    Logs.Updater.Debug(e.Data);
                            }, out _, true);
                    }
                    catch (Exception e)
                    {
                        Logs.Updater.Warning("Установщик не запустился {0}", e.Message);
                        Popup.Instance.Show(e.Message);
                    }
                }
                catch (Exception exception)
                {
                    Popup.Instance.Show("Не вдалося оновити ПЗ");
                    Logs.Updater.Info("Ошибка обновления. {0}", exception.Message);
                }
            };
            buttons[3].Name = "Скачать_лог";
            buttons[3].SetText("ЗАБРАТИ ЛОГИ");
            buttons[3].OnClickAsync += (control) =>
            {
                // Logs can only be copied once a partition is selected. Its Tag must still name an
                // existing directory, since the drive may have been unmounted or removed after the
                // scan.
                if (listBoxDisks.SelectedIndex == -1)
                {
                    Popup.Instance.Show("Під'єднайте флеш-накопичувач");
                    return;
                }
                string dir = ((listBoxDisks.SelectedItem as Label).Tag) as string;
                if (!Directory.Exists(dir))
                {
                    Popup.Instance.Show("Папка призначення для копіювання не існує");
                    return;
                }
                Preloader.Instance.Show("КОПІЮВАННЯ ЛОГІВ");
                try
                {
                    try
                    {
                        // The copies go into a per-point folder on the drive, named by
                        // ApplicationConfig.Instance.Point.Id, so logs from different terminals do
                        // not overwrite each other.
                        if (!Directory.Exists(dir + Path.DirectorySeparatorChar +
                                              ApplicationConfig.Instance.Point.Id))
                            Directory.CreateDirectory(dir + Path.DirectorySeparatorChar +
                                                      ApplicationConfig.Instance.Point.Id);
                        // Each subfolder of WorkDir/Logs is copied by its last path segment into
                        // that point folder, overwriting existing files. For example,
                        // WorkDir/Logs/Main/app.log becomes <mount>/<point id>/Main/app.log. Files
                        // directly in WorkDir/Logs are not copied.
                        foreach (var folderLogs in Directory.GetDirectories(ApplicationConfig.Instance.WorkDir +
                                                                            "/Logs/"))
                        {
                            string[] tmp = folderLogs.Split(Path.DirectorySeparatorChar);
                            string tmpFolder = dir + Path.DirectorySeparatorChar + ApplicationConfig.Instance.Point.Id +
                                               Path.DirectorySeparatorChar + tmp[tmp.Length - 1] + Path.DirectorySeparatorChar;
                            if (!Directory.Exists(tmpFolder))
                                Directory.CreateDirectory(tmpFolder);
                            foreach (var file in Directory.GetFiles(folderLogs))
                            {
                                var info = file.Split(Path.DirectorySeparatorChar);
                                var tempFile = tmpFolder + info[info.Length - 1];
                                File.Copy(file, tempFile, true);
                            }
                        }

                        // The preloader stays on screen for a further ten seconds after the last
                        // file is copied, and only then is the success popup shown.
                        Thread.Sleep(10000);
                        Popup.Instance.Show("Логи успішно зкопійовані");
                    }
                    catch (Exception)
                    {
                        Popup.Instance.Show("Не вдалося скопіювати логи");
                    }
                }
                finally
                {
                    Preloader.Instance.Close(false);
                }
            };
            Panel panelInstruction = new Panel(580, 512, 670, 300, PanelType.RoundedRectangle);
            panelInstruction.Color = new Color(0, 0, 0, 40);
            panelInstruction.WithShadow = true;
            panelFlash.Controls.Add(panelDisks);
            panelFlash.Controls.Add(panelFiles);
            Label labelInstruction = new Label(15, 10, _textColor, Fonts.OpenSans11);
            labelInstruction.SetText(
                "ІНСТРУКЦІЯ\n" +
                "1.Під'єднайте з'ємний носій, зачекайте 5 секунд та натисніть кнопку \"ПЕРЕЧИТАТИ\".\n" +
                "    В списку \"ДИСКИ І РОЗДІЛИ\" виберіть потрібний розділ, якщо їх більше одного.\n" +
                "2.В списку \"СПИСОК ФАЙЛІВ\" повинні з'явитися тільки ті файли, які лежать в корені\n" +
                "    вибраного розділу.\n" +
                "    Для оновлення ПЗ:\n" +
                "       -Виберіть в списку \"СПИСОК ФАЙЛІВ\" архів з новою версією ПЗ.\n" +
                "       -УВАГА: Файл ПЗ повинен обов'язково бути архівом з розширенням .tar.lzma.\n" +
                "       -Натисніть кнопку \"ОНОВИТИ ПЗ\".\n" +
                "    Для копіювання логів натисніть кнопку \"ЗАБРАТИ ЛОГИ\" і чекайте завершення.\n" +
                "4.Після копіювання логів натисніть кнопку \"ДЕМОНТУВАТИ\" і тільки тоді вилучайте\n"
                + "    з'ємний носій.");
            panelInstruction.Controls.Add(labelInstruction);
            _controls.Add(panelFlash);
            _controls.Add(panelButtons);
            _controls.Add(panelInstruction);
        }

        /// <summary>
        /// Runs lsblk with JSON output of NAME and MOUNTPOINT and flattens devices and their
        /// partitions into a single list. It returns one label per sdX partition that is not on the
        /// disk the application runs from. Any such partition not yet mounted is mounted first. An
        /// unparseable lsblk output, or failing to find the disk holding WorkDir, yields an empty
        /// array.
        /// </summary>
        private Label[] ScanStorages()
        {
            List<Label> labels = new List<Label>(5);
            LsblkResult result = null;
            StringBuilder builder = new StringBuilder(200);
            // Each non-empty output line is appended without a separator. JSON does not depend on
            // line breaks, so the joined text still parses as one document.
            Helper.SystemCommand("lsblk", "--json --output NAME,MOUNTPOINT", null, true, false, (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    builder.Append(e.Data);
                }
            }, out _, true);
            try
            {
                result = JsonConvert.DeserializeObject<LsblkResult>(builder.ToString());
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
            }

            if (result == null)
                return Array.Empty<Label>();
            
            List<BlockDevice> devices = result.BlockDevices.ToList();
            // The bound is taken before the loop, so the children appended inside it are not
            // visited again. Each device therefore receives the "/dev/" prefix once: sda becomes
            // /dev/sda, and its child sda1 becomes /dev/sda1 before being added as a top-level
            // entry.
            int maxLoop = devices.Count;
            for (byte i = 0; i < maxLoop; i++)
            {
                devices[i].Name = "/dev/" + devices[i].Name;
                if (devices[i].Children != null)
                {
                    for (byte f = 0; f < devices[i].Children.Length; f++)
                    {
                        devices[i].Children[f].Name = "/dev/" + devices[i].Children[f].Name;
                        devices.Add(devices[i].Children[f]);
                    }
                }
            }

            result.BlockDevices = devices.ToArray();
            // The boot disk is the first device whose mount point is a prefix of WorkDir. With
            // WorkDir /opt/terminal and /dev/sda1 mounted at /, the match is /dev/sda1, and its
            // first eight characters, /dev/sda, mark the whole disk to exclude.
            string startedDisk = result.BlockDevices.FirstOrDefault(x => x.MountPoint != null && Terminal.Service.Settings.ApplicationConfig.Instance.WorkDir.StartsWith(x.MountPoint, StringComparison.Ordinal))
                ?.Name;
            if (startedDisk == null)
                return Array.Empty<Label>();
            startedDisk = startedDisk.Substring(0, 8);
            int ind = 0;
            for (byte i = 0; i < result.BlockDevices.Length; i++)
            {
                // Keeps only /dev/sd devices off the boot disk, and only partitions. A whole disk
                // such as /dev/sdb is exactly eight characters long and fails the length test,
                // while /dev/sdb1 passes.
                if (result.BlockDevices[i].Name.StartsWith("/dev/sd", StringComparison.Ordinal) &&
                    !result.BlockDevices[i].Name.StartsWith(startedDisk, StringComparison.Ordinal) &&
                    result.BlockDevices[i].Name.Length > 8)
                {
                    Label labelName = new Label(0, 10, _textColor, Fonts.OpenSans16);
                    if (result.BlockDevices[i].MountPoint == null)
                    {
                        // The counter is pre-incremented for every unmounted partition, so the
                        // first one uses /mnt/flash1. A failed mount still uses up its number, and
                        // the next partition moves on to the following one.
                        if (!Directory.Exists("/mnt/flash" + ++ind))
                        {
                            try
                            {
                                Directory.CreateDirectory("/mnt/flash" + ind);
                            }
                            catch (Exception e)
                            {
                                Logs.AppError.Warning(e.Message);
                            }
                        }

                        // A partition is listed only when mount returns 0. Its label reads flashN
                        // and its Tag carries the new mount directory.
                        if (Helper.SyscallSystem("mount " +
                                              result.BlockDevices[i].Name + " /mnt/flash" + ind) == 0)
                        {
                            result.BlockDevices[i].MountPoint = "/mnt/flash" + ind;
                            labelName.SetText("flash" + ind);
                            labelName.Tag = result.BlockDevices[i].MountPoint;
                            labels.Add(labelName);
                        }
                    }
                    else if (result.BlockDevices[i].MountPoint.Length > 1 &&
                             !result.BlockDevices[i].MountPoint.Contains('['))
                    {
                        labelName.SetText(result.BlockDevices[i].MountPoint.Split('/')
                            .Last());
                        labelName.Tag = result.BlockDevices[i].MountPoint;
                        labels.Add(labelName);
                    }
                }
            }

            return labels.ToArray();
        }
    }
}
