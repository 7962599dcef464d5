/*
 * Supervises a kiosk. At start it counts running WatchDog processes through ps and reboots if it
 * is not alone. It then clears cached theme JSON, wires the TCP server's AppDontReply event to a
 * kill-and-reboot handler, and launches background work: a Radeon right-click workaround,
 * advertising or remote-share setup depending on display count, and traffic accounting. Finally it
 * loops forever in StartPayment, running TerminalUI and the configurator. StartProcess records
 * each child's id in _pid and its stdout in _queue, so the hang handler can signal that child and
 * dump its recent output. RunConfig sets _isStartConfig, which the traffic thread polls.
 */
using System;
using Terminal.Service.Loging;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Terminal.Providers;
using System.Threading.Tasks;
using Mono.Unix.Native;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;
namespace WatchDog
{
	class MainClass
	{
		/// <summary>
		/// True only while StartPayment is running TerminalUI; RadeonSpeciality clicks only then.
		/// </summary>
		static bool _runTerminalUI = false;
		/// <summary>
		/// Substrings of an lspci VGA line that mark cards not needing the click workaround.
		/// </summary>
		static string[] _goodRadeons;
		static TCP_Server _tcpServer;
		/// <summary>
		/// Holds at most the last 200 stdout lines of the current child; they are dumped to the
		/// error log when it exits or hangs.
		/// </summary>
		static Queue<string> _queue;
		static string _workingDir;

		/// <summary>
		/// Number of ps output lines containing "WatchDog", filled by GetProcesses.
		/// </summary>
		static byte _countProcesses;

		/// <summary>
		/// Id of the child most recently started by StartProcess; it is the target of SIGQUIT in
		/// the hang handler.
		/// </summary>
		static int _pid;

		/// <summary>
		/// Set by RunConfig unless the configurator exited with 41. The traffic thread reads it and
		/// clears it.
		/// </summary>
		static bool _isStartConfig;

		static DbWorker _dbWorker;
		static void Main()
		{
			try
			{
				using (Process p = new Process())
				{
					p.StartInfo.FileName = "/bin/bash";
					// grep -v grep drops the grep lines, including the bash line that contains
					// them, so this instance alone gives a count of 1.
					p.StartInfo.Arguments = "-c \"ps -ax | grep -v grep | grep WatchDog.exe\"";
					p.StartInfo.RedirectStandardOutput = true;
					p.OutputDataReceived += GetProcesses;
					p.StartInfo.UseShellExecute = false;
					p.StartInfo.CreateNoWindow = true;
					p.Start();
					p.BeginOutputReadLine();
					p.WaitForExit();
				}
			}
			catch (Exception e)
			{
				Logs.AppError.Warning(e.Message + Environment.NewLine + e.StackTrace);
				return;
			}
			// Pauses before reading the count that the asynchronous output handler fills.
			Thread.Sleep(500);
			// A count above 1 means another WatchDog is running; the device is rebooted rather
			// than this instance simply exiting.
			if (_countProcesses > 1)
			{
				Reboot("наличия уже одного процеса WatchDog");
				return;
			}

			AppDomain currentDomain = AppDomain.CurrentDomain;
			// Any exception escaping any thread is logged and reboots the device.
			currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

			try
			{
				Run();
			}
			catch (Exception e)
			{
				Logs.AppError.Error("Не перехваченое исключение Watchdog: {0}", e);
			}
		}

