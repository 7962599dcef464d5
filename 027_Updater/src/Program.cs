/*
 * Applies an update unpacked next to this executable to the Program folder two levels up. Optional
 * setup.exe and setup.sh hooks run first. Then subdirectories and files are moved over, and
 * overwritten files are backed up into a BackUp folder named after the last argument. WatchDog.exe
 * is installed last; then the first two arguments are treated as process IDs to kill, WatchDog is
 * relaunched under mono, and /media/flash/ is unmounted. An escaping exception is logged and stops
 * the update, leaving earlier moves in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Terminal.Service.Loging;


namespace Updater
{
	internal static class Program
	{
		/// <summary>
		/// Главная точка входа для приложения.
		/// </summary>
		[STAThread]
		private static void Main(string[] args)
		{
			try
			{
				// получение директории исполняемого файла

				string path = Assembly.GetEntryAssembly().Location;

				// Drops the last path segment, the file name: for /a/b/Update/Updater.exe,
				// currentDir is /a/b/Update, so backups go to /a/b/BackUp/<last arg>/ and
				// pathProgram is /a/b/Program/.
				var parts = path.Split(Path.DirectorySeparatorChar);
				var currentDir = new DirectoryInfo(string.Join(Path.DirectorySeparatorChar.ToString(), parts, 0, parts.Length - 1));


				// Relative to the process working directory, not to currentDir, so it is the same
				// BackUp folder as below only when the working directory is currentDir.
				if (!Directory.Exists("../BackUp/"))
				{
					Directory.CreateDirectory("../BackUp/");
				}

				// With no arguments, args[args.Length - 1] throws and the outer catch logs it
				// before anything is changed.
				string backUpDir = Directory.CreateDirectory(currentDir.Parent.FullName + "/BackUp/" + args[args.Length - 1]).FullName + "/";

				// получение корневой папки программы
				string pathProgram = currentDir.Parent.Parent.FullName + "/Program/";

				// количество файлов в папке
				Logs.Updater.Info("В наличии {0} файлов", currentDir.GetFiles().Length);
				FileInfo watchDog = null;

				Console.WriteLine("currentDir: " + currentDir.FullName);
				Console.WriteLine("pathProgram: " + pathProgram);

				// setup.exe runs through mono in the working directory; a timeout or nonzero exit
				// code returns before any file is moved, so the installed program stays untouched.
				if (currentDir.GetFiles().FirstOrDefault(x => x.Name == "setup.exe") != null)
				{
					using (Process process = new Process())
					{
						process.StartInfo.FileName = "mono";
						process.StartInfo.Arguments = "setup.exe";
						process.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
						process.StartInfo.UseShellExecute = false;
						process.StartInfo.CreateNoWindow = true;
						process.Start();

						if(process.WaitForExit(20000) == false)
						{
							Logs.Updater.Warning("setup.exe не завершился втечении 20 секунд. Отменяем обновление ПО");

							return;
						}

						Logs.Updater.Debug("Код завершения setup.exe: " + process.ExitCode.ToString());

						if (process.ExitCode != 0)
						{
							Logs.Updater.Warning("setup.exe выполнен с ошибкой. Отменяем обновление ПО");

							return;
						}
					}
				}


				// Unlike setup.exe, the exit code and timeout of setup.sh are not checked;
				// afterwards it is deleted from the working directory, which keeps it out of the
				// file loop when that directory is currentDir.
				if (currentDir.GetFiles().FirstOrDefault(x => x.Name == "setup.sh") != null)
				{
					using (Process process = new Process())
					{
						process.StartInfo.FileName = "sh";
						process.StartInfo.Arguments = "setup.sh";
						process.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
						process.StartInfo.UseShellExecute = false;
						process.StartInfo.CreateNoWindow = true;
						process.Start();
						process.WaitForExit(60000);
					}

					if (File.Exists("setup.sh"))
					{
						File.Delete("setup.sh");
					}
				}

				// Logs stays behind; every other subdirectory is merged into Program by
				// DirectoryMove, which leaves emptied folders, so the source tree is deleted after
				// a one-second pause.
				foreach (DirectoryInfo dir in currentDir.GetDirectories())
				{
					if (dir.Name != "Logs")
					{
						DirectoryMove(dir.FullName, currentDir.Parent.Parent.FullName + "/Program/" + dir.Name, true);

						Thread.Sleep(1000);
						dir.Delete(true);

					}
				}

				// WatchDog.exe is held back so it is installed only after all other files;
				// setup.exe, .tar archives, version.txt and Updater.exe itself stay where they
				// are.
				foreach (FileInfo file in currentDir.GetFiles())
				{
					if (file.Name == "WatchDog.exe")
					{
						watchDog = file;
						continue;
					}

					if (file.Name == "setup.exe" || file.Extension == ".tar" || file.Name == "version.txt")
					{
						continue;
					}
					if (file.Name != "Updater.exe")
						if (File.Exists(pathProgram + file.Name))
						{
							// Replace keeps the previously installed file as a backup in
							// backUpDir; files new to Program are simply moved.
							file.Replace(pathProgram + file.Name, backUpDir + file.Name, true);
							Logs.Updater.Info("Заменили файл {0}", (pathProgram + file.Name));
						}
						else
						{
							file.MoveTo(pathProgram + file.Name);
							Logs.Updater.Info("Переместили файл {0}", (pathProgram + file.Name));
						}
				}

				if (watchDog != null)
				{
					if (File.Exists(pathProgram + watchDog.Name))
					{
						watchDog.Replace(pathProgram + watchDog.Name, backUpDir + watchDog.Name, true);
						Logs.Updater.Info("Заменили файл {0}", (pathProgram + watchDog.Name));
					}
					else
					{
						watchDog.MoveTo(pathProgram + watchDog.Name);
						Logs.Updater.Info("Переместили файл {0}", (pathProgram + watchDog.Name));
					}
				}

				if (args != null)
				{
					// по идее лист процессов смена пачти в HDD должна уже закончться

					if (args.Length >= 2)
					{
						// The first two arguments are parsed as process IDs; a bad ID or an
						// already exited process is logged and skipped, and each attempt is
						// followed by a three-second pause. Fewer than two arguments means nothing
						// is killed.
						for (int i = 0; i < 2; i++)
						{
							try
							{
								int processId = Convert.ToInt32(args[i]);
								Process.GetProcessById(processId).Kill();
							}
							catch (Exception e) 
							{ 
								Logs.Updater.Error("Exception!!! {0}. Не возможно убить процесс {1}", e.Message, args[i]);
							}

							//процессы нужно какое то время перезапускать иначе они не успеют корректно завершить работу
							Thread.Sleep(3000);
						}
					}

					Logs.Updater.Info("Убили процессы");

					Thread.Sleep(5000);


					// перезапуск всего софта
					try
					{
						// WatchDog is started without waiting for it; disposing the Process object
						// only releases the handle and does not stop the child.
						using (Process process = new Process())
						{
							process.StartInfo.FileName = "mono";
							process.StartInfo.Arguments = pathProgram + "WatchDog.exe";
							process.StartInfo.UseShellExecute = false;
							process.StartInfo.CreateNoWindow = true;
							process.StartInfo.WorkingDirectory = pathProgram;
							process.Start();

						}
						Logs.Updater.Info("Старт WatchDog успешный");
					}
					catch (Exception e)
					{
						Logs.Updater.Error("Старт WatchDog.exe EXCEPTION: {0}", e.Message);
					}
				}
				// Runs regardless of the argument check and waits with no timeout for umount to
				// finish.
				using (Process process = new Process())
				{
					process.StartInfo.FileName = "umount";
					process.StartInfo.Arguments = "/media/flash/";
					process.StartInfo.UseShellExecute = false;
					process.StartInfo.CreateNoWindow = true;
					process.Start();
					process.WaitForExit();
					Logs.Updater.Info("Размонтировали флешку");

				}
			}
			catch (Exception ex)
			{
				//выводим в лог текст ошибки
				Logs.Updater.Error("Не удалось обновить софт {0}", ex.ToString());
			}
		}

		/// <summary>
		/// Recursively merges sourceDirName into destDirName, creating destination folders as
		/// needed; unlike the top-level file loop, an existing destination file is overwritten with
		/// no backup, and source folders are left behind emptied of files.
		/// </summary>
		private static void DirectoryMove(string sourceDirName, string destDirName, bool copySubDirs)
		{
			// Get the subdirectories for the specified directory.
			DirectoryInfo dir = new DirectoryInfo(sourceDirName);
			// Subdirectories are listed before any file moves and are recursed into only when
			// copySubDirs is true.
			DirectoryInfo[] dirs = dir.GetDirectories();

			// If the destination directory doesn't exist, create it. 
			if (!Directory.Exists(destDirName))
			{
				Directory.CreateDirectory(destDirName);
			}

			// Get the files in the directory and move them to the new location.
			FileInfo[] files = dir.GetFiles();
			foreach (FileInfo file in files)
			{
				string tempPath = Path.Combine(destDirName, file.Name);
				if (!File.Exists(tempPath))
				{
					file.MoveTo(tempPath);
					Logs.Updater.Info("Переместили файл {0}", tempPath);
				}
				else
				{
					file.Replace(tempPath, null);
					Logs.Updater.Info("Заменили файл {0}", tempPath);
				}
			}

			// If moving subdirectories, move them and their contents to new location. 
			if (copySubDirs)
			{
				foreach (DirectoryInfo subdir in dirs)
				{
					string temppath = Path.Combine(destDirName, subdir.Name);
					DirectoryMove(subdir.FullName, temppath, copySubDirs);
				}
			}
		}
	}
}
