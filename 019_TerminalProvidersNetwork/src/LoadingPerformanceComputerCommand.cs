/*
 * Reports the three most CPU-heavy processes as system events. Execute first invokes the optional
 * static Action hook, then runs a shell pipeline. Each output line of the pipeline reaches
 * GetProcesses, which formats the line and sends it through ClientMQ.
 */
using System;
using System.Collections.Generic;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Network
{
	/// <summary>
	/// Команда для сбора сведений о загрузке компьютера
	/// </summary>
	[Serializable]
	public class LoadingPerformanceComputerCommand : ICommand
	{
		public static Action Action { get; set; }
		#region Свойства реализации интерфейса ICommand
		public uint CommandId { get; set; }
		public CommandState State { get; set; }
		public TimeSpan Timeout { get { return TimeSpan.FromSeconds(0); } }
		public string RuntimeMessage { get; set; }
		public Dictionary<string, string> Params { get; set; }
		public int Tryes { get; set; }
		public bool NeedLockScreen { get; }
		public bool NeedRestart { get; set; }
		public bool NeedReboot { get; set; }
		public byte CommandType { get { return (byte)Providers.Network.CommandType.LoadingPerformanceComputer; } }
		#endregion
		/// <summary>
		/// Метод исполнения команды
		/// </summary>
		public void Execute()
		{
			State = CommandState.Running;
			Action?.Invoke();
			SendTop3Processes();
			State = CommandState.Success;
		}

		private void SendTop3Processes()
		{
			try
			{
                string err;
                // ps sorts by CPU, highest first, and head -4 keeps the header plus three rows;
                // grep -v % then drops the header, which contains %CPU. tr squeezes spaces so cut
                // can take fields 3 and 4 (CPU and memory percent) and 11–16 (command and
                // arguments).
                Helper.SystemCommand("/bin/bash", @"-c ""ps aux --sort=-pcpu | head -4 | grep -v % | tr -s ' ' | cut -d ' ' -f '3 4 11 12 13 14 15 16'""", null, true, false, GetProcesses, out err, true);
            }
            catch (Exception ex)
			{
				// Exceptions are logged, not rethrown, so Execute still ends with Success.
				Logs.AppError.Warning("Не удалось получить информацию о 3-х процессах {0}", ex.Message + Environment.NewLine + ex.StackTrace);
			}
		}

		private void GetProcesses(object sender, System.Diagnostics.DataReceivedEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.Data))
			{
				var result = new System.Text.StringBuilder(255);
				var data = e.Data.Split(' ');
				// The first two tokens get CPU- and RAM- prefixes, and every token is followed by
				// two spaces. For example, "12.5 3.1 /usr/bin/app" becomes "CPU-12.5  RAM-3.1
				// /usr/bin/app  ".
				for (byte i = 0; i < data.Length; i++)
				{
					switch (i)
					{
						case 0:
                            result.Append("CPU-");
                            break;
                        case 1:
                            result.Append("RAM-");
                            break;
                    }
                    result.Append(data[i] + "  ");
                }
                ClientMQ.Instance.Send(EventCreator.System, EventType.ComputerBriefGeneralResources, result.ToString());
            }
        }
    }
}
