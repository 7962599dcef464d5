/*
 * Turns a Mono.Unix FilePermissions value into Ukrainian text with one line per flag name. The
 * names come from the enum's own ToString output. A name without a matching case is only logged as
 * a warning.
 */
using Terminal.Service.Logging;
using Mono.Unix.Native;
using System.Linq;
using System.Text;
using System;

namespace Rescuer.Client.Entities
{
    public static class Extensions
    {
        public static string TransformFilePermission(this FilePermissions permissions)
        {
            // For a flags enum, ToString gives comma-separated member names, and a composite name
            // such as S_IRWXU appears when all of its bits are set. For example, 0644 yields
            // S_IRUSR, S_IWUSR, S_IRGRP and S_IROTH, so the result has four lines. A value that
            // cannot be spelled with names comes back as a number and lands in the default case.
            string[] flags = permissions.ToString().Split(',').Select(x => x.Trim()).ToArray();
            // 500 is only the initial capacity; the builder grows if the descriptions exceed it.
            StringBuilder result = new StringBuilder(500);

            for (int i = 0; i < flags.Length; i++)
            {
                switch (flags[i])
                {
                    case "ACCESSPERMS"      : result.Append("дозвіл для всіх користувачів, груп та інших читати, писати та виконувати (0777)").Append(Environment.NewLine); break;
                    case "ALLPERMS"         : result.Append("всі дозволи увімкнені, включаючи індетифікатор користувача та ідентифікатор групи для бітів виконання (07777)").Append(Environment.NewLine); break;
                    case "DEFFILEMODE"      : result.Append("дозвіл на запис і читання власнику, групі та іншим (0666)").Append(Environment.NewLine); break;
                    case "S_IFBLK"          : result.Append("блочний пристрій").Append(Environment.NewLine); break;
                    case "S_IFCHR"          : result.Append("символьний пристрій").Append(Environment.NewLine); break;
                    case "S_IFDIR"          : result.Append("папка").Append(Environment.NewLine); break;
                    case "S_IFIFO"          : result.Append("перший прийшов - перший вийшов (FIFO)").Append(Environment.NewLine); break;
                    case "S_IFLNK"          : result.Append("символічне посилання").Append(Environment.NewLine); break;
                    case "S_IFMT"           : result.Append("бітова маска для типу файла \"бітове поле\"").Append(Environment.NewLine); break;
                    case "S_IFREG"          : result.Append("регулярний файл").Append(Environment.NewLine); break;
                    case "S_IFSOCK"         : result.Append("сокет").Append(Environment.NewLine); break;
                    case "S_IRGRP"          : result.Append("дозвіл для групи читати").Append(Environment.NewLine); break;
                    case "S_IROTH"          : result.Append("дозвіл для інших читати").Append(Environment.NewLine); break;
                    case "S_IRUSR"          : result.Append("дозвіл для власника читати").Append(Environment.NewLine); break;
                    case "S_IRWXG"          : result.Append("дозвіл для групи читати, писати і виконувати").Append(Environment.NewLine); break;
                    case "S_IRWXO"          : result.Append("дозвіл для інших читати, писати і виконувати").Append(Environment.NewLine); break;
                    case "S_IRWXU"          : result.Append("дозвіл для власника читати, писати і виконувати").Append(Environment.NewLine); break;
                    case "S_ISGID"          : result.Append("режим set-group-id, який вказує на те, що ефективний ідентифікатор групи будь-якого користувача, який виконує файл, має бути таким же, як і група файлу").Append(Environment.NewLine); break;
                    case "S_ISUID"          : result.Append("режим set-group-id, який вказує на те, що ефективний ідентифікатор групи будь-якого користувача, який виконує файл, має бути таким же, як і власника файлу").Append(Environment.NewLine); break;
                    case "S_ISVTX"          : result.Append("набір липких біт").Append(Environment.NewLine); break;
                    case "S_IWGRP"          : result.Append("дозвіл групі писати").Append(Environment.NewLine); break;
                    case "S_IWOTH"          : result.Append("дозвіл іншим писати").Append(Environment.NewLine); break;
                    case "S_IWUSR"          : result.Append("дозвіл власнику писати").Append(Environment.NewLine); break;
                    case "S_IXGRP"          : result.Append("дозвіл групі виконувати").Append(Environment.NewLine); break;
                    case "S_IXOTH"          : result.Append("дозвіл іншим виконувати").Append(Environment.NewLine); break;
                    case "S_IXUSR"          : result.Append("дозвіл власнику виконувати").Append(Environment.NewLine); break;
                    // Unknown names add no text, so such a value can produce an empty string and
                    // still return normally.
                    default                 : Logs.Warning(flags[i] + " is unexpected permission file flag"); break;
                }
            }

            // Every appended description ends with a newline, so any non-empty result ends with
            // one too.
            return result.ToString();
        }
    }
}