		static void Run()
		{
			string[]  currentDir = System.Reflection.Assembly.GetExecutingAssembly().Location.Split('/');
			// Drops the file name from the assembly path: "/root/app/WatchDog.exe" becomes
			// "/root/app".
			_workingDir = String.Join("/", currentDir, 0, currentDir.Length - 1);

			_dbWorker = new DbWorker(_workingDir);

			// Log creation
			if (!Directory.Exists("Logs/Watchdog"))
				Directory.CreateDirectory("Logs/Watchdog");
			// Удаляем кеши цветовых схем
            foreach (var item in Directory.GetFiles("Content/Themes"))
            {
				// Logs/Watchdog and Content/Themes are relative paths, resolved against the
				// current directory rather than _workingDir.
				if (item.EndsWith(".json"))
					File.Delete(item);
            }

			_goodRadeons = new string[]{"Radeon HD 8280"};

			_tcpServer = new TCP_Server();
			// When the TCP server raises AppDontReply, the current child is signalled and the
			// device reboots.
			_tcpServer.AppDontReply += TcpServer_AppDontReply;

			_queue = new Queue<string>();

			_runTerminalUI = false;
			if (File.Exists("/home/version"))
			{
				// The Radeon workaround starts only when the version file contains "arch-3",
				// compared case-insensitively.
				string version = File.ReadAllText("/home/version");
				// если это автозагрузка Radeon
				if (version.ToLower().Contains("arch-3"))
					Task.Run(RadeonSpeciality);
			}
			// ПРоверка Двух Морд
			VerifyTwoDisplays();
			// StartPayment never returns, so everything that must run alongside it is started
			// before it as a task.
			Task.Run(MonitoringTraffics);
			// Старт платежного приложения
			StartPayment();
		}

		static void RadeonSpeciality()
		{
			try
            {

				string vga = String.Empty;
				string outString;
				Helper.SystemCommand("/bin/bash", "-c \"lspci | grep VGA\"", redirectOutput: true, eventHandlerOutputData: (sender, e) =>
				{
					// Prints VGA - {Radeon HD8280}
					if (!String.IsNullOrEmpty(e.Data))
					{
						// Only the last non-empty lspci line is kept.
						vga = e.Data;
					}
				}, waitForExit: true, response: out outString);

				// Any Radeon whose line contains no _goodRadeons entry gets the workaround; a line
				// containing "Radeon HD 8280" skips it, and the method returns.
				if (vga.ToLower().Contains("radeon") && !IsGoodRadeon(vga))
				{
					// Ждем пока прoинициализировался Radeon
					Thread.Sleep(30_000);
					// This loop never ends. Once a second, while TerminalUI runs, it issues a
					// right click; a failed click is logged and the loop goes on.
					while (true)
					{
						Thread.Sleep(1_000);
						if (_runTerminalUI)
						{
							// Моделируем нажатие правой кнопки мыши
							try
							{
								Helper.SyscallSystem("xdotool click 3");
							}
							catch (Exception e)
							{
								Logs.Watchdog.Warning("Ошибка имитации нажатия кнопки для Radeon {0}", e.ToString());
							}
						}
					}
				}
            }
            catch (Exception e)
            {
				Logs.Watchdog.Warning(e.ToString());
            }
		}

		static bool IsGoodRadeon(string vga)
		{
			// Case-sensitive substring match, unlike the lower-cased "radeon" test in the caller.
			for (byte i = 0; i < _goodRadeons.Length; i++)
			{
				if (vga.Contains(_goodRadeons[i]))
					return true;
			}
			return false;
		}

