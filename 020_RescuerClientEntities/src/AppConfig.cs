/*
 * Holds the client's shared static configuration, filled once by the static constructor and then
 * completed by Init. The constructor finds the working and data directories from the assembly
 * location. It reads the Point from a local SQLite database or a reserve copy, and reads network
 * and other settings from JSON reserve copies. For the Working server it gathers connection-plan
 * URLs from an encrypted reserve copy and a hidden file. Init must then be awaited: it downloads
 * and decrypts a connection plan from those URLs to set Domain, HostDomain, UdpPort and
 * UrlForCheckNet, and only then applies the configured MTU to the network interfaces.
 */
using Mono.Unix.Native;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.Providers.Security;
using Terminal.Service.Logging;

namespace Rescuer.Client.Entities
{
    public class AppConfig
    {
        /// <summary>
        /// Sibling "Data" folder of the working directory's parent; every sqlite3 query in this
        /// class runs with it as the working directory.
        /// </summary>
        static readonly string _dbDir;
        static readonly string _workingDir;

        internal static Point Point { get; private set; }
        internal static string Domain { get; set; }
        internal static string HostDomain { get; set; }
        internal static int UdpPort { get; set; }
        internal static string FilesPort { get; set; }
        internal static NetworkSettings NetworkSettings { get; private set; }
        internal static OtherSettings OtherSettings { get; private set; }
        /// <summary>
        /// Candidate plan URLs, tried in list order by LoadConfigUrl; empty and duplicate entries
        /// are filtered out before adding, and the capacity of 3 is only an initial size.
        /// </summary>
        internal static List<string> ConnectionPlanUrls { get; private set; } = new List<string>(3);
        internal static bool IsDellMb { get; private set; }
        internal static string UrlForCheckNet { get; private set; }

