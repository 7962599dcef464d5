/*
 * Talks to an update server over HTTP: it posts JSON uploads and downloads updates and single
 * files, signing each request with an HMAC of the text after the domain, sent in a "sign" header.
 * Each download first asks CheckFile, a HEAD request, for the server's file name and full size. It
 * then makes a GET that either streams a plain file to disk, resuming a leftover through a Range
 * header, or buffers a whole Base64 body and decodes it. A finished file is checked against the
 * MD5 in the md5-hash header. Progress goes out through the static CommonDownloadProcess ("start",
 * "pos", "done") and through a once-a-minute LoadProcessOnChanged message. DownloadUpdating
 * reports failures in its returned tuple, while DownloadFile throws them.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using Terminal.Entities;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Providers.Network
{
    public class ServiceServer
    {
        private const string USER_AGENT = "";

        /// <summary>
        /// Single shared object, created once by the static constructor; the private constructor
        /// stops other code from making more.
        /// </summary>
        public static ServiceServer Instance { get; }
        static ServiceServer() { Instance = new ServiceServer(); }
        private ServiceServer() { }

        /// <summary>
        /// Raised every 60 s by a running plain download's timer, with the bytes written so far
        /// against the full size that CheckFile reported.
        /// </summary>
        public event Action<string> LoadProcessOnChanged;
        
        
        /// <summary>
        /// Posts json to the path chosen by dataType and returns the server's Response. Network and
        /// HTTP failures are caught and come back as an Error Response, never as an exception.
        /// </summary>
        public Response SendDataToServer(string json, UploadDataType dataType)
        {
            string chanal;
            switch (dataType)
            {
                case UploadDataType.Logs:
                    chanal = "/prepare/logs"; break;
                case UploadDataType.Clicks:
                    chanal = "/prepare/clicks"; break;
                case UploadDataType.File:
                    chanal = "/prepare/file"; break;
                // Any other type posts to the bare domain.
                default:
                    chanal = ""; break;
            }
            Logs.Updater.Info($"Вивантажуємо дані на сервер типу {dataType}");
            var http = (HttpWebRequest)WebRequest.Create(ApplicationConfig.Instance.IP["HttpUpdater"].Domain + chanal);
            http.ContentType = "application/json";
            http.Method = "POST";
            http.UserAgent = USER_AGENT;
            // The signature covers only the path, not the JSON body.
            http.Headers["sign"] = EnCrypt(chanal);

            try
            {
                // The writer must be closed, which completes the body, before GetResponse sends
                // the request.
                using (StreamWriter requestWriter = new StreamWriter(http.GetRequestStream()))
                {
                    requestWriter.Write(json);
                }

                // GetResponse throws WebException for 4xx and 5xx statuses, so such replies
                // normally end in the catch below, with the exception message as Value.
                using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        Logs.Updater.Info($"Вивантаження неуспішне, помилка сервера 404");
                        return new Response
                        {
                            Type = ResponseType.Error,
                            Value = "Помилка на сервері 404 (Not found)"
                        };
                    }
                    // Tests the first digit of the status code, so 200 and 204 both pass on to
                    // read the body.
                    if (((int)response.StatusCode).ToString().StartsWith("2") == false)
                    {
                        Logs.Updater.Info($"Вивантаження неуспішне, помилка сервера {(int)response.StatusCode}");
                        return new Response
                        {
                            Type = ResponseType.Error,
                            Value = "Помилка на сервері 404"
                        };
                    }
                    using (StreamReader responseStream = new StreamReader(response.GetResponseStream()))
                    {
                        json = responseStream.ReadToEnd();
                        // The reply body must be JSON in the Response shape; its Type is returned
                        // exactly as the server set it.
                        Response _response = JsonConvert.DeserializeObject<Response>(json);
                        Logs.Updater.Info($"Вивантаження завершене. Статус {_response.Type}");
                        return _response;
                    }
                }
             }
             catch (Exception ex)
             {
                Logs.AppError.Warning(ex.ToString());
                return new Response
                {
                    Type = ResponseType.Error,
                    Value = ex.Message
                };
            }
        }

        /// <summary>
        /// Static, so it is shared by every download. Stage "start" carries the expected size,
        /// "pos" the bytes on disk and "done" zeros, and each size is divided by 1000: 250000 bytes
        /// are reported as 250. The two middle integers are always 0 here.
        /// </summary>
        public static event Action<string, int, int, int> CommonDownloadProcess; 
        /// <summary>
        /// Downloads the newest file of repo after currentVersion into destDirectory. It returns
        /// (file name, percent) when it finishes a pass, (reason, -1) when the file is absent,
        /// oversized or fails its hash, and (message, bytes loaded) when an exception stops it. A
        /// partial plain file stays on disk for the next call to resume.
        /// </summary>
        public (string, long) DownloadUpdating(string destDirectory, string repo, string currentVersion, bool asBase64)
        {
            var request = asBase64 ? "/updater/new-version-base64" : "/updater/new-version";
            // This one query string is used in both the URL and the signed text, so the two always
            // match.
            var query = new StringBuilder(100).Append("?repository=").Append(repo).Append("&current_version=").Append(currentVersion).ToString();
            // The HEAD size is the full file size. Every later completeness check compares against
            // it, not against the GET's Content-Length.
            var (fileName, fileLength) = CheckFile(request, query);
            if (fileLength == -1) return (fileName, fileLength);
            
            Logs.Updater.Info($"Завантажуємо оновлення {fileName} з сервера оновлення");
            var http = (HttpWebRequest)WebRequest.Create(ApplicationConfig.Instance.IP["HttpUpdater"].Domain + request + query);
            http.Method = "GET";
            http.UserAgent = USER_AGENT;
            http.Headers["sign"] = EnCrypt(request + query);
            long fileLoaded = 0;

            // A leftover plain file whose size differs from the full size is resumed. One already
            // at full size is deleted and fetched again, and a Base64 download never resumes.
            // Example: 40000 of 100000 bytes on disk sends Range 40000- and appends.
            if (File.Exists(destDirectory + Path.DirectorySeparatorChar + fileName))
            {
                if (asBase64 == false)
                {
                    var fileSize = new FileInfo(destDirectory + Path.DirectorySeparatorChar + fileName).Length;
                    if (fileSize == fileLength)
                    {
                        File.Delete(destDirectory + Path.DirectorySeparatorChar + fileName);
                    }
                    else
                    {
                        Logs.Updater.Info($"Вже є недозавантажений файл {fileName}. Буде його дозавантаження");
                        fileLoaded = fileSize;
                        http.AddRange(fileLoaded);
                    }
                }
                else
                    File.Delete(destDirectory + Path.DirectorySeparatorChar + fileName);
            }
            var downloading = false;
            // The 60-second timer drives LoadProcessOnChanged only during a plain download;
            // finally stops it.
            var poseTimer = new Timer(60000);

            try
            {
                using (var response = (HttpWebResponse)http.GetResponse())
                {
                    // A 204 or 404 reply ends with -1 and the reason. A 404 normally surfaces as a
                    // WebException in the catch below instead.
                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        return ("Відсутній на сервері", -1);
                    }

                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return ("Помилка на сервері 404", -1);
                    }

                    using (var stream = response.GetResponseStream())
                    {
                        // Each Read waits at most 30 s when the stream supports timeouts.
                        if (stream.CanTimeout)
                            stream.ReadTimeout = 30000;
                        
                        if (asBase64 == false)
                        {
                            // On resume Content-Length counts only the remaining bytes, while
                            // "pos" reports the whole file. With 40000 of 100000 already present,
                            // "start" carries 60 and the last "pos" carries 100.
                            CommonDownloadProcess?.Invoke("start", 0, 0, (int)response.ContentLength / 1000);
                            downloading = true;
                            // The data is written under the GET's file_name header, but the resume
                            // check and the final percentage use the name from the HEAD request.
                            var downloadingName = Path.Combine(destDirectory, response.Headers["file_name"]);
                            // Append continues the partial file after the Range request; Create
                            // truncates any other file.
                            using (var fs = new FileStream(downloadingName, fileLoaded > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                            {
                                // The handler reads fs.Length once a minute while the loop writes.
                                poseTimer.Elapsed += (sender, e) => LoadProcessOnChanged?.Invoke($"Завантажено {fs.Length} байтів з {fileLength}");
                                poseTimer.Start();
                                while (true)
                                {
                                    byte[] buffer = new byte[100000];
                                    var len = 0;
                                    // A failed Read, such as a timeout, is only logged and leaves
                                    // len at 0. The loop then ends as if the stream were finished,
                                    // and the partial file stays for a later resume.
                                    try
                                    {
                                         len = stream.Read(buffer, 0, buffer.Length);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logs.Updater.Warning(ex.Message);
                                    }

                                    if (len == 0)
                                    {
                                        break;
                                    }

                                    fs.Write(buffer, 0, len);

                                    // Flushing each chunk keeps the length on disk current, and
                                    // the resume check on the next call depends on that length.
                                    fs.Flush();
                                    fileLoaded = fs.Length;
                                    Logs.Updater.Info($"Завантажено {fileLoaded} байтів файлу {fileName}");
                                    CommonDownloadProcess?.Invoke("pos", 0, 0, (int) fs.Length / 1000);
                                    // fs.Length includes bytes from earlier runs, so it is
                                    // compared with the full HEAD size. Reaching that size stops
                                    // reading without waiting for end of stream.
                                    if (fs.Length == fileLength)
                                    {
                                        break;
                                    }
                                    // Going past the full size returns -1 and leaves the oversized
                                    // file on disk.
                                    if (fs.Length > fileLength)
                                    {
                                        Logs.Updater.Info($"Розмір файлу {fileName} виявився більше за очікуваний");
                                        return ("розмір файлу виявився більше за ContentLength", -1);
                                    }
                                }
                            }

                            Logs.Updater.Info($"Завантаження файлу {fileName} завершене");
                            // Only a complete file is hashed. The Base64 form of its MD5 must
                            // equal the md5-hash header exactly, or the file is deleted and -1 is
                            // returned.
                            if (fileLoaded == fileLength)
                            {
                                var b = File.ReadAllBytes(downloadingName);

                                if (Convert.ToBase64String(MD5.Create().ComputeHash(b)) != response.Headers["md5-hash"])
                                {
                                    Logs.Updater.Info($"Контрольна сума файлу {fileName} не зійшлася. Видаляємо файл");
                                    File.Delete(downloadingName);
                                    return ("контрольна сума не зійшлася", -1);
                                }
                            }
                            else
                            {
                                // A short file is kept, and the percentage is computed after
                                // finally. Example: 40000 of 100000 bytes gives 40.
                                Logs.Updater.Info($"Файл {fileName} завантажено тільки {fileLoaded} байтів з {fileLength} ({fileLoaded * 100 / fileLength}%)");
                            }
                        }
                        else
                        {
                            // A Base64 reply is read whole into memory, sized from Content-Length,
                            // and is never resumed.
                            var intFileLen = 0;
                            var fileArray = new byte[response.ContentLength];

                            while (true)
                            {
                                // Each Read asks only for the space left in fileArray. The loop
                                // ends when the stream returns 0.
                                byte[] buffer = new byte[fileArray.Length - intFileLen];
                                var fileLen = stream.Read(buffer, 0, buffer.Length);

                                if (fileLen == 0)
                                {
                                    break;
                                }
                                Array.Copy(buffer, 0, fileArray, intFileLen, fileLen);

                                intFileLen += fileLen;
                                Logs.Updater.Info($"Завантажено {intFileLen} байтів Base64 {fileName}");
                                if (intFileLen > response.ContentLength)
                                {
                                    Logs.Updater.Info($"Розмір Base64 {fileName} виявився більше за очікуваний");
                                    return ($"Завантажений файл виявився більше за очікуваний", -1);
                                }
                            }
                            Logs.Updater.Info($"Завантаження Base64 {fileName} завершене");
                            // Completion is measured against the HEAD size, which for this request
                            // is the length of the Base64 text, not of the decoded file.
                            if (intFileLen == fileLength)
                            {
                                Logs.Updater.Info($"Base64 {fileName} завантажено до кінця");
                                // The body is read as UTF-8 Base64 text and decoded. The hash is
                                // checked on the decoded bytes before anything is written, and
                                // invalid Base64 throws into the general catch.
                                byte[] assemblyFile = Convert.FromBase64String(Encoding.UTF8.GetString(fileArray));
                                if (Convert.ToBase64String(MD5.Create().ComputeHash(assemblyFile)) != response.Headers["md5-hash"])
                                {
                                    Logs.Updater.Info($"Контрольна сума Base64 {fileName} не зійшлася");
                                    return ("контрольна сума не зійшлася", -1);
                                }
                                Logs.Updater.Info($"Контрольна сума Base64 {fileName} зійшлася");
                                File.WriteAllBytes(destDirectory + Path.DirectorySeparatorChar + response.Headers["file_name"], assemblyFile);
                                Logs.Updater.Info($"Записали байти в файл {response.Headers["file_name"]}");
                                // On success the second value is the percentage 100, unlike the
                                // byte counts returned from the catch blocks.
                                return (fileName, 100);
                            }

                            // A partial Base64 download writes nothing and returns its percentage.
                            // Example: 30000 of 120000 bytes gives 25.
                            var percDone = intFileLen * 100 / fileLength;
                            Logs.Updater.Info($"Base64 {fileName} завантажено тільки {intFileLen} байтів з {fileLength} ({percDone}%)");
                            return ($"{fileName} завантажено тільки {intFileLen} байтів з {fileLength} ({percDone}%)", (int)percDone);
                        }
                    }
                }
            }
            catch (System.Threading.ThreadAbortException ex)
            {
                // This block only logs. The runtime raises ThreadAbortException again when the
                // block ends unless the abort is reset, so the code after finally is not reached.
                Logs.Main.Warning(ex.Message);
            }
            catch (WebException ex)
            {
                Logs.AppError.Debug($"{ex}{Environment.NewLine}{ex.Status.ToString()}");
                // The extra status line is logged only when the message says "timed out" and the
                // stack trace contains that source-location text.
                if (ex.Message.Contains("timed out") && ex.StackTrace.Contains("HttpWebRequest.cs:910"))
                {
                    Logs.AppError.Warning($"WebExceptionStatus: {ex.Status} {(ex.Response is HttpWebResponse ? "StatusCode: " + (ex.Response as HttpWebResponse).StatusCode.ToString() : "")}");
                }
                // A refused connection triggers a connectivity check against two outside hosts, by
                // native ping or by Helper.Ping depending on configuration. CleanIpTablesList runs
                // only when that check reports no network.
                if (ex.Message.Contains("Connection refused"))
                {
                    var network = ApplicationConfig.Instance.NetworkSettings.UseNativePing
                        ? Helper.PingNative("8.8.8.8", 2, out var _, out var _) || Helper.PingNative("1.1.1.1", 2, out var _, out var _)
                        : Helper.Ping("8.8.8.8", "1.1.1.1");
                    if (!network)
                        Helper.CleanIpTablesList();
                }
                // The second value here is the number of bytes written, not a percentage.
                return (ex.Message, fileLoaded);
            }
            catch (Exception ex)
            {
                Logs.AppError.Debug(ex.ToString());
                return (ex.Message, fileLoaded);
            }
            finally
            {
                // Runs on every exit, including the early returns, so the timer always stops and
                // listeners that got "start" also get "done".
                poseTimer.Stop();
                if (downloading) CommonDownloadProcess?.Invoke("done", 0 ,0 ,0);
            }
            // Reached after a plain download. It returns the percentage of the HEAD size held by
            // the file under the HEAD name (100000 of 100000 gives 100); if that file is missing,
            // it uses the last byte count instead.
            if (File.Exists(destDirectory + Path.DirectorySeparatorChar + fileName))
            {
                return (fileName, new FileInfo(destDirectory + Path.DirectorySeparatorChar + fileName).Length * 100 / fileLength);
            }

            return (fileName, fileLoaded * 100 / fileLength);

        }

        /// <summary>
        /// Sends a HEAD request for path plus query, signed like the GET that follows. It returns
        /// (server file name, Content-Length), or (reason, -1) on a 204 reply. Any exception is
        /// logged and returns (message, 0), not -1.
        /// </summary>
        public (string, long) CheckFile(string path, string query)
        {
            Logs.Updater.Info($"Отримання інформації про файл за запитом {path}. Параметри запиту: {query}");
            var url = ApplicationConfig.Instance.IP["HttpUpdater"].Domain + path + query;
            var http = (HttpWebRequest)WebRequest.Create(url);
            http.Method = "HEAD";
            http.UserAgent = USER_AGENT;
            http.Headers["sign"] = EnCrypt(path + query);
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        Logs.Updater.Info($"Файл за запитом {path} відсутній на сервері");
                        return ("Відсутній на сервері", -1);
                    }
                    else
                    {
                        Logs.Updater.Info($"Розмір файлу {response.Headers["file_name"]} на сервері {response.ContentLength} байт");
                        return (response.Headers["file_name"], response.ContentLength);
                    }
                }
            }
            catch (Exception ex)
            {
                Logs.Updater.Warning($"Помилка отримання інформації про файл за запитом {path}{Environment.NewLine}{ex}");
                return (ex.Message, 0);

            }
        }

        /// <summary>
        /// The shared key EnCrypt uses for every request signature.
        /// </summary>
        private const string KEY = "YOUR_SIGNING_KEY";
        /// <summary>
        /// Computes HMAC-SHA256 of the UTF-8 source, keyed with the ASCII bytes of KEY, then
        /// Base64-encodes and lowercases it. The source is exactly the text after the domain in the
        /// URL: "/prepare/logs" for a log upload, and path plus query for a download.
        /// </summary>
        public static string EnCrypt(string source)
        {
            using (var hmac = new HMACSHA256(Encoding.ASCII.GetBytes(KEY)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(source))).ToLower();
            }
        }

        /// <summary>
        /// Downloads fileName, either a patch or an ordinary file, as plain bytes or as Base64,
        /// into destDirectory and returns the percentage done. Unlike DownloadUpdating, it throws
        /// on every failure, including an absent file, a size overrun and a hash mismatch.
        /// </summary>
        public long DownloadFile(string destDirectory, string fileName, bool asBase64, DownloadFileType fileType)
        {
            string request;
            if (fileType == DownloadFileType.Patch)
                request = asBase64 ? "/updater/patch-base64" : "/updater/patch";
            else
                request = asBase64 ? "/download/file-base64" : "/download/file";

            // The same query text is sent and signed; request_type is fixed.
            var query = $"?file_name={fileName}&request_type=80";

            var (downloadFileName, fileLength) = CheckFile(request, query);
            // HEAD reported the file absent, and the returned text is the reason.
            if (fileLength == -1)
                throw new Exception(downloadFileName);
            
            Logs.Updater.Info($"Завантажуємо файл {downloadFileName} з сервера оновлення");
            var http = (HttpWebRequest)WebRequest.Create(ApplicationConfig.Instance.IP["HttpUpdater"].Domain + request + query);
            http.Method = "GET";
            http.UserAgent = USER_AGENT;
            http.Headers["sign"] = EnCrypt(request + query);
            long fileLoaded = 0;

            if (File.Exists(destDirectory + Path.DirectorySeparatorChar + downloadFileName))
            {
                if (asBase64 == false)
                {
                    var fileSize = new FileInfo(destDirectory + Path.DirectorySeparatorChar + downloadFileName).Length;
                    // Here only a shorter leftover is resumed. A file at or above the full size is
                    // deleted and downloaded again.
                    if (fileSize < fileLength)
                    {
                        Logs.Updater.Info($"Вже є недозавантажений файл {downloadFileName}. Буде його дозавантаження");
                        fileLoaded = fileSize;
                        http.AddRange(fileLoaded);
                    }
                    else
                        File.Delete(destDirectory + Path.DirectorySeparatorChar + downloadFileName);
                }
                else
                    File.Delete(destDirectory + Path.DirectorySeparatorChar + downloadFileName);
            }

            var downloading = false;
            var poseTimer = new Timer(60000);
            try
            {
                using (var response = http.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        // Absence is detected from an empty reply here, not from a 204 status.
                        if (response.ContentLength == 0)
                            throw new Exception("Відсутній на сервері");

                        if (asBase64 == false)
                        {
                            CommonDownloadProcess?.Invoke("start", 0, 0, (int)response.ContentLength / 1000);
                            downloading = true;
                            var downloadingName = destDirectory + Path.DirectorySeparatorChar + response.Headers["file_name"];
                            // Append continues after the Range request; Create starts a new file.
                            using (var fs = new FileStream(downloadingName, fileLoaded > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                            {
                                poseTimer.Elapsed += (sender, e) => LoadProcessOnChanged?.Invoke($"Завантажено {fs.Length} байтів з {fileLength}");
                                poseTimer.Start();

                                while (true)
                                {
                                    byte[] buffer = new byte[100000];
                                    var len = 0;
                                    try
                                    {
                                        // A failed Read is logged and leaves len at 0. The loop
                                        // ends and the partial file is kept for resume.
                                        len = stream.Read(buffer, 0, buffer.Length);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logs.Updater.Warning(ex.Message);
                                    }

                                    if (len == 0)
                                    {
                                        break;
                                    }

                                    fs.Write(buffer, 0, len);

                                    fs.Flush();
                                    fileLoaded = fs.Length;
                                    Logs.Updater.Info($"Завантажено {fileLoaded} байтів файлу {downloadFileName}");
                                    CommonDownloadProcess?.Invoke("pos", 0, 0, (int) fileLoaded / 1000);
                                    // The whole file on disk is compared with the full HEAD size.
                                    if (fs.Length == fileLength)
                                    {
                                        break;
                                    }
                                    if (fs.Length > fileLength)
                                    {
                                        Logs.Updater.Info($"Розмір файлу {downloadFileName} виявився більше за очікуваний");
                                        // Throwing inside the using closes the file. The next call
                                        // deletes the oversized file because its size is not below
                                        // the full size.
                                        throw new Exception($"розмір файлу виявився більше за ContentLength");
                                    }
                                }
                            }
                            Logs.Updater.Info($"Завантаження файлу {downloadFileName} завершене");
                            if (fileLoaded == fileLength)
                            {
                                Logs.Updater.Info($"Файл {downloadFileName} завантажено до кінця");
                                
                                var b = File.ReadAllBytes(downloadingName);

                                // A complete file must match the md5-hash header, or it is deleted
                                // and the mismatch is thrown.
                                if (Convert.ToBase64String(MD5.Create().ComputeHash(b)) != response.Headers["md5-hash"])
                                {
                                    Logs.Updater.Info($"Контрольна сума файлу {downloadFileName} не зійшлася. Видаляємо файл");
                                    File.Delete(downloadingName);
                                    throw new Exception("контрольна сума не зійшлася");
                                }

                                Logs.Updater.Info($"Контрольна сума файлу {downloadFileName} зійшлася");
                            }
                            else
                            {
                                // A short plain file is kept, and its percentage is computed after
                                // finally.
                                Logs.Updater.Info($"Файл {downloadFileName} завантажено тільки {fileLoaded} байтів з {fileLength} ({fileLoaded * 100 / fileLength}%)");
                            }
                        }
                        else
                        {
                            // fileLoaded is still 0 here, because any existing file was deleted
                            // above for a Base64 download.
                            var fileArray = new byte[response.ContentLength];

                            while (true)
                            {
                                byte[] buffer = new byte[100000];
                                var len = stream.Read(buffer, 0, buffer.Length);

                                if (len == 0)
                                {
                                    break;
                                }
                                Array.Copy(buffer, 0, fileArray, fileLoaded, len);

                                fileLoaded += len;
                                Logs.Updater.Info($"Завантажено {fileLoaded} байтів Base64 {downloadFileName}");
                                // Reading stops as soon as the HEAD size is reached, without
                                // waiting for end of stream.
                                if (fileLoaded == fileLength)
                                {
                                    break;
                                }
                                if (fileLoaded > fileLength)
                                {
                                    Logs.Updater.Info($"Розмір Base64 {downloadFileName} виявився більше за очікуваний");
                                    throw new
                                        Exception($"розмір файлу виявився більше за ContentLength");
                                }
                            }
                            Logs.Updater.Info($"Завантаження Base64 {downloadFileName} завершене");
                            if (fileLoaded == fileLength)
                            {
                                Logs.Updater.Info($"Base64 {downloadFileName} завантажено до кінця");
                                // The hash is checked on the decoded bytes, and nothing is written
                                // if it fails.
                                byte[] assemblyFile = Convert.FromBase64String(Encoding.UTF8.GetString(fileArray));
                                if (Convert.ToBase64String(MD5.Create().ComputeHash(assemblyFile)) != response.Headers["md5-hash"])
                                {
                                    Logs.Updater.Info($"Контрольна сума Base64 {downloadFileName} не зійшлася");
                                    throw new Exception("контрольна сума не зійшлася");
                                }
                                Logs.Updater.Info($"Контрольна сума Base64 {downloadFileName} зійшлася");
                                File.WriteAllBytes(destDirectory + Path.DirectorySeparatorChar + response.Headers["file_name"], assemblyFile);
                                Logs.Updater.Info($"Записали байти в файл {response.Headers["file_name"]}");
                                return 100;
                            }

                            // A partial Base64 download writes nothing. Example: 50000 of 200000
                            // bytes returns 25.
                            var percDone = fileLoaded * 100 / fileLength;
                            Logs.Updater.Info($"Base64 {downloadFileName} завантажено тільки {fileLoaded} байтів з {fileLength} ({percDone}%)");
                            return (int)percDone;
                        }
                    }
                }
            }
            catch (System.Threading.ThreadAbortException ex)
            {
                Logs.Main.Warning(ex.Message);
            }
            catch (WebException ex)
            {
                Logs.AppError.Debug($"{ex}{Environment.NewLine}{ex.Status.ToString()}");
                if (ex.Message.Contains("timed out") && ex.StackTrace.Contains("HttpWebRequest.cs:910"))
                {
                    Logs.AppError.Warning($"WebExceptionStatus: {ex.Status} {(ex.Response is HttpWebResponse ? "StatusCode: " + (ex.Response as HttpWebResponse).StatusCode.ToString() : "")}");
                }
                if (ex.Message.Contains("Connection refused"))
                {
                    var network = ApplicationConfig.Instance.NetworkSettings.UseNativePing
                        ? Helper.PingNative("8.8.8.8", 2, out var _, out var _) || Helper.PingNative("1.1.1.1", 2, out var _, out var _)
                        : Helper.Ping("8.8.8.8", "1.1.1.1");
                    if (!network)
                        Helper.CleanIpTablesList();
                }
                // After the same connectivity check as in DownloadUpdating, the exception goes to
                // the caller.
                throw;
            }
            catch (Exception ex)
            {
                Logs.AppError.Debug(ex.ToString());
                throw;
            }
            finally
            {
                // Runs on every exit path, so the timer stops and "done" follows any "start".
                poseTimer.Stop();
                if (downloading) CommonDownloadProcess?.Invoke("done", 0 ,0 ,0);
            }
            // Returns the percentage of the HEAD size now on disk under the HEAD name (75000 of
            // 100000 gives 75), or 0 when no such file exists.
            if (File.Exists(destDirectory + Path.DirectorySeparatorChar + downloadFileName))
            {
                return new FileInfo(destDirectory + Path.DirectorySeparatorChar + downloadFileName).Length * 100 / fileLength;
            }
            else
                return 0;
        }
    }
}