		static void VerifyTwoDisplays()
		{
			Logs.Watchdog.Info("Обнаружено мониторов {0}", Screen.AllScreens.Length);
			// Exactly two screens plus an OtherSettings file leads to the advertising supervisor.
			// Any other screen count, or a missing file, goes to the remote-share branch instead.
			if (Screen.AllScreens.Length == 2 && File.Exists(Directory.GetCurrentDirectory() + "/ReserveCopies/OtherSettings"))
			{
				// Если для двух морд выставлена опция
				string otherSettings = null;
				using (var sr = new StreamReader(Directory.GetCurrentDirectory() + "/ReserveCopies/OtherSettings"))
				{
					otherSettings = sr.ReadToEnd();
				}
				if (!string.IsNullOrEmpty(otherSettings))
				{
					var oS = JsonConvert.DeserializeObject<SomeSettings>(otherSettings);
					if (oS.TwoDisplays)
					{
						if (File.Exists(Directory.GetCurrentDirectory() + "/Advertising/Advertising.Starter.exe"))
						{
							// The name is captured here so the pool thread can be labelled with a
							// suffix; SetName changes only threads still called "Thread Pool
							// Worker".
							var oldName = Thread.CurrentThread.Name;
							Task.Run(() =>
							{
								try
								{
									Thread.CurrentThread.SetName(oldName + "/t_46");
									byte i = 0;
									while (true)
									{
										var isAdvAlreadyRun = false;
										string outP;
										// Each pass checks ps for a running
										// Advertising.Starter.exe; when one is found, the pass
										// sleeps 60 seconds.
										Helper.SystemCommand("/bin/bash", "-c \"ps -ax | grep Advertising.Starter | grep -v grep\"", redirectOutput: true, eventHandlerOutputData: (sender, e) =>
										{
                                            if (!String.IsNullOrEmpty(e.Data))
                                            {
                                                if (e.Data.Contains("Advertising.Starter.exe"))
                                                {
													isAdvAlreadyRun = true;
                                                }
                                            }
                                        }, waitForExit: true, response: out outP);
										if (!isAdvAlreadyRun)
										{
											// Seconds since midnight before the launch; the
											// difference afterwards measures how long the launch
											// call took.
											var time = DateTime.Now.TimeOfDay.TotalSeconds;
											Logs.Watchdog.Info("Старт рекламного ПО");
											Helper.SystemCommand("mono", "--debug " + Directory.GetCurrentDirectory() + "/Advertising/Advertising.Starter.exe", workingDir: Directory.GetCurrentDirectory() + "/Advertising", redirectOutput: true, eventHandlerOutputData: null, waitForExit: true, response: out otherSettings);
											// Если за 5 попыток не получилось
											Logs.Watchdog.Info("Старт Watchdog рекламного комплекса");
											// Пробуем
											if (Math.Abs(DateTime.Now.TimeOfDay.TotalSeconds - time) < 5)
											{
												// A launch call shorter than 5 seconds counts as a
												// failure: after a 3-second wait i grows, and at i =
												// 6, the sixth consecutive quick exit, the
												// supervisor gives up. A longer run resets i to 0.
												Thread.Sleep(3000);

												i++;

												if (i > 5)
													break;

											} else i = 0;
										} else Thread.Sleep(60_000);
									}
								}
								catch (Exception e)
								{
									Logs.Watchdog.Warning(e.ToString());
								}
							});
						}
					}
				}

			} else {
				XDocument xD = XDocument.Load("TerminalUI.exe.config");
				XElement root = xD.Root;
				XElement app = root.Element("appSettings");
				// Descendants visits every element nested under appSettings, looking for
				// key="ipAdv" with a value that parses as an IP address.
				IEnumerable<XElement> rows = app.Descendants();
				foreach (XElement element in rows)
				{
					XAttribute att = element.Attributes().SingleOrDefault(x => x.Name == "key");
					if (att != null && att.Value == "ipAdv")
					{
						att = element.Attributes().SingleOrDefault(x => x.Name == "value");
						if (att != null && !string.IsNullOrEmpty(att.Value) && IPAddress.TryParse(att.Value, out IPAddress secondUnitIp))
						{
							var oldName = Thread.CurrentThread.Name;
							Task.Run(() =>
							{
								try
								{
									Thread.CurrentThread.SetName(oldName + "/t_47");
									var ping = new Ping();
									// Up to 10 attempts with a 1-second ping timeout. A failed
									// ping waits 30 seconds; a ping that succeeds but whose mount
									// fails retries at once. The loop stops on the first mount
									// exit code of 0.
									for (byte i = 0; i < 10; i++)
									{
										var reply = ping.Send(att.Value, 1000);
										if (reply.Status == IPStatus.Success)
										{
											Logs.Watchdog.Info("Второй системник пингуется");
											// Mounts the second unit's "db" share at
											// /root/Data/Remote.
											int exitCode = Mono.Unix.Native.Stdlib.system("mount -t cifs  -o user=root,password=PASSWORD_PLACEHOLDER //" + secondUnitIp.ToString() + "/db  /root/Data/Remote");
											if (exitCode == 0)
											{
												Logs.Watchdog.Info("Второй системник примонтировали успешно");
												break;
											}
										}
										else Thread.Sleep(30_000);
									}
								}
								catch (Exception e)
								{
									Logs.Watchdog.Warning(e.ToString());
								}
							});
						}
					}
				}
			}
		}
		static void TcpServer_AppDontReply()
		{
			// Sends SIGQUIT to the last child and waits a second so its output can reach _queue.
			// It then logs the queue, waits 5 more seconds and reboots.
			Logs.Watchdog.Warning("Программа не отвечает");
			string response;
			Helper.SystemCommand("kill", $"-SIGQUIT {_pid}", redirectOutput: true, waitForExit: true, response: out response);
			Thread.Sleep(1000);
			while(_queue.Any())
            {
				Logs.Watchdog.Error("Watchdog<Output> -> " + _queue.Dequeue());
			}
			Thread.Sleep(5000);
			Reboot("зависания программы");
		}

