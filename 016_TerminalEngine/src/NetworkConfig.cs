/*
 * Builds and reads Linux pppd dial-up and PPPoE connection files under /etc/ppp, and wraps modem
 * discovery and balance queries. CreatePPP and CreatePPPoE each write a per-connection DNS file,
 * merge the login into chap-secrets and write the peer options file. The dial variant also writes
 * a chat script that the peer file's connect line points to. GetDataConnection, ParseConnection
 * and GetLastUsedPort read those files back by the exact line layout the writers produce, and
 * VerifyPort rewrites the port line in place. Modem state lives in the single shared instance, so
 * FindModem must run before GetBalance returns real values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Terminal.Entities;
using Terminal.Providers.Hardware.Modem;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
namespace Terminal.Engine
{
    public class NetworkConfig
    {
        // конструктор
        static NetworkConfig()
        {
            // Created once, when the class is first used; the private constructor keeps Instance
            // the only object, so every caller shares the modem array it holds.
            Instance = new NetworkConfig();
        }
        // закрытый конструктор
        private NetworkConfig() 
        {
        }
        public static NetworkConfig Instance { get; private set; }
        /// <summary>
        /// Сохранить настроии сети
        /// </summary>
        /// <param name="ns"> "объект с настройками сети"</param>
        public void SaveNetWorkSettings(NetworkSettings ns)
        {
            TotalStorage.Instance.SettingsData.Store(ns);
        }
        /// <summary>
        /// Set by FindModem and read by GetBalance; null means no search has run or the last one
        /// failed.
        /// </summary>
        private Modem[] _modems;
        /// <summary>Найти модем </summary>
        /// <param name="is2modems"> если на терминал установлено 2 модема true </param>
        public Modem[] FindModem(bool is2modems)
        {
            // Cleared first so that a failed search leaves null rather than the modems from an
            // earlier call.
            _modems = null;

            
            try
            {
                _modems = Modem.Find(is2modems);
            }
            catch (DriveNotFoundException)
            {
                // Only DriveNotFoundException is caught here; it is logged and the method then
                // returns null, while other exceptions reach the caller.
                Logs.Modem.Error("Модем не найден");
            }
            return _modems;
        }
        /// <summary>Опрашивает модем(ы) </summary>
        public string[] GetBalance()
        {
            if(_modems != null)
            {
                // One slot per modem found, filled in order; a modem whose query throws gets the
                // placeholder text instead, so one failing modem does not hide the other's
                // balance.
                string[] tmp = new string[_modems.Length];
                try
                {
                    tmp[0] = _modems[0].GetBalance();
                }
                catch (Exception)
                {
                    tmp[0] = "Не определено";
                }
                if(_modems.Length == 2)
                {
                    try
                    {
                        tmp[1] = _modems[1].GetBalance();
                    }catch
                        (Exception)
                    {
                        tmp[1] = "Не определено";
                    }
                }
                return tmp;
            }
            // Without a prior successful FindModem, two placeholder entries are returned, so
            // callers that expect up to two values still get an array.
            return new string[]{"Найдите модем","Найдите модем"};
        }
        /// <summary>
        /// Returns the first peer-file line that starts with /dev/tty, which is where CreatePPP
        /// puts the port when it is a tty path. It returns null if no such line exists and throws
        /// if the peer file is missing.
        /// </summary>
        public static string GetLastUsedPort(string nameConnection)
        {
            if (!File.Exists("/etc/ppp/peers/" + nameConnection))
            {
                throw new Exception(string.Format("Connection {0} does not exist", nameConnection));
            }
            string line;
            using(StreamReader peerConfigurationFile = new StreamReader("/etc/ppp/peers/" + nameConnection))
            {
                while ((line = peerConfigurationFile.ReadLine()) != null)
                {
                    if (line.StartsWith("/dev/tty"))
                        return line;
                }
            }
            return null;
        }

        //<summry>
        //Создание подключения
        //</summry>

        //<param name="nameConnection">имя соединения</param>
        //<param name="numberCalling">номер для дозвона</param>
        //<param name="login">логин</param>
        //<param name="password">пароль</param>
        //<param name="initString">инит строка</param>
        //<param name="port">порт</param>
        //<param name="baudRate">БОД</param>
        public static bool CreatePPP(string nameConnection, string numberCalling, string login, string password, string initString, string port, int baudRate)
        {
            // The name and the number are needed for the file names and the dial command; if
            // either is empty, false is returned before any file is touched.
            if (string.IsNullOrEmpty(nameConnection) || string.IsNullOrEmpty(numberCalling))
                return false;
            // The old peer file is removed first; if a later step throws, the connection is left
            // without a peer file and false is returned.
            File.Delete("/etc/ppp/peers/" + nameConnection);
            StreamWriter sw = null;
            try
            {
                // DNS and credentials are written before the chat script; a missing chap-secrets
                // file throws here, and the catch logs it and reports false.
                WriteResolve(nameConnection);
                WriteChapSecrets(login, password);

                // Chat script: each ABORT line makes chat stop on that modem response, and the
                // peer file refers to this script by name in its connect line.
                sw = new StreamWriter("/etc/ppp/" + nameConnection, false);
                sw.WriteLine("ABORT BUSY");
                sw.WriteLine("ABORT 'NO CARRIER'");
                sw.WriteLine("ABORT VOICE");
                sw.WriteLine("ABORT 'NO DIALTONE'");
                sw.WriteLine("ABORT 'NO DIAL TONE'");
                sw.WriteLine("ABORT 'NO ANSWER'");
                sw.WriteLine("ABORT DELAYED");
                sw.WriteLine();

                // An empty init string falls back to a default AT sequence. Either way the line
                // has the form '' 'string', which ParseConnection relies on when it strips four
                // leading characters and one trailing character.
                if (string.IsNullOrEmpty(initString))
                    sw.WriteLine("'' 'ATQ0 V1 E1 S0=0 &C1 &D2 +FCLASS=0'");
                else
                  sw.WriteLine("'' '" + initString + "'");

                // For the number 123 this writes 'OK-AT-OK' "ATDT123"; ParseConnection skips the
                // sixteen-character prefix before the digits to read the number back.
                sw.WriteLine("'OK-AT-OK' " + "\"ATDT" + numberCalling + "\"");
                sw.WriteLine("CONNECT \\d\\c");
                // Disposed and set to null before the next writer opens, so the finally block
                // disposes only a writer that is still open.
                sw.Dispose();
                sw = null;

                sw = new StreamWriter("/etc/ppp/peers/" + nameConnection, false);
                sw.WriteLine("# This optionfile was generated by pppconfig 2.3.18. ");
                sw.WriteLine("#");
                sw.WriteLine("#");
                sw.WriteLine("hide-password ");
                sw.WriteLine("noauth");
                sw.WriteLine("connect \"/usr/sbin/chat -v -f /etc/ppp/" + nameConnection + "\"");
                sw.WriteLine("debug");
                // Port and baud rate go on the two lines right after debug. VerifyPort replaces
                // the line that follows debug, and GetDataConnection reads the numeric line as the
                // baud rate.
                sw.WriteLine(port);
                sw.WriteLine(baudRate);
                sw.WriteLine("defaultroute");
                // replacedefaultroute is enabled only when the configured OS string contains
                // ubuntu, ignoring case; otherwise it is written commented out.
                if (ApplicationConfig.Instance.OS.ToLower().Contains("ubuntu"))
                    sw.WriteLine("replacedefaultroute");
                else
                    sw.WriteLine("#replacedefaultroute");
                sw.WriteLine("noipdefault");
                sw.WriteLine("user \"" + login + "\"");
                sw.WriteLine("ipparam " + nameConnection);
                ushort result;
                // The MTU is written only when it is set and parses as a ushort: 1400 gives "mtu
                // 1400", while 1500x or 70000 are skipped.
                if(!string.IsNullOrEmpty(ApplicationConfig.Instance.NetworkSettings.Mtu))
                    if( ushort.TryParse( ApplicationConfig.Instance.NetworkSettings.Mtu, out result))
                        sw.WriteLine("mtu " + ApplicationConfig.Instance.NetworkSettings.Mtu);
                // Returning inside try still runs finally, which disposes the peer-file writer and
                // flushes its content.
                return true;
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
                return false;
            }

            finally
            {
                if (sw != null)
                    sw.Dispose();
            }
        }
        //<summry>
        //Создание подключения
        //</summry>
        //<param name="nameConnection">имя соединения</param>
        //<param name="login">логин</param>
        //<param name="password">пароль</param>
        //<param name="networkInterface">сетевой интерфейс</param>
        public static bool CreatePPPoE(string nameConnection, string login, string password, string networkInterface)
        {
            // PPPoE needs no dial number or chat script, so only the name and the network
            // interface passed to the rp-pppoe plugin are required.
            if (string.IsNullOrEmpty(nameConnection) || string.IsNullOrEmpty(networkInterface))
                return false;
            File.Delete("/etc/ppp/peers/" + nameConnection);
            StreamWriter sw = null;
            try
            {
                WriteResolve(nameConnection);
                WriteChapSecrets(login, password);

                // Unlike CreatePPP, this writes no port, baud or debug line; persist keeps pppd
                // redialing and usepeerdns takes DNS from the peer.
                sw = new StreamWriter("/etc/ppp/peers/" + nameConnection, false);
                sw.WriteLine("#file used by setpppoe");
                sw.WriteLine("noipdefault");
                sw.WriteLine("defaultroute");
                sw.WriteLine("hide-password ");
                sw.WriteLine("noauth");
                sw.WriteLine("persist");
                sw.WriteLine("plugin rp-pppoe.so " + networkInterface);
                sw.WriteLine("usepeerdns");
                sw.WriteLine("user \"" + login + "\"");
                return true;
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
                return false;
            }

            finally
            {
                if(sw!= null)
                sw.Dispose();
            }
        }
        /// <summary>
        /// Overwrites the per-connection resolv file with two fixed nameserver lines, creating the
        /// directory on first use.
        /// </summary>
        private static void WriteResolve(string nameConnection)
        {
            if (!Directory.Exists("/etc/ppp/resolv"))
            {
                Directory.CreateDirectory("/etc/ppp/resolv");
            }
            using (StreamWriter sw = new StreamWriter("/etc/ppp/resolv/" + nameConnection, false))
            {
                sw.WriteLine("# resolv.conf created by pppconfig for gprs");
                sw.WriteLine("nameserver 8.8.8.8");
                sw.WriteLine("nameserver 8.8.4.4");
            }
        }
        /// <summary>
        /// Skipped entirely when the login or the password is empty, so such connections keep
        /// whatever chap-secrets already holds.
        /// </summary>
        private static void WriteChapSecrets(string login, string password)
        {
            if (!string.IsNullOrEmpty(login) && !string.IsNullOrEmpty(password))
            {
                string tmp = null;
                using (StreamReader sm = new StreamReader("/etc/ppp/chap-secrets"))
                {
                    tmp = sm.ReadToEnd();
                }
                // An existing identical entry is not added again; older entries for the same
                // login are replaced, and a missing file throws, which the callers log and report
                // as false.
                if (string.IsNullOrEmpty(tmp) || !tmp.Contains("\"" + login + "\" * \"" + password + "\""))
                {
                    using (StreamWriter sw = new StreamWriter("/etc/ppp/chap-secrets", false))
                    {
                        // If the file holds "u1" * "old" and the call is for u1 with the password
                        // new, that line is dropped and "u1" * "new" is appended. TrimEnd removes
                        // carriage returns, so lines are written back without them.
                        if (tmp.Length > 0)
                            foreach (string l in tmp.TrimEnd('\n').Split('\n'))
                                if (!l.StartsWith("\"" + login + "\" * \""))
                                    sw.WriteLine(l.TrimEnd('\r'));
                        sw.WriteLine("\"" + login + "\" * \"" + password + "\"");
                    }
                }
            }
        }
        /// <summary>
        /// Removes the peer, resolv and chat-script files for the name if they exist; the
        /// chap-secrets entry is left as it is.
        /// </summary>
        public static void Delete(string connection)
        {
            if (File.Exists("/etc/ppp/peers/" + connection))
                File.Delete("/etc/ppp/peers/" + connection);
            if (File.Exists("/etc/ppp/resolv/" + connection))
                File.Delete("/etc/ppp/resolv/" + connection);
            if (File.Exists("/etc/ppp/" + connection))
                File.Delete("/etc/ppp/" + connection);
        }
        /// <summary>
        /// Проверка порта pppd и установка нового значения
        /// </summary>
        public static void VerifyPort(string port, string connectionName)
        {
            // Holds the peer-file lines so the file can be rewritten after the reader is closed.
            Queue<string> row = new Queue<string>();
            string write = "";
            try
            {
                if(connectionName == null)  
                return;
                write = connectionName;
            }
            catch (Exception)
            {
                return;
            }

            if (write == null || !File.Exists("/etc/ppp/peers/" + write))
            {
                return;
            }
            using (StreamReader sr = new StreamReader("/etc/ppp/peers/" + write))
            {
                string line = "";
                while ((line = sr.ReadLine()) != null)
                {
                    // Any line containing the port text counts as already set, and the file is
                    // left unchanged.
                    if (line.Contains(port))
                    {
                        return;
                    }
                    row.Enqueue(line);
                }
            }
            using (StreamWriter sw = new StreamWriter("/etc/ppp/peers/" + write, false))
            {
                string l = "";
                while (row.Count > 0)
                {
                    l = row.Dequeue();
                    sw.WriteLine(l);
                    // The line after debug is dropped and the given port is written in its place,
                    // matching the CreatePPP layout; all other lines are copied unchanged.
                    if (l == "debug")
                    {
                        sw.WriteLine(port);
                        row.Dequeue();
                    }
                }
            }
        }
        /// <summary>
        /// Fills five slots: 0 login, 1 password, 2 init string, 3 dial number, 4 baud rate; slots
        /// not found stay empty. A dial connection without a chat script returns null, and PPPoE
        /// skips the chat script and the baud rate.
        /// </summary>
        public static string[] GetDataConnection(string nameConnection, bool isPPPoE)
        {
            string[] dataConnection = new string[5] { "", "", "", "", "" };
            if (!File.Exists("/etc/ppp/" + nameConnection) && !isPPPoE)
                return null;
            if (!isPPPoE)
                ParseConnection(dataConnection, nameConnection);

            string line;
            StreamReader sr = new StreamReader("/etc/ppp/peers/" + nameConnection, false);
            while (true)
            {
                line = sr.ReadLine();
                if (line == null)
                {
                    sr.Close();
                    break;
                }
                // The first line containing user yields the login once quotes are removed, so user
                // "u1" gives u1. The password then comes from the first chap-secrets line
                // containing that login, and reading stops.
                if (line.Contains("user"))
                {
                    line = line.Replace("\"", "");
                    string[] tmp = line.Split(' ');
                    if (tmp.Length > 1 && tmp[1].Length > 0)
                    {
                        dataConnection[0] = tmp[1];
                        sr.Close();
                        sr = new StreamReader("/etc/ppp/chap-secrets");
                        while (true)
                        {
                            line = sr.ReadLine();
                            if (line == null)
                            {
                                sr.Close();
                                break;
                            }
                            if (line.Contains(dataConnection[0]))
                            {
                                // Removing quotes and spaces turns "u1" * "pw" into u1*pw, so the
                                // part after * is the password.
                                line = line.Replace("\"", "");
                                line = line.Replace(" ", "");
                                tmp = line.Split('*');
                                if (tmp.Length > 1)
                                {
                                    dataConnection[1] = tmp[1];
                                    sr.Close();
                                    break;
                                }
                            }
                        }
                        break;
                    }
                }
                // проверка порта
                string iTry = line.Trim();
                int i;
                if(!isPPPoE && int.TryParse(iTry, out i))
                    dataConnection[4] = iTry;
            }
            return dataConnection;
        }
        private static void ParseConnection(string[] data, string nameConnection)
        {
            using (StreamReader sr = new StreamReader("/etc/ppp/" + nameConnection))
            {
                string line = "";
                while ((line = sr.ReadLine()) != null)
                {
                    // A line containing ATZ, AT+ or ATQ is taken as the init line: '' 'ATQ0 V1'
                    // becomes ATQ0 V1 once the four leading characters and the closing quote are
                    // dropped.
                    if (!(!line.Contains("ATZ") && !line.Contains("AT+")) || line.Contains("ATQ"))
                    {
                        data[2] = line.Substring(4);
                        data[2] = data[2].Substring(0, data[2].Length - 1);
                    }
                    else if (line.Contains("'OK-AT-OK'") && line.Length > 17)
                    {
                        // The prefix 'OK-AT-OK' "ATDT is sixteen characters, so 'OK-AT-OK'
                        // "ATDT123" keeps 123" here and the next step drops the quote; the length
                        // check requires at least one digit.
                        data[3] = line.Substring(16);
                        data[3] = data[3].Substring(0, data[3].Length - 1);
                    }
                }
            }

        }
        public static string[] GetConnections()
        {
            // Returns the full paths of the peer files, not bare connection names.
            return Directory.GetFiles("/etc/ppp/peers/");
        }


    }
    }
