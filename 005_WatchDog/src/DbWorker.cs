/*
 * Reports whether a login and password are stored for the terminal. It first asks the sqlite3
 * command-line tool for the "Point" row of Settings.sqlite. If that gives no usable credentials,
 * it reads a base64-encoded JSON copy from ReserveCopies/Point instead. Both sources are parsed
 * into Point, and success requires both Login and Password to be non-empty.
 */
using System;
using System.IO;
using Terminal.Providers;
using Newtonsoft.Json;
using Terminal.Service.Loging;
using System.Text;
using System.Diagnostics;

namespace WatchDog
{	
	public class DbWorker
	{
		string dbDir;
		public DbWorker (string executingDir)
		{
			// The database folder is the "Data" folder next to the executable's folder: for
			// executingDir "/root/app", GetParent gives "/root", so dbDir becomes "/root/Data".
			dbDir = System.IO.Directory.GetParent(executingDir).FullName + "/Data";
		}

		/// <summary>
		/// Проверяет существуют ли учетные данные. Проверяет объект Point и его поля Login и Password на наличие
		/// </summary>
		/// <returns><c>true</c> if login and password are present, <c>false</c> otherwise.</returns>
		public bool CredentialsExists()
		{
			string arguments = "Settings.sqlite \"SELECT Value FROM Settings WHERE Key = 'Point' \"";

			string json = null;

			string outString;
			Helper.SystemCommand("sqlite3", arguments, 
				workingDir: dbDir, 
				redirectOutput: true, 
				eventHandlerOutputData: (sender, args) => 
				{
					// Each non-empty output line overwrites json, so if the query returns several
					// rows, only the last one is parsed.
					if (!string.IsNullOrEmpty(args.Data))
						json = args.Data;
				}, 
				waitForExit: true, 
				response: out outString);

			Point point = null;

			if (!string.IsNullOrEmpty(json))
			{
                try
                {
					// Malformed JSON is swallowed and leaves point null, which sends control to
					// the reserve-copy check below.
					point = JsonConvert.DeserializeObject<Point>(json);
                }
                catch (Exception)
                {
                    
                }
			}

			if (point == null || string.IsNullOrEmpty(point.Login) || string.IsNullOrEmpty(point.Password))
			{
				Logs.Watchdog.Debug("В БД не вказано логіна чи пароля");
				// смотрим резервную копию

                try
                {
                    // This relative path resolves against the process's current directory, not
                    // dbDir. A missing file or invalid base64 throws, is logged, and yields false.
                    point = JsonConvert.DeserializeObject<Point>(Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText("ReserveCopies/Point"))));
                    if (point == null || string.IsNullOrEmpty(point.Login) || string.IsNullOrEmpty(point.Password))
                        return false;
                }
                catch (Exception e)
				{
					Logs.Watchdog.Error(e.ToString());
					return false;
				}
			}
            return true;
            
		}
	}
}