        /// <summary>
        /// An exception at any step skips all later steps, so OtherSettings and the motherboard
        /// flag can stay unset; NetworkSettings is the one value the catch block restores.
        /// </summary>
        static AppConfig()
        {
            try
            {
                // Dropping the last '/'-separated segment leaves the assembly's folder, e.g.
                // "/opt/app/bin/x.dll" gives "/opt/app/bin" and _dbDir becomes "/opt/app/Data".
                string[] parts = Assembly.GetExecutingAssembly().Location.Split('/');
                _workingDir = string.Join("/", parts, 0, parts.Length - 1);
                _dbDir = Directory.GetParent(_workingDir).FullName + "/Data";
                Point = ReadPointId();
                NetworkSettings = ReadSettingsFromReserveCopies<NetworkSettings>();

                // If the reserve copy is missing, NetworkSettings is null here and this line
                // throws; the catch below then installs a None network type.
                if (NetworkSettings.UsedServer == ServerInterface.Working)
                {
                    WrapperIpEncrypted wrapper = ReadSettingsFromReserveCopies<WrapperIpEncrypted>();
                    if (wrapper != null)
                    {
                        // The custom binder limits which types the BinaryFormatter may create
                        // while reading the stored address dictionary.
                        BinaryFormatter formatter = new BinaryFormatter { Binder = new AddressesBinder() };

                        try
                        {
                            byte[] bytes = Convert.FromBase64String(wrapper.Body);
                            Dictionary<string, IP_address> addresses;
                            // Body is Base64 of a binary-serialized dictionary; any failure here
                            // is only logged, so the hidden-file step below still runs.
                            using (MemoryStream stream = new MemoryStream(bytes)) addresses = (Dictionary<string, IP_address>)formatter.Deserialize(stream);

                            if (addresses != null)
                            {
                                // Get the list of ConnectionPlans URLs
                                IEnumerable<string> URLs = addresses.Where(x => x.Key.StartsWith("ConnectionPlan", StringComparison.Ordinal)).Select(x => x.Value.Domain);

                                foreach (string url in URLs)
                                {
                                    if (!string.IsNullOrEmpty(url) && !ConnectionPlanUrls.Contains(url))
                                    {
                                        ConnectionPlanUrls.Add(url);
                                        if (Environment.UserName != "root") Logs.Debug("Added URL from DB: " + url);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logs.Warning(e.ToString());
                        }
                    }

                    // Get from the hidden file
                    if (File.Exists("/usr/share/bison/.ips2"))
                    {
                        // The whole file text, untrimmed, is taken as a single URL.
                        string url = File.ReadAllText("/usr/share/bison/.ips2");
                        if (!string.IsNullOrEmpty(url) && !ConnectionPlanUrls.Contains(url))
                        {
                            ConnectionPlanUrls.Add(url);
                            if (Environment.UserName != "root") Logs.Debug("Added URL from DB: " + url);
                        }
                    }
                }
                else ConnectionPlanUrls.Add("https://config.example/connection-plan-test.json");

                // OtherSettings may be null if its reserve copy is missing or unreadable.
                OtherSettings = ReadSettingsFromReserveCopies<OtherSettings>();
                IsDellMb = IsMotherBoardSpecifyDellModel();
                // Stays empty unless the debug branch of LoadConfigUrl sets ":5001".
                FilesPort = string.Empty;
            }
            catch (Exception e)
            {
                Logs.Error(e.ToString());
                // Guarantees callers such as SetMtu a non-null NetworkSettings even when loading
                // failed.
                if (NetworkSettings == null) NetworkSettings = new NetworkSettings { Type = NetworkTypeInterface.None };
            }
        }

        /// <summary>
        /// Order matters: LoadConfigUrl returns only after a plan is decoded or the debug branch
        /// runs, so SetMtu always follows address resolution.
        /// </summary>
        internal static async Task Init()
        {
            await LoadConfigUrl();
            SetMtu();
        }

        /// <summary>
        /// Reads "&lt;working dir&gt;/ReserveCopies/&lt;type name&gt;" as plain JSON; a missing,
        /// empty or unreadable file gives default(T), which is null for classes, and exceptions are
        /// logged rather than thrown.
        /// </summary>
        static T ReadSettingsFromReserveCopies<T>()
        {
            T theObject = default(T);
            string typeName = typeof(T).Name;
            string content = null;

            try
            {
                if (File.Exists(_workingDir + "/ReserveCopies/" + typeName))
                {
                    using (StreamReader reader = new StreamReader(_workingDir + "/ReserveCopies/" + typeName)) content = reader.ReadToEnd();

                    if (!string.IsNullOrEmpty(content))
                    {
                        Logs.Info("Read data from ReserveCopies/" + typeName);
                        theObject = JsonConvert.DeserializeObject<T>(content);
                    }
                }
            }
            catch (JsonReaderException e)
            {
                Logs.Warning(e + Environment.NewLine + content);
            }
            catch (Exception e)
            {
                Logs.Warning(e.ToString());
            }
            
            return theObject;
        }

        public static Point ReadPointId()
        {
            string dbCmdArgs = "Settings.sqlite \"SELECT Value FROM Settings WHERE Key = 'Point' \"";
            string json = null;
            // Each non-empty output line overwrites json, so the last such line is the one parsed.
            Utils.SystemCommand("sqlite3", dbCmdArgs, _dbDir, true, false, (_, args) =>
            {
                if (!string.IsNullOrEmpty(args.Data)) json = args.Data;
            }, out _, true);

            // Try to get data from the DB
            Point point = null;

            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    point = JsonConvert.DeserializeObject<Point>(json);
                }
                catch (JsonReaderException e)
                {
                    Logs.Warning(e + Environment.NewLine + json);
                }
                catch (Exception e)
                {
                    Logs.Error(e.Message);
                }
            }

            // Try to get data from the reserve copy
            if ((point == null || point.Id == 0) && File.Exists(_workingDir + "/ReserveCopies/Point"))
            {
                try
                {
                    // Unlike the other reserve copies, this file holds Base64 of UTF-8 JSON.
                    json = Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(_workingDir + "/ReserveCopies/Point")));
                    point = JsonConvert.DeserializeObject<Point>(json);
                }
                catch (JsonReaderException e)
                {
                    Logs.Warning(e + Environment.NewLine + json);
                }
                catch (Exception e)
                {
                    Logs.Error(e.ToString());
                }
            }

            if (point == null) point = new Point();
            // A Point is always returned; an Id still 0 after both sources is replaced by the
            // fixed value 4003.
            if (point.Id == 0) point.Id = 4003U;
            return point;
        }

