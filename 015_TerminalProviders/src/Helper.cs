/*
 * Gives static helpers for shell commands, ping and DNS, and LZMA and zip archives, plus an
 * instance that downloads files from the update server. Both SystemCommand overloads end in
 * Rescuer.Client.Entities.Utils.SystemCommand, and the shell and chmod helpers go through them.
 * The public LZMA methods stream through the private CompressToLzma and DecompressLzma, which
 * share one layout: 5 property bytes, an 8-byte uncompressed length, then the data. GetFile builds
 * a signed request to the HttpUpdater address taken from the dictionary given to the constructor.
 * It reports each outcome through LoadProcessOnChanged and as a return code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Compressors.LZMA;
using SharpCompress.Readers;
using SharpCompress.Readers.Tar;
using Terminal.Entities;
using Terminal.Service.Loging;
using Utils = Rescuer.Client.Entities.Utils;

namespace Terminal.Providers
{
    /// <summary>
    /// Системные команды, сеть, архивы LZMA/zip (статические члены) и загрузка файлов с сервера (экземпляр).
    /// </summary>
    public class Helper
    {
        #region Системные команды

        /// <summary>
        /// Запуск команды; см. Rescuer.Client.Entities.Utils.SystemCommand
        /// </summary>
        public static Process SystemCommand(string command, string arguments, string workingDirectory, bool waitForExit, bool readFromStandardOutput, DataReceivedEventHandler standardOutput, out string result, bool needDispose = true)
        {
            return Utils.SystemCommand(command, arguments, workingDirectory, waitForExit, readFromStandardOutput, standardOutput, out result, needDispose);
        }

        /// <summary>
        /// Форма вызова WatchDog (именованные аргументы); вывод идет в обработчик, если redirectOutput
        /// </summary>
        public static Process SystemCommand(string command, string arguments, out string response, string workingDir = null, bool redirectOutput = false, DataReceivedEventHandler eventHandlerOutputData = null, bool waitForExit = false)
        {
            // Output is never read as a string. The handler is passed only when redirectOutput is
            // true, and the process is always disposed.
            return SystemCommand(command, arguments, workingDir, waitForExit, false, redirectOutput ? eventHandlerOutputData : null, out response, true);
        }

        /// <summary>
        /// Как system(3): команда через /bin/sh -c, возвращает код выхода (-1, если не запустилась)
        /// </summary>
        public static int SyscallSystem(string command)
        {
            string result;
            // Inner quotes are escaped so the whole command stays one -c argument. echo "a"
            // becomes -c "echo \"a\"".
            SystemCommand("/bin/sh", "-c \"" + command.Replace("\"", "\\\"") + "\"", null, true, false, null, out result, true);
            int code;
            // The text returned in result is parsed as the code. Any text that is not a number
            // gives -1.
            return int.TryParse(result, out code) ? code : -1;
        }

        public static void SetExecutableAtribute(string file)
        {
            string result;
            // The path is quoted so spaces survive, and the outcome is not checked.
            SystemCommand("chmod", "+x \"" + file + "\"", null, true, false, null, out result, true);
        }

        #endregion

        #region Сеть

        public static bool PingNative(string host, int times, out long ping, out byte loss)
        {
            return Utils.PingNative(host, times, out ping, out loss);
        }

        /// <summary>
        /// true, если ответил хоть один из адресов
        /// </summary>
        public static bool Ping(params string[] hosts)
        {
            // Hosts are tried in order and the first success returns at once. An exception on one
            // host is logged and the next is tried, and an empty list gives false.
            foreach (var host in hosts)
            {
                try
                {
                    // Each host may take up to 5 s, so a list of unreachable hosts adds up.
                    using (var ping = new System.Net.NetworkInformation.Ping())
                        if (ping.Send(host, 5000).Status == System.Net.NetworkInformation.IPStatus.Success)
                            return true;
                }
                catch (Exception ex)
                {
                    Logs.Networking.Warning("Ping {0}: {1}", host, ex.Message);
                }
            }
            return false;
        }

        public static void CleanIpTablesList()
        {
            Utils.CleanIpTablesList();
        }

        /// <summary>
        /// IPv4-адреса домена (или самого адреса); пустой массив, если не разрешился
        /// </summary>
        public static IPAddress[] ResolveDomain(string domain)
        {
            try
            {
                // Only IPv4 addresses are kept. A failed lookup gives an empty array instead of
                // throwing, so callers check the length.
                return Dns.GetHostAddresses(domain).Where(x => x.AddressFamily == AddressFamily.InterNetwork).ToArray();
            }
            catch (Exception ex)
            {
                Logs.Networking.Warning("Не удалось разрешить {0}: {1}", domain, ex.Message);
                return new IPAddress[0];
            }
        }

        #endregion

        #region Файлы и архивы

        public static string[] CutPathToFile(string[] paths)
        {
            // Keeps only the last path segment of each entry, in the same order.
            return paths.Select(Path.GetFileName).ToArray();
        }

        /// <summary>
        /// Сжатие в формат .lzma: 5 байт свойств, 8 байт длины, данные
        /// </summary>
        public static byte[] CompressToLzma(byte[] data)
        {
            using (var input = new MemoryStream(data))
            using (var output = new MemoryStream())
            {
                CompressToLzma(input, output);
                return output.ToArray();
            }
        }

        public static void CompressToLzma(string source, string destination)
        {
            using (var input = File.OpenRead(source))
            using (var output = File.Create(destination))
                CompressToLzma(input, output);
        }

        static void CompressToLzma(Stream input, Stream output)
        {
            var data = new MemoryStream();
            byte[] properties;
            // Compresses into a memory buffer first, because the properties and the length must be
            // written before the data. The dictionary size is 1 << 23 = 8 MiB. The false flag
            // writes no end marker, so a reader relies on the stored length.
            using (var lzma = new LzmaStream(new LzmaEncoderProperties(false, 1 << 23), false, data))
            {
                // The five property bytes are taken before any data is written.
                properties = lzma.Properties;
                input.CopyTo(lzma);
            }
            output.Write(properties, 0, properties.Length);
            // Writes the uncompressed size as 8 bytes in BitConverter's machine byte order. This
            // needs a seekable input whose length is the whole payload.
            output.Write(BitConverter.GetBytes(input.Length), 0, 8);
            // The buffer is complete here because disposing the LZMA stream flushed it.
            var bytes = data.ToArray();
            output.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Распаковка одного файла .lzma (например, архивного лога)
        /// </summary>
        public static byte[] DecompressFromTarLzma(byte[] data)
        {
            // Decodes one .lzma stream in memory, with no tar step.
            using (var input = new MemoryStream(data))
            using (var output = new MemoryStream())
            {
                DecompressLzma(input, output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Распаковка архива .tar.lzma в папку
        /// </summary>
        public static bool DecompressFromTarLzma(string archive, string destDirectory)
        {
            try
            {
                using (var input = File.OpenRead(archive))
                using (var tar = new MemoryStream())
                {
                    // The whole tar is decompressed into memory, then rewound so TarReader reads
                    // from its start.
                    DecompressLzma(input, tar);
                    tar.Position = 0;
                    Directory.CreateDirectory(destDirectory);
                    // Entries keep their folder paths and replace existing files.
                    using (var reader = TarReader.Open(tar))
                        reader.WriteAllToDirectory(destDirectory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a short header or a bad tar, is logged and reported as
                // false.
                Logs.Updater.Error("Не удалось распаковать {0}: {1}", archive, ex.ToString());
                return false;
            }
        }

        static void DecompressLzma(Stream input, Stream output)
        {
            // Thirteen bytes make up the header: 5 property bytes and the 8-byte uncompressed
            // length written by CompressToLzma.
            var header = new byte[13];
            if (input.Read(header, 0, 13) != 13)
                throw new InvalidDataException("Файл lzma короче заголовка");
            var properties = new byte[5];
            Array.Copy(header, properties, 5);
            // The compressed size is everything after the header, so the input must start at the
            // header. The decoder stops at the stored uncompressed length.
            using (var lzma = new LzmaStream(properties, input, input.Length - 13, BitConverter.ToInt64(header, 5)))
                lzma.CopyTo(output);
        }

        public static bool UnzipFile(string directory, string fileName)
        {
            // The whole archive is read into memory, and it is extracted into the same folder it
            // was read from.
            return UnzipFile(directory, File.ReadAllBytes(Path.Combine(directory, fileName)));
        }

        public static bool UnzipFile(string directory, byte[] data)
        {
            try
            {
                using (var stream = new MemoryStream(data))
                using (var archive = ZipArchive.Open(stream))
                    archive.WriteToDirectory(directory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a damaged archive, is logged and returns false.
                Logs.Main.Error("Не удалось распаковать архив в {0}: {1}", directory, ex.ToString());
                return false;
            }
        }

        #endregion

        #region Загрузка файлов с сервера

        /// <summary>
        /// Server addresses. GetFile reads only the "HttpUpdater" entry; if it is missing, the
        /// KeyNotFoundException is caught in GetFile and the result is 0.
        /// </summary>
        private readonly Dictionary<string, IP_address> _ip;

        /// <summary>
        /// Ход загрузки: текст ({0} - файл, {1} - ошибка), файл, ошибка. Текст "Не вдалося..." - неудача
        /// </summary>
        public event Action<string, string, string> LoadProcessOnChanged;

        /// <summary>
        /// Defaults the protocol to HTTP.
        /// </summary>
        public Helper(Dictionary<string, IP_address> ip, ServerInterface server) : this(ip, TypeProtocol.HTTP, server)
        {
        }

        /// <summary>
        /// Файлы берутся с сервера обновлений (IP["HttpUpdater"]) запросом /download/file, как в ServiceServer
        /// </summary>
        public Helper(Dictionary<string, IP_address> ip, TypeProtocol protocol, ServerInterface server)
        {
            _ip = ip;
        }

        /// <summary>
        /// Загрузка файла в папку: 100 - загружен, -1 - файла нет на сервере, 0 - не удалось (повторить позже).
        /// Без overwrite уже загруженный файл не перекачивается.
        /// </summary>
        public int GetFile(string fileName, string destDirectory, bool overwrite, bool asBase64)
        {
            var path = Path.Combine(destDirectory, fileName);
            // An existing file counts as loaded and returns 100 without contacting the server.
            if (!overwrite && File.Exists(path))
                return 100;
            try
            {
                // The base64 flag picks the endpoint. The file name is URL-escaped so spaces and
                // other special characters stay within the query value.
                string urlPath = asBase64 ? "/download/file-base64" : "/download/file", query = "?file_name=" + Uri.EscapeDataString(fileName) + "&request_type=80";
                var request = (HttpWebRequest)WebRequest.Create(_ip["HttpUpdater"].Domain + urlPath + query);
                // signed as ServiceServer signs its requests to the same server
                request.Headers["sign"] = Terminal.Providers.Network.ServiceServer.EnCrypt(urlPath + query);
                // The request may take up to 60 s before it fails with a WebException and the
                // result is 0.
                request.Timeout = 60000;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var body = new MemoryStream())
                {
                    // 204 means the server has no such file. The result is -1 and nothing is
                    // written.
                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        LoadProcessOnChanged?.Invoke("Не вдалося завантажити файл {0}: {1}", fileName, "відсутній на сервері");
                        return -1;
                    }
                    // The body is buffered in full before anything is written, so a failed read
                    // leaves no partial file.
                    stream.CopyTo(body);
                    Directory.CreateDirectory(destDirectory);
                    // The base64 body is read as ASCII text and decoded to bytes. The target
                    // folder is created when missing.
                    File.WriteAllBytes(path, asBase64 ? Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(body.ToArray())) : body.ToArray());
                }
                LoadProcessOnChanged?.Invoke("Завантажено файл {0}", fileName, null);
                return 100;
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
            {
                // 404 is treated the same as 204 and returns -1.
                LoadProcessOnChanged?.Invoke("Не вдалося завантажити файл {0}: {1}", fileName, "відсутній на сервері");
                return -1;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a timeout, bad base64 or a disk error, is logged and
                // returns 0, so the caller can retry later.
                Logs.Networking.Warning("Не удалось загрузить файл {0}: {1}", fileName, ex.Message);
                LoadProcessOnChanged?.Invoke("Не вдалося завантажити файл {0}: {1}", fileName, ex.Message);
                return 0;
            }
        }

        #endregion
    }
}