		static void StartPayment()
		{
			// Время когда стартовало терминальное приложение
			Stopwatch stopWatch = new Stopwatch();
			// Counts consecutive short TerminalUI runs; it drives the reboot below.
			byte i = 0;
			while (true)
			{
				// Интервал 30 минут для ожидания конфигуратора
				int exitCode = 0;
				

				stopWatch.Restart();
				// 1800000 ms is 30 minutes; the server's timer runs during each pass and is
				// stopped once the child exits.
				_tcpServer.TimerWaitEvent.Interval = 1800000;
                _tcpServer.TimerWaitEvent.Start();
				// Если нет файла, который появится сразу после успешной регистрации, то
				// запускаем мастер регистрации для настройки 
				if (!File.Exists("ReserveCopies/Point"))
				{
					// Without ReserveCopies/Point this is a first start: the master runs, then the
					// configurator. The next pass checks the file again.
					Logs.Main.Info("Первый запуск. Запускаем мастер");
					Helper.SyscallSystem("mono --debug Master.exe");
					// После окончания регистрации, для настройки периферии запускаем конфигуратор
					Logs.Main.Info("Первый запуск конфигуратора");
					RunConfig();
				} else {

					// Missing credentials send the terminal through the configurator before
					// TerminalUI starts.
					if (!_dbWorker.CredentialsExists())
					{
						Logs.Watchdog.Info("Нет настроек, запускаем конфигуратор");
						RunConfig();	
					}

                    long elapsedSeconds;
                    try
                    {
                        
						_runTerminalUI = true;
						// The watchdog passes its own process id to TerminalUI as the only
						// argument.
						exitCode = StartProcess("dotnet", "kiosk/TerminalUI.dll " + Process.GetCurrentProcess().Id.ToString());

                        Logs.Watchdog.Info("TerminalUI.exe завершилась с кодом {0}", exitCode);

                    }
                    catch (Exception e)
                    {
						Logs.Watchdog.Error("Unsuccessful TerminalUI.exe start: {0}", e.Message);
						
                    }
					_tcpServer.TimerWaitEvent.Stop();
					_runTerminalUI = false;
                    stopWatch.Stop();
					// Выводим все сообщения, накопившиеся в консоле TerminalUI
					while(_queue.Count > 0)
                    {
						Logs.Watchdog.Error("Watchdog<Output> -> " + _queue.Dequeue());
                    }
					// Whole seconds, truncated: 5900 ms gives 5, which still counts as a short run
					// because more than 5 is required.
					elapsedSeconds = Math.Abs(stopWatch.ElapsedMilliseconds / 1_000);

					// Если платежная программа активна больше 5 секунд, устанавливаем счетчик попыток запуска в 0
                    if (elapsedSeconds > 5)
					{
						i = 0;
						// After a normal-length run, exit code 40 asks for the configurator before
						// TerminalUI is restarted.
						if (exitCode == 40)
							RunConfig();
						continue;
					}
					else {
						// Short runs raise i. The fifth consecutive one (i = 5) waits 5 seconds
						// and reboots.
						if (++i > 4) {
							Thread.Sleep(5000);
							Reboot("невозможности запустить платежную програму с 4 - х попыток");
						}
					}
				}
			}
		}