        public static bool IsMotherBoardSpecifyDellModel()
        {
            string dbCmdArgs = "Settings.sqlite \"SELECT Count(*) FROM Hardwareinfo WHERE Type = 7 AND Model = '0WR7PY' limit 1\"";
            bool exists = false;

            Utils.SystemCommand("sqlite3", dbCmdArgs, _dbDir, true, false, (_, args) =>
            {
                // True only when sqlite3 prints a count that parses as an integer and is not "0",
                // e.g. "1" gives true, while "0" or an error message gives false.
                if (!string.IsNullOrEmpty(args.Data) && args.Data != "0" && int.TryParse(args.Data, out int _)) exists = true;
            }, out _, true);

            return exists;
        }

        /// <summary>
        /// Loops until a plan is decoded, the debug branch runs or a ThreadAbortException arrives;
        /// any other failure waits 5 s and retries the whole URL list.
        /// </summary>
        static async Task LoadConfigUrl()
        {
            while (true)
            {
                try
                {
                    // Falls back to a fixed plan URL only when neither the reserve copy nor the
                    // hidden file supplied one.
                    if (!ConnectionPlanUrls.Any()) ConnectionPlanUrls.Add("https://config.example/connection-plan.json");

                    foreach (string url in ConnectionPlanUrls)
                    {
                        string decrypted = null;

                        try
                        {
                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                            request.UserAgent = "TerminalClient/3.0";
                            request.Method = "GET";
                            request.ProtocolVersion = HttpVersion.Version10;
                            request.Timeout = 30_000;
                            request.ContentType = "application/json";
                            request.Credentials = CredentialCache.DefaultCredentials;
                            request.Headers.Add("Accept-Charset", @"windows-1251,utf-8;q=0.7,*;q=0.7");
                            request.KeepAlive = false;

                            // Getting response (Response.Close is not implemented method for Silverlight, so there is dispose using)
                            WebResponse response = request.GetResponse();
                            StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                            string encrypted = await reader.ReadToEndAsync();
                            reader.Dispose();
                            response.Dispose();
                            Logs.Info("Receive response: has gotten addresses");
                            // A usable response has at least two space-separated parts, passed as
                            // the first and second arguments to AES.Decrypt; extra parts are
                            // ignored, and a single part is logged, followed by a 5 s wait and the
                            // next URL.
                            string[] parts = encrypted.Split(' ');

                            if (parts.Length > 1)
                            {
                                // AES is a shared static, so its key is set just before each
                                // decrypt.
                                AES.Key = "PLACEHOLDER_KEY!";
                                decrypted = AES.Decrypt(parts[0], parts[1]);
                                // The plan must contain the keys "ResquerServer", "ResquerHost"
                                // and "CheckNetwork"; a missing key throws, is logged, and the
                                // next URL is tried after 5 s.
                                Dictionary<string, IP_address> dictionary = JsonConvert.DeserializeObject<Dictionary<string, IP_address>>(decrypted);
                                Domain = dictionary["ResquerServer"].Domain;
                                HostDomain = dictionary["ResquerHost"].Domain;
                                UdpPort = dictionary["ResquerServer"].Port;
                                UrlForCheckNet = dictionary["CheckNetwork"].Domain;
                                return;
                            }

                            if (Environment.UserName != "root") Logs.Debug("For URL " + url + " it was gotten responce: " + encrypted);
                            await Task.Delay(5000);
                        }
                        catch (JsonReaderException e)
                        {
                            // Malformed decrypted JSON moves straight to the next URL without a
                            // delay.
                            Logs.Warning(e + Environment.NewLine + decrypted);
                        }
                        catch (Exception e)
                        {
                            Logs.Warning(e.ToString());
                            await Task.Delay(5000);
                        }

                        decrypted = null;
                    }

                    // Reached after every URL failed; only the user named exactly "no root" takes
                    // these values from the app config and stops, while any other user retries the
                    // list.
                    if (Environment.UserName == "no root")
                    {
                        // No root means use debug mode
                        // Thus we need to use ConfigurationManager for the setting. Also has the same using in the application. Anyway it should not be empty.
                        string udpDebugMode = ConfigurationManager.AppSettings["udp_debug_mode"];
                        string domain = string.Empty;
                        int port = 0;

                        // Any other udp_debug_mode leaves an empty domain and port 0; a missing or
                        // non-numeric port value makes int.Parse throw into the outer catch.
                        if (udpDebugMode == "win")
                        {
                            domain = ConfigurationManager.AppSettings["ip_debug_udp_win"];
                            port = int.Parse(ConfigurationManager.AppSettings["port_debug_udp_win"]);
                        }
                        else if (udpDebugMode == "wsl")
                        {
                            domain = ConfigurationManager.AppSettings["ip_debug_udp_wsl"];
                            port = int.Parse(ConfigurationManager.AppSettings["port_debug_udp_wsl"]);
                        }

                        UrlForCheckNet = "https://ping.example/";
                        Domain = domain;
                        // Domain holds the bare host while HostDomain gets the https scheme.
                        HostDomain = "https://" + domain;
                        UdpPort = port;
                        FilesPort = ":5001";
                        break;
                    }
                }
                catch (ThreadAbortException)
                {
                    // Ends the loop with the plan values left unset.
                    break;
                }
                catch (Exception e)
                {
                    Logs.Warning("Connection Plan downloading is failed: " + e);
                    // Blocks the calling thread for 5 s before the list is retried.
                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Runs only when Mtu parses as a ushort (0 to 65535). Interface names come from ifconfig
        /// header lines, which start without two spaces and contain ':', e.g. "eth0: flags=..."
        /// gives "eth0". Loopback and ppp0 are skipped, then "ifconfig &lt;name&gt; mtu
        /// &lt;Mtu&gt;" runs for each interface in turn, and its exit code is only logged.
        /// </summary>
        static void SetMtu()
        {
            if (!string.IsNullOrEmpty(NetworkSettings.Mtu) && ushort.TryParse(NetworkSettings.Mtu, out _))
            {
                List<string> ifs = new List<string>();
                
                Utils.SystemCommand("ifconfig", null, null, true, false,
                    (sender, e) =>
                    {
                        if (!string.IsNullOrEmpty(e.Data) && !e.Data.StartsWith("  ", StringComparison.Ordinal) && !e.Data.StartsWith("lo:", StringComparison.Ordinal) && !e.Data.StartsWith("ppp0:", StringComparison.Ordinal) && e.Data.Contains(":"))
                        {
                            ifs.Add(e.Data.Split(':')[0]);
                        }
                    }, out _, true);

                foreach (string i in ifs)
                {
                    Process process = Process.Start("ifconfig", i + " mtu " + NetworkSettings.Mtu);
                    process.WaitForExit();

                    if (process.ExitCode == 0)
                        Logs.Info("Changed MTU (" + NetworkSettings.Mtu + ") for interface " + i);
                    else
                        Logs.Info("Did not changed MTU (" + NetworkSettings.Mtu + ") for interface " + i);
                }
            }
        }

        /// <summary>
        /// Allow-list binder: a type the rules below reject aborts deserialization with a
        /// SerializationException.
        /// </summary>
        sealed class AddressesBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // An assembly-qualified name that cannot be resolved yields null, which IsAllowed
                // rejects.
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (!IsAllowed(type)) throw new SerializationException("Unexpected type " + typeName);
                return type;
            }

            static bool IsAllowed(Type type)
            {
                if (type == null) return false;
                // Arrays are judged by their element type. Generic types must come from the core
                // library's System.Collections.Generic with every type argument allowed, so
                // Dictionary<string, IP_address> passes.
                if (type.IsArray) return IsAllowed(type.GetElementType());
                if (type.IsGenericType)
                    return type.Assembly == typeof(object).Assembly && type.Namespace == "System.Collections.Generic" && type.GetGenericArguments().All(IsAllowed);

                // Non-generic types pass if they are primitives, enums, string, DateTime, decimal,
                // Guid or TimeSpan, or if they come from IP_address's assembly.
                return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal)
                    || type == typeof(Guid) || type == typeof(TimeSpan) || type.Assembly == typeof(IP_address).Assembly;
            }
        }
    }
}
