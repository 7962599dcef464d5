/*
 * Talks to the file server over HTTP. A single shared instance posts JSON to an upload endpoint
 * and reads back a Response, while static helpers download a named file. Every request carries a
 * "sign" header, which EnCrypt computes as an HMAC of the request path, plus the query on
 * downloads. A download first asks CheckFile for the server-side name and size with a HEAD
 * request, and checks that this name stays inside the target folder. It then resumes a shorter
 * local copy with a byte range, streams the rest to disk and, once the size matches, compares an
 * MD5 of the whole file with a server header.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Terminal.Service.Logging;

namespace Rescuer.Client.Entities
{
    public class HttpServer
    {
        private const string USER_AGENT = "";
        private const string KEY        = "<HMAC_SIGN_KEY>";

        #region Instance

        /// <summary>
        /// Set once by the static constructor, and the constructor is private, so this is the only
        /// instance.
        /// </summary>
        internal static HttpServer Instance { get; }

        static HttpServer()
        {
            Instance = new HttpServer();
        }

        #endregion


        #region Http requests

        private HttpServer()
        {
        }

        /// <summary>
        /// Posts json as the body and returns the server's Response. The URL is plain concatenation
        /// of config values and path, so any separator must already be in those values. Only the
        /// path is signed, not the body. A 404, or a status whose code does not start with "2",
        /// gives an Error response. A reply that is not valid JSON is logged with its raw text and
        /// null is returned. Any other exception becomes an Error response carrying the exception
        /// message.
        /// </summary>
        public Response SendDataToServer(string json)
        {
            Response response = null;
            var path = "/rescuerfiles/upload";
            Logs.Info("Begin file uploading");
            var request = (HttpWebRequest) WebRequest.Create(AppConfig.HostDomain + AppConfig.FilesPort + path);
            Console.WriteLine("URL: " + AppConfig.HostDomain + AppConfig.FilesPort + path);
            request.ContentType = "application/json";
            request.Method = "POST";
            request.UserAgent = USER_AGENT;
            request.Headers["sign"] = EnCrypt(path);
            try
            {
                // Disposing the writer closes the request stream, so the body is complete before
                // GetResponse is called.
                using (var sw = new StreamWriter(request.GetRequestStream()))
                    sw.Write(json);

                using (var hws = (HttpWebResponse) request.GetResponse())
                {
                    if (hws.StatusCode == HttpStatusCode.NotFound)
                    {
                        Logs.Info("Uploading is failed. Server Error 404 (Not found)");
                        return new Response {Type = ResponseType.Error, Value = "Server Error 404 (Not found)"};
                    }

                    // Only the first digit of the numeric code is checked, so 200–299 pass while
                    // e.g. 302 or 500 land here.
                    if (!((int) hws.StatusCode).ToString().StartsWith("2", StringComparison.Ordinal))
                    {
                        Logs.Info("Uploading is failed, Server error " + (int) hws.StatusCode);
                        return new Response {Type = ResponseType.Error, Value = "Помилка на сервері 404"};
                    }

                    using (var sr = new StreamReader(hws.GetResponseStream()))
                    {
                        // json is overwritten with the reply, so the JsonReaderException handler
                        // below logs the server's text and not the sent payload.
                        json = sr.ReadToEnd();

                        Console.WriteLine(hws.StatusCode);
                        Console.WriteLine(json);


                        response = JsonConvert.DeserializeObject<Response>(json);
                        Logs.Info("Uploading is done. Http Status: " + response.Type);
                    }
                }
            }
            catch (JsonReaderException exp)
            {
                // response stays null here, so callers get null rather than an Error response when
                // the reply cannot be parsed.
                Logs.Warning(exp + Environment.NewLine + json);
            }
            catch (Exception exp)
            {
                Logs.Warning(exp.ToString());
                response = new Response {Type = ResponseType.Error, Value = exp.Message};
            }

            return response;
        }


        /// <summary>
        ///     Download file
        /// </summary>
        /// <param name="destDirectory"> Destination folder</param>
        /// <param name="fileName"> File name</param>
        /// <param name="progress"> Download progress</param>
        /// <returns> value in % is done</returns>
        internal static long DownloadFile(string destDirectory, string fileName, Action<string> progress)
        {
            // The same path plus query is used for the HEAD check, the GET and both signatures, so
            // they have to stay identical.
            string path = "/rescuerfiles/download", query = "?file_name=" + fileName + "&request_type=80",
                   newFileName;

            // A HEAD request gives the server-side name and size first. -1 means 204 No Content
            // or a failed request, and the name slot then carries the message thrown below.
            var (value, fileLength) = CheckFile(path, query);
            newFileName = value;
            if (fileLength == -1)
                throw new Exception(newFileName);

            // The result is discarded; the call only throws if the HEAD name would resolve outside
            // destDirectory, before anything is written.
            GetPathInside(destDirectory, newFileName);

             Logs.Info("Begin file <" + newFileName + "> downloading");
            var request = (HttpWebRequest) WebRequest.Create(AppConfig.HostDomain + AppConfig.FilesPort + path + query);
            request.Method = "GET";
            request.UserAgent = USER_AGENT;
            request.Headers["sign"] = EnCrypt(path + query);

            long done = 0;
            // A local file shorter than the server size is continued from its length with a Range
            // header and append mode; one as long or longer is deleted and fetched again. Example:
            // server 1,000,000 bytes, local 400,000, so the request starts at byte 400,000.
            if (File.Exists(destDirectory + Path.DirectorySeparatorChar + newFileName))
            {
                var length = new FileInfo(destDirectory + Path.DirectorySeparatorChar + newFileName).Length;
                if (length < fileLength)
                {
                     Logs.Info("There is partially downloaded file " + newFileName + ". It will continue its downloading");
                    done = length; //доскачивание файла
                    request.AddRange(done);
                }
                else
                {
                    File.Delete(destDirectory + Path.DirectorySeparatorChar + newFileName);
                }
            }

            // Fires once a minute and reports fs.Length to progress, independent of the read loop;
            // it is stopped in finally.
            var aTimer = new System.Timers.Timer(60 * 1000);
            try
            {
                using (var response = request.GetResponse())
                using (var serverStream = response.GetResponseStream())
                {
                    if (response.ContentLength == 0)
                        throw new Exception("File is missing on server");

                    // The written file is named by the GET response's file_name header, validated
                    // again here, while the existence and resume checks above used the HEAD name.
                    string saveFile = GetPathInside(destDirectory, response.Headers["file_name"]);
                    using (var fs = new FileStream(saveFile,
                        done > 0 ? FileMode.Append : FileMode.Create,
                        FileAccess.Write))
                    {
                        aTimer.Elapsed += (_, a) =>
                                          {
                                              progress?.Invoke("Downloaded " + fs.Length + " bytes from " +
                                                               fileLength);
                                          };
                        aTimer.Start();
                        while (true)
                        {
                            // Each pass reads up to 100,000 bytes. A read error is only logged and
                            // leaves read at 0, which ends the loop as if the stream had ended.
                            var buffer = new byte[100 * 1000];
                            var read = 0;
                            try
                            {
                                read = serverStream.Read(buffer, 0, buffer.Length);
                            }
                            catch (Exception e)
                            {
                                Logs.Warning(e.Message);
                            }

                            if (read == 0)
                            {
                                break;
                            }

                            fs.Write(buffer, 0, read);
                            fs.Flush();
                            // done holds the file length including any resumed prefix, which is
                            // what the checks below compare with fileLength.
                            done = fs.Length;
                             Logs.Info("Downloaded " + fs.Length + " bytes from " + fileLength);

                            if (fs.Length == fileLength) //скачан полностью
                            {
                                break;
                            }

                            if (fs.Length > fileLength)
                            {
                                 Logs.Info("The file <" + newFileName + "> size was larger than expected");
                                throw new Exception("The file <" + newFileName +
                                                    "> size was larger than ContentLength");
                            }
                        }
                    }

                     Logs.Info("Downloading file <" + newFileName + "> is done");

                    // Only a complete file is hashed: MD5 over all bytes, Base64, compared
                    // case-sensitively with the md5-hash header. A mismatch deletes the file, so
                    // the next attempt starts from zero; an incomplete file is kept for resuming.
                    if (done == fileLength)
                    {
                         Logs.Info("The file <" + newFileName + "> is downloaded fully");
                        byte[] b = File.ReadAllBytes(saveFile);
                        if (Convert.ToBase64String(MD5.Create().ComputeHash(b)) !=
                            response.Headers["md5-hash"])
                        {
                             Logs.Info("Check sum of file <" + newFileName + "> is mismatched");
                            File.Delete(saveFile);
                            throw new Exception("Check sum of downloaded file is mismatched");
                        }

                         Logs.Info("Check sum of file <" + newFileName + "> is matched");
                    }
                    else
                    {
                         // Example: 250,000 of 1,000,000 bytes logs 25%.
                         Logs.Info("The file <" + newFileName + "> is downloaded " + done + " bytes from " +
                                          fileLength + " (" + done * 100 / fileLength + "%)");
                    }
                }
            }
            catch (ThreadAbortException ie)
            {
                Logs.Warning(ie.Message);
            }
            catch (WebException e)
            {
                Logs.Debug(e + Environment.NewLine + e.Status);
                if (e.Message.Contains("timed out") && e.StackTrace.Contains("HttpWebRequest.cs:910"))
                {
                    Logs.Warning("WebExceptionStatus: " + e.Status + " " +
                                 (e.Response is HttpWebResponse
                                     ? "StatusCode: " + (e.Response as HttpWebResponse).StatusCode
                                     : ""));
                }

                // When the connection is refused, the first ping runs, and the second only if the
                // first fails; CleanIpTablesList runs only if both fail. The WebException is
                // rethrown in every case.
                if (e.Message.Contains("Connection refused"))
                {
                    if (!Utils.PingNative("8.8.8.8", 2, out _, out _))
                        if (!Utils.PingNative("1.1.1.1", 2, out _, out _))
                            Utils.CleanIpTablesList();
                }

                throw;
            }
            catch (Exception e)
            {
                Logs.Debug(e.ToString());
                throw;
            }
            finally
            {
                aTimer.Stop();
            }

            // The local size as a whole percentage of the server size, truncated by integer
            // division: 400,000 of 1,000,000 bytes gives 40. If no file exists under the HEAD
            // name, 0 is returned.
            if (File.Exists(destDirectory + Path.DirectorySeparatorChar + newFileName))
            {
                var length = new FileInfo(destDirectory + Path.DirectorySeparatorChar + newFileName).Length;
                return length * 100 /
                       fileLength; //процент закаченного. (если работа прошла страно и длина больше чем исходная, то это - на всякий случай)
            }

            return 0;
        }

        /// <summary>
        ///     Returns file name and it's length (bytes)
        /// </summary>
        /// <param name="path"> Request path</param>
        /// <param name="query"> Request params</param>
        private static (string, long) CheckFile(string path, string query)
        {
             // Uses a HEAD request signed like the download. A 204 No Content returns a fixed
             // message with -1, and any exception returns its message with -1, so callers must
             // check the length before treating the string as a name. Otherwise the name comes
             // from the file_name header and the size from ContentLength.
             Logs.Info("Get info about file for request " + path + ". Request params: " + query);

            var url = AppConfig.HostDomain   + AppConfig.FilesPort    + path + query;
            var request = (HttpWebRequest) WebRequest.Create(url);
            request.Method = "HEAD";
            request.UserAgent = USER_AGENT;
            request.Headers["sign"] = EnCrypt(path + query);

            try
            {
                using (var response = (HttpWebResponse) request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                         Logs.Info("The requested file " + path + " is missing on server");
                        return ("Missing on server", -1);
                    }

                     Logs.Info("File size " + response.Headers["file_name"] + " on server is " +
                                      response.ContentLength + " bytes");
                    return (response.Headers["file_name"], response.ContentLength);
                }
            }
            catch (Exception e)
            {
                 Logs.Warning("Getting info about file for request " + path + " is failed. " + Environment.NewLine +
                                     e);
                return (e.Message, -1);
            }
        }

        /// <summary>
        /// Throws unless the normalized path lies strictly below the normalized directory. The
        /// prefix test ignores case, and the base keeps a trailing separator so "/data2/x" does not
        /// pass for "/data". Example: "/data" with "../etc/x" resolves outside and throws. An empty
        /// name resolves to the directory itself, fails the length test and throws. The
        /// unnormalized combined string is returned.
        /// </summary>
        private static string GetPathInside(string directory, string fileName)
        {
            var combined = directory + Path.DirectorySeparatorChar + fileName;
            var basePath = Path.GetFullPath(directory + Path.DirectorySeparatorChar);
            var fullPath = Path.GetFullPath(combined);
            if (fullPath.Length <= basePath.Length ||
                !fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new Exception("File name <" + fileName + "> points outside of " + directory);

            return combined;
        }

        /// <summary>
        /// Keys HMAC-SHA256 with the ASCII bytes of KEY over the UTF-8 source, Base64-encodes the
        /// 32-byte digest and lowercases it, so the server side has to compare against that
        /// lowercased form.
        /// </summary>
        private static string EnCrypt(string source)
        {
            using (var crypt = new HMACSHA256(Encoding.ASCII.GetBytes(KEY)))
            {
                var pBytes = Encoding.UTF8.GetBytes(source);
                pBytes = crypt.ComputeHash(pBytes);

                return Convert.ToBase64String(pBytes).ToLower();
            }
        }

        #endregion
    }
}