		static void RunConfig()
		{
			// The configurator gets the same 30-minute server timer as TerminalUI.
			_tcpServer.TimerWaitEvent.Interval = 1800000;
			_tcpServer.TimerWaitEvent.Start();
			int exitCode = 0;
			try
			{
				exitCode = StartProcess("mono", "--debug Terminal.Config.exe ok");
				Logs.Watchdog.Info("Terminal.Config.exe завершилась с кодом {0}", exitCode);
			}
			catch (Exception e)
			{
				Logs.Watchdog.Error("Unsuccessful Terminal.Config.exe start: {0}", e.Message);
			}
			_tcpServer.TimerWaitEvent.Stop();
			// Exit code 41 reruns the configurator in a held urxvt terminal with an extra
			// "nodebug" argument. Any other code, including the 0 left when the start threw, sets
			// _isStartConfig.
			if (exitCode == 41)
            {
				// Если возникли ошибки с конфигуратором - запускаем консоль
				_tcpServer.TimerWaitEvent.Interval = 1800000;
				_tcpServer.TimerWaitEvent.Start();
				try
				{
					StartProcess("urxvt", "-hold -e mono --debug Terminal.Config.exe ok nodebug");
				}
				catch (Exception e)
				{
					Logs.Watchdog.Error("Unsuccessful Terminal.Config.exe start: {0}", e.Message);
				}
				_tcpServer.TimerWaitEvent.Stop();
			} else _isStartConfig = true;
		}

		/// <summary>
		/// Метод, который стартует и следит за процессом. Вовзращает код выхода из процесса
		/// </summary>
		static int StartProcess(string command, string arguments)
		{
			Logs.Watchdog.Info("Старт " + command + " " + arguments);
			using (Process desktopApp = new Process())
			{
				desktopApp.StartInfo.FileName = command;
				desktopApp.StartInfo.Arguments = arguments;
				desktopApp.StartInfo.UseShellExecute = false;// Получение Output данных в топе с вводом input данных
				desktopApp.StartInfo.CreateNoWindow = true;// Иначе откроется новое консольное окно!!!
				desktopApp.StartInfo.RedirectStandardError = true;
				desktopApp.StartInfo.RedirectStandardOutput = true;
				if (arguments.Contains("urxvt"))
					desktopApp.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;
				desktopApp.OutputDataReceived += DesktopApp_OutputDataReceived;
				desktopApp.ErrorDataReceived += DesktopApp_ErrorDataReceived;
				// Relative child paths such as "kiosk/TerminalUI.dll" or "Terminal.Config.exe"
				// resolve against the executable's folder.
				desktopApp.StartInfo.WorkingDirectory = _workingDir;
                desktopApp.Start();

                desktopApp.BeginErrorReadLine();
				desktopApp.BeginOutputReadLine();
				// _pid is set before the blocking wait, so the hang handler targets this child
				// while it runs.
				_pid = desktopApp.Id;

                desktopApp.WaitForExit();
				return desktopApp.ExitCode;
			}
		}

		static void DesktopApp_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (!String.IsNullOrEmpty(e.Data))
            {
                _queue.Enqueue(e.Data);
				// Keeps the queue at 200: adding a 201st line drops the oldest.
				if (_queue.Count > 200)
					_queue.Dequeue();

                Logs.Watchdog.Debug("DesktopApp<Output>: " + e.Data);
            }
		}

