/*
 * Tracks the bytes sent and received on the modem interface and stores them as rows in the SQLite
 * Traffics table, running the sqlite3 command-line tool once per query. NetworkType reads the
 * chosen interface type from a JSON file. Until it is called, _choosenType stays None, no
 * interface is matched and Save does nothing. On the first successful Save a session row is
 * inserted and its Id is fetched; later Save calls rewrite that row every sixth call. When the
 * counters drop, or Reset is called, _lastId returns to 0 and the next Save opens a new row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using Newtonsoft.Json;
using Terminal.Providers;
using Terminal.Service.Loging;

namespace WatchDog
{
    public class InternetTrafficAccounting
    {
        #region Константы
        /// <summary>
        /// Executable run for every query; DATABASE below is a relative path passed to it as the
        /// first argument.
        /// </summary>
        private const string SQLITE = "sqlite3";
        private const string DATABASE = "../Data/Settings.sqlite";
        #endregion

        #region Поля
        /// <summary>
        /// Cached interface name; null until Save resolves it and cleared again by Reset.
        /// </summary>
        private string _nameEthernet;
        /// <summary>
        /// Directory of the executing assembly, used to find ReserveCopies/NetworkSettings and as
        /// the working directory of the SELECT queries.
        /// </summary>
        private string _curentDir; 
        /// <summary>
        /// Counters from the previous reading, kept to detect when the interface counters fall
        /// back.
        /// </summary>
        private long _lastSent;
        private long _lastReceived;
        /// <summary>
        /// Counts Save calls after the session row exists and throttles the updates.
        /// </summary>
        private uint _tick;
        /// <summary>
        /// Set only by NetworkType; GetNameWorkInterface matches interfaces by it.
        /// </summary>
        private NetworkTypeInterface _choosenType;
        /// <summary>
        /// Id of the Traffics row for the current session; 0 means no row yet.
        /// </summary>
        private uint _lastId; 
        #endregion

        /// <summary>
        /// Конструктор
        /// </summary>
        public InternetTrafficAccounting()
        {
            // Наполняем _curentDir
            string[] pathWD = Assembly.GetExecutingAssembly().Location.Split('/');
            // Drops the last path segment, e.g. "/opt/app/WatchDog.exe" splits into "", "opt",
            // "app", "WatchDog.exe", and the first three join back to "/opt/app".
            _curentDir = String.Join("/", pathWD, 0, pathWD.Length - 1);

            Reset();
        } 

        /// <summary>
        /// Метод определяет тип сетевого интерфейса из настроек
        /// </summary>
        public NetworkTypeInterface NetworkType()
        {
            // Receives None when the file is missing, empty or unreadable.
            NetworkSettings network = ReadingNetworkSetings();
            _choosenType = network.Type;
            return network.Type;
        }

        /// <summary>
        /// Метод обновляем и записываем данные об израсходованном трафике
        /// </summary>
        public void Save()
        {
            try
            { 
                // Resolved lazily and cached; when no interface matches, this call returns and the
                // next Save tries again.
                if (String.IsNullOrEmpty(_nameEthernet))
                {
                    _nameEthernet = GetNameWorkInterface();

                    if (String.IsNullOrEmpty(_nameEthernet))
                        return;
                }

                // This call may itself clear _lastId when the counters dropped, so the branch
                // below opens a new row in the same Save.
                if (GetInformationFromEthernet(_nameEthernet, out long sent, out long received))
                {
                    if (_lastId == 0)
                    {
                        // Обнуляем тик
                        _tick = 0;

                        // Записываем в базу начало сессии                                
                        int resInsert = InsertSettingsTraffic(sent, received);

                        // A nonzero sqlite3 exit code leaves _lastId at 0, so the next Save
                        // attempts the insert again.
                        if (resInsert != 0)
                            Logs.Watchdog.Warning("Произошла ошибка при вставки записи в таблицу Traffics. Код {0}", resInsert);
                        else
                        {
                            Logs.Watchdog.Info("Вставлена запись в таблицу Traffics");

                            // Инициализируем _lastId данными записями
                            _lastId = GetLastId();
                            Logs.Watchdog.Info("Id последней записи {0}", _lastId);
                        }
                    }
                    else
                    {
                        // Увеличиваем сессию на один
                        _tick++;

                        // Тиканье до минуты
                        if ((_tick % 6) == 0)
                        {
                            // Обновляем запись 
                            int resUpdate = UpdateSettings(sent, received);

                            if (resUpdate != 0)
                                Logs.Watchdog.Warning("Произошла ошибка при обновлении последней записи");
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Logs.Watchdog.Warning(ex.ToString());
            }
        }

        /// <summary>
        /// Метод обнуляет значение индекса после дисконнекта
        /// </summary>
        public void Reset()
        {
            // The next Save re-resolves the interface and inserts a fresh row instead of updating
            // the old one.
            _lastId = 0;
            _nameEthernet = null;
        }

        /// <summary>
        /// Метод записываем входящий и исходящий трафик в таблицу Traffic
        /// </summary>
        /// <param name="sent">Потраченный трафик</param>
        /// <param name="received">Получиный трафик</param>
        /// <returns>result запроса</returns>
        private int InsertSettingsTraffic(long sent, long received)
        {
            // Local date; each update overwrites it, so the row carries the date of its last
            // write.
            var date = DateTime.Now.ToString("yyyy-MM-dd");

            // Received bytes go to Input and sent bytes to Output; the values are embedded
            // directly into the SQL text.
            string cmd = $" {DATABASE} \"insert into Traffics (Input, Output, Date) values({received}, {sent}, '{date}');\"";
            return Helper.SyscallSystem(SQLITE + cmd);
        }

        /// <summary>
        /// Метод обновляем таблицу Traffic
        /// </summary>
        /// <param name="sent">Потраченный трафик</param>
        /// <param name="received">Получиный трафик</param>
        /// <returns>result запроса</returns>
        private int UpdateSettings(long sent, long received)
        {
            var date = DateTime.Now.ToString("yyyy-MM-dd");

            // Targets the current session row through _lastId.
            string cmd = $" {DATABASE} \"update Traffics set Input = {received}, Output = {sent}, Date = '{date}' where Id = {_lastId}\"";
            return Helper.SyscallSystem(SQLITE + cmd);
        }

        /// <summary>
        /// Метод получает id последней записи
        /// </summary>
        /// <returns>id</returns>
        private string GetLastTraffics()
        {  
            // Stays empty when the query prints nothing, which GetLastId turns into 0.
            string result = string.Empty;
            try
            { 
                string[] pathWD = Assembly.GetExecutingAssembly().Location.Split('/');
                string currentDirectory = String.Join("/", pathWD, 0, pathWD.Length - 1);

                // The largest Id is taken as the row just inserted by InsertSettingsTraffic.
                string cmd = $" {DATABASE} \"SELECT Max(Id) FROM Traffics;\"";
                Helper.SystemCommand(SQLITE, cmd, currentDirectory, true, false, (sender, args) =>
                { 
                    // Called per output line; the last non-empty line wins.
                    if (!String.IsNullOrEmpty(args.Data))
                        result = args.Data;
                }, out string exit, true);
            }
            catch (Exception ex)
            {
                Logs.Watchdog.Warning(ex.ToString());
            }

            return result;
        }

        /// <summary>
        /// Метод определяет название используемого сетевого интерфейса
        /// </summary>
        /// <returns>Имя интрефейса</returns>
        private string GetNameWorkInterface()
        {
            string name = string.Empty;
            NetworkInterface[] Interfaces = NetworkInterface.GetAllNetworkInterfaces();

            NetworkInterface workInterface = null;

            // Only these two types map to an interface; for any other value workInterface stays
            // null and an empty name is returned.
            switch (_choosenType)
            {
                case NetworkTypeInterface.Gsm_CDMA_Modem:
                    workInterface = Interfaces.FirstOrDefault(x => x.Name == "ppp0");
                    break;
                case NetworkTypeInterface.HiLink:
                    // Takes the first name longer than 7 characters not starting with 'w':
                    // "enx001122334455" qualifies, while "wlan0" and "eth0" do not.
                    workInterface = Interfaces.FirstOrDefault(x => x.Name.Length > 7 && !x.Name.StartsWith("w")); // В линуксе интерфейс Enx00......
                    break;
                // В других типах интерфейсов мы не отслеживаем когда подключены
            }

            if (workInterface != null)
            {
                name = workInterface.Name;

                Logs.Watchdog.Debug("Определился " + name + " интерфейс");
            }
            else
            {
                // Types and names are listed in the same order, so they can be matched by position
                // in the log.
                IEnumerable<NetworkInterfaceType> list = Interfaces.Select(x => x.NetworkInterfaceType);
                List<string> listToString = new List<string>();

                foreach (NetworkInterfaceType item in list)
                    listToString.Add(item.ToString());

                IEnumerable<string> listNames = Interfaces.Select(x => x.Name);

                Logs.Watchdog.Info("Не определился интерфейс для пользовательского выбора " + _choosenType.ToString() + "\n" + 
                    "Интерфейсы в наличии: " + String.Join(" ", listToString.ToArray()) + " с именами соответственно: " + String.Join(" ", listNames));
            }

            return name;
        }

        /// <summary>
        /// Метод получает информацию об отправленных и принятых данных через интерфейс
        /// </summary>
        /// <param name="nameEthernet">Имя ethernet</param>
        /// <returns>массив с данными [Отправленно, Получено]</returns>
        public bool GetInformationFromEthernet(string nameEthernet, out long sent, out long received)
        {
            // Zeroed first so every failing return reports zeros.
            sent = received = 0;

            if (String.IsNullOrEmpty(nameEthernet)) return false;
            if (!NetworkInterface.GetIsNetworkAvailable()) return false;

            NetworkInterface[] Interfaces = NetworkInterface.GetAllNetworkInterfaces();
            NetworkInterface ethernetInterface = Interfaces.Where(x => x.Name == nameEthernet).FirstOrDefault();

            if (ethernetInterface == null                 
                ) return false;
                                   
            // IPv4 counters only; they are cumulative totals for the interface, not deltas since
            // the last call.
            sent = ethernetInterface.GetIPv4Statistics().BytesSent;
            received = ethernetInterface.GetIPv4Statistics().BytesReceived; 

            // A smaller combined total is treated as a counter restart. For example, last 5000 +
            // 3000 = 8000 and now 200 + 100 = 300, so the previous totals are written to the
            // current row and _lastId is cleared. The update's result is ignored, and this public
            // method thus writes to the database as a side effect.
            if (sent + received < _lastSent + _lastReceived)
            {
                int resUpdate = UpdateSettings(_lastSent, _lastReceived);// Запись сессию полностью
                _lastId = 0;
            }
            
            // Stored on every successful reading, so the next comparison is against this one.
            _lastSent = sent;
            _lastReceived = received;

            return true;
        }

        /// <summary>
        /// Метод получает данные из файла
        /// </summary>
        /// <returns></returns>
        private NetworkSettings ReadingNetworkSetings()
        { 
            NetworkSettings net = new NetworkSettings()
            {
                Type = NetworkTypeInterface.None
            };

            string json = null;

            try
            {
                if (File.Exists(_curentDir + "/ReserveCopies/NetworkSettings"))
                {
                    using (StreamReader sr = new StreamReader(_curentDir + "/ReserveCopies/NetworkSettings"))
                    {
                        json = sr.ReadToEnd();
                    }

                    if (!String.IsNullOrEmpty(json))
                    {
                        Logs.Watchdog.Info("Считали данные с ReserveCopies/NetworkSettings");

                        // A JSON object without Type leaves it at the enum default None.
                        net = JsonConvert.DeserializeObject<NetworkSettings>(json);
                    }
                }
            }
            catch (Exception ex)
            {
                Logs.Watchdog.Warning(ex.ToString());
            }

            return net;
        }

        /// <summary>
        /// Есть ли в базе table Traffics
        /// </summary>
        /// <returns>да/нет</returns>
        private bool IsHaveTableTraffics()
        {
            string table = "Traffics";
            string result = string.Empty;

            string cmd = $" {DATABASE} \"SELECT name FROM sqlite_master WHERE type='table' AND name='Traffics';\"";
            Helper.SystemCommand(SQLITE, cmd, _curentDir, true, false, (sender, args) =>
            {
                if (!String.IsNullOrEmpty(args.Data))
                    result = args.Data;
            }, out string exit, true);

            // True only when the query printed exactly "Traffics"; empty or other output gives
            // false.
            return table.Equals(result);
        }

        /// <summary>
        /// Метод получает id последней записи
        /// </summary>
        /// <returns>id</returns>
        private UInt32 GetLastId()
        {
            string s = GetLastTraffics();

            // Empty or non-numeric output gives 0, e.g. "" yields 0 and "42" yields 42; 0 makes
            // Save insert again.
            if (UInt32.TryParse(s, out uint id))
                return id;
            else
                return 0;
        }
    }

    /// <summary>
    /// Класс настроек
    /// </summary>
    public class NetworkSettings
    {
        public NetworkTypeInterface Type { get; set; }
    }

    public enum NetworkTypeInterface
    {
        None = 0,

        /// <summary>
        /// Модемы: МТС Cat Connect, MF190 U-Connect, С-ТЕЛ / LCT, U-SIGMA, morphone Coil
        /// </summary>
        Gsm_CDMA_Modem,

        /// <summary>
        /// (ETH0) - Ethernet канал для выхода в интернет
        /// </summary>
        Lan,

        /// <summary>
        /// Беспроводной интерфейс WiFi
        /// </summary>
        WiFi,

        PPPoE,

        /// <summary>
        /// Модем билайн
        /// </summary>
        HiLink
    }
}
