/*
 * Starts the rescuer service through systemctl when no Rescuer.Client process is found, then
 * checks again after five seconds. Execute calls CheckProcess before and after the start attempt.
 * CheckProcess runs a bash ps/grep pipeline and sets a flag from the lines it prints. If the
 * process is still missing, the output of systemctl status is gathered and logged as a warning.
 */
namespace Terminal.Providers.Network
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Terminal.Entities;
    using Terminal.Service.Loging;

    /// <summary>
    /// Its only state is the ICommand properties. CheckProcess keeps nothing between calls.
    /// </summary>
    [Serializable]
    public class RunRescuerCommand : ICommand
    {
        #region ICommand Properties

        public uint CommandId { get; set; }

        public CommandState State { get; set; }

        public bool NeedLockScreen { get; }

        public byte CommandType => (byte)CommandName.RunRescuer;

        public TimeSpan Timeout => TimeSpan.FromSeconds(0);

        public string RuntimeMessage { get; set; }

        public Dictionary<string, string> Params { get; set; }

        public int Tryes { get; set; }

        public bool NeedRestart { get; set; }

        public bool NeedReboot { get; set; }

        #endregion

        public void Execute()
        {
            Logs.Rescuer.Info("Attempt to run Rescuer.Client via Command");

            //Проверим жив ли рятивник
            var isRunning = this.CheckProcess("Rescuer.Client");
            // If the process is already running, the command completes without starting anything.
            if (isRunning)
            {
                Logs.Rescuer.Info("Rescuer is already run");
                this.State = CommandState.Complete;
                this.RuntimeMessage = "Рятівник вже працює";
                return;
            }

            //Если кончился - запусить
            Process.Start("systemctl", "start rescuer.service");

            //Спим 5 сек, чтобы ряти запустился
            Thread.Sleep(5000);

            //Проверить не умер ли через 5 секунд
            isRunning = this.CheckProcess("Rescuer.Client");
            if (isRunning)
            {
                this.State = CommandState.Complete;
                this.RuntimeMessage = "Запустили ряти";
            }
            else
            {
                // On this failure branch State and RuntimeMessage are not assigned, so they keep
                // whatever values they held before Execute.
                var builder = new StringBuilder(300);
                builder.Append("Attempt is failed:").Append(Environment.NewLine);
                string output;
                Helper.SystemCommand("systemctl", "status rescuer.service", null, true, false, (sender, data) =>
                {
                    // The callback appends each non-empty output line of systemctl status, one per
                    // line, to the warning text.
                    if (!String.IsNullOrEmpty(data.Data))
                        builder.Append(data.Data).Append(Environment.NewLine);
                }, out output, true);

                Logs.Rescuer.Warning(builder.ToString());
            }
        }

        /// <summary>
        /// Проверить еще не умер ли рятівник
        /// </summary>
        private bool CheckProcess(string procName)
        {
            var procExist = false;

            try
            {
                using (var process = new Process())
                {
                    process.StartInfo.FileName = "/bin/bash";
                    process.StartInfo.Arguments = "-c \"ps -ax | grep -v grep | grep " + procName + "\"";
                    process.StartInfo.RedirectStandardOutput = true;
                    process.OutputDataReceived += (sender, e) =>
                    {
                        // Empty lines, and lines that do not contain procName, leave the flag
                        // unchanged.
                        if (String.IsNullOrEmpty(e.Data) || !e.Data.Contains(procName))
                            return;

                        procExist = true;
                    };
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true; //не создавать окно

                    process.Start();
                    process.BeginOutputReadLine();
                    // WaitForExit with no argument also waits until the redirected asynchronous
                    // output has been delivered, so procExist is final when it is returned.
                    process.WaitForExit();
                }
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.Message + Environment.NewLine + e.StackTrace);

                return false;
            }

            return procExist;
        }
    }
}
