/*
 * Standalone extension helpers for number formatting, stack trace shortening, string reversal, hex
 * dumps and pool thread naming; none share state beyond the invariant culture field.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace Terminal.Entities {
    public static class Extentions {
        private static CultureInfo enUsCulture = CultureInfo.InvariantCulture;

        public static string ToCurrencyString(this float number) {
            // Invariant culture with "0.##" gives at most two decimals, a dot separator and no
            // trailing zeros: 12.5 prints "12.5", 3.456 prints "3.46", 7 prints "7".
            return string.Format(enUsCulture, "{0:0.##}", number);
        }

        public static string ToCurrencyString(this decimal number) {
            return string.Format(enUsCulture, "{0:0.##}", number);
        }

        public static string ToShortString(this ThreadAbortException exception) {
            string[] strs = exception.StackTrace.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            StringBuilder sb = new StringBuilder(500);
            sb.Append(exception.Message);
            // cnt switches on at the first Terminal frame, so frames before it are dropped and
            // each later non-matching frame becomes a single "-" line.
            for (int i = 0, cnt = 0; i < strs.Length; i++) {
                if (strs[i].Contains("at Terminal.")) {
                    sb.Append("\r\n").Append(strs[i]);
                    cnt = 1;
                }
                else if (cnt > 0) sb.Append("\r\n").Append("-");
            }
            // If little more than a short message was appended, the full exception text is
            // returned instead.
            if (sb.Length > 10)
                return sb.ToString();
            else
                return exception.ToString();
        }

        public static string ReverseString(this String input) {
            return new string(Enumerable.Reverse(input.ToCharArray()).ToArray()); // C# 14 would bind array.Reverse() to the in-place Span one
        }

        public static string ToHexString(this byte[] buffer, int startIndex = 0, int length = 0) {
            if (buffer == null) return "[NULL]";
            StringBuilder result = new StringBuilder(200);
            // A zero length or a range past the end falls back to dumping from startIndex to the
            // end; bytes print as "[0A FF]".
            if (startIndex + length > buffer.Length || length == 0)
                return result.Append('[').Append(BitConverter.ToString(buffer, startIndex).Replace('-', ' ')).Append(']').ToString();
            else
                return result.Append('[').Append(BitConverter.ToString(buffer, startIndex, length).Replace('-', ' ')).Append(']').ToString();
        }

        public static void SetName(this Thread thread, string newName) {
            // Renames only a thread that still has exactly that name, so a thread that already has
            // another name keeps it.
            if (thread.Name == "Thread Pool Worker")
                thread.Name = newName;
        }
    }
}