		static void DesktopApp_ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			// Standard-error lines go straight to the error log and are not queued.
			if (!String.IsNullOrEmpty(e.Data))
				Logs.Watchdog.Error("TerminalUI<Error>: " + e.Data); 
		}

		static void GetProcesses(object sender, DataReceivedEventArgs e)
		{
			// Counts every non-empty ps line containing "WatchDog", case-sensitively.
			if (!String.IsNullOrEmpty(e.Data))
			{
				//Find process WatchDog
				if (e.Data.Contains("WatchDog"))
					_countProcesses++;
			}
		}

		// Performs a reboot
		static void Reboot(string cause)
		{
			Logs.Main.Info("Перезагружаем терминал по причине {0}", cause);
			// When /home/scripts exists, some.sh is overwritten with a reboot script before reboot
			// is run directly.
			if (System.IO.Directory.Exists("/home/scripts"))
			{
				using (StreamWriter streamWriter = new StreamWriter("/home/scripts/some.sh", false))
				{
					streamWriter.WriteLine("#!/usr/bin/sh");
					streamWriter.WriteLine("reboot");
				}
			}
			Thread.Sleep(1000);
			// Перезагружаем устройство
            Stdlib.system("reboot");
		}

		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Logs.AppError.Error("Не перехваченое исключение Watchdog: {0}", e.ExceptionObject);
			// Logs the exception and reboots immediately.
			Mono.Unix.Native.Stdlib.system("reboot");
		}

		static void MonitoringTraffics()
		{
			try
			{

				// Waits 30 seconds before the first network-type detection.
				Thread.Sleep(30000);
				// Получаем объект для мониторинга
				InternetTrafficAccounting intTraffAccounting = new InternetTrafficAccounting();
				//будем фиксировать тип соединения при старте, чтобы можно было обнаружить переключение соединении.
				NetworkTypeInterface netType = intTraffAccounting.NetworkType();
                // Clears the flag so that configurator runs finished before detection do not
                // trigger a recheck.
                _isStartConfig = false;
                Logs.Watchdog.Info("Определен тип: {0}", netType);
				new Thread(() =>
				{
					// A dedicated background thread with above-normal priority wakes every 5
					// seconds.
					Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
					Logs.Watchdog.Info("Начало учета трафика");
					while (true)
					{
						try
						{
                            // получаем тип соединения
                            Thread.Sleep(5000);
                            // The network type is checked again only after a configurator run. A
                            // changed type resets the counters and is kept as the new baseline.
                            if (_isStartConfig)
                            {
                                NetworkTypeInterface cur = intTraffAccounting.NetworkType();
                                _isStartConfig = false;
                                //если теперь используется на другой тип соединения, обнуляем траффик.
                                if (!cur.Equals(netType))
                                {
                                    Logs.Watchdog.Info("Было изменено соединение с {0} на {1}", netType, cur);
                                    netType = cur;
                                    intTraffAccounting.Reset();
                                    if (netType == NetworkTypeInterface.Lan || netType == NetworkTypeInterface.None || netType == NetworkTypeInterface.WiFi || netType == NetworkTypeInterface.PPPoE)
                                    {
                                        Logs.Watchdog.Warning("Учет трафика производится только для модема и HiLink");
                                    }
                                }
                            }

							// Traffic is saved only for modem and HiLink connections.
							if (netType == NetworkTypeInterface.Gsm_CDMA_Modem
									|| netType == NetworkTypeInterface.HiLink)
							{
								intTraffAccounting.Save();
							}
						}
						catch (Exception e)
						{
							Logs.Watchdog.Warning(e.ToString());
						}

					}
				})
				{
					// The name is built from the pool thread that creates this thread.
					Name = Thread.CurrentThread.Name + "/t_199",
					IsBackground = true
				}.Start();
			}
			catch (Exception e)
			{
				Logs.Watchdog.Warning("Ошибка мониторинга трафика {0}", e.ToString());

			}


		}
	}

	/// <summary>
	/// JSON shape of the stored credentials, read from the database and from the reserve copy.
	/// </summary>
	public class Point
	{
		public string Login { set; get; }

		public string Password { set; get; }
	}

	/// <summary>
	/// JSON shape of ReserveCopies/OtherSettings; only TwoDisplays is read.
	/// </summary>
	public class SomeSettings
	{
		public bool TwoDisplays { set; get; }
	}
}
