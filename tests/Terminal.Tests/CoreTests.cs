using System;
using System.IO;
using System.Text;
using Terminal.Service.Loging;
using Xunit;

namespace Terminal.Tests
{
    public class CoreTests
    {
        [Fact]
        public void LogLineLandsInItsDailyFileInCp1251()
        {
            string marker = "Платіж " + Guid.NewGuid().ToString("N");
            Logs.Main.Info("Перевірка {0}", marker);

            string file = Path.Combine(LogTypeDirectory.GetFullDirectory(LogType.Usual), DateTime.Now.ToString("yyyyMMdd") + ".log");
            byte[] bytes = File.ReadAllBytes(file);
            string text = Encoding.GetEncoding(1251).GetString(bytes);
            Assert.Contains("][Info][", text);
            Assert.Contains("Перевірка " + marker, text);
        }
    }
}
