using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Terminal.Entities;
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

        [Fact]
        public void WrapperIpBodyRoundTripsThroughBinaryFormatter()
        {
            // The WrapperIP setting as ApplicationConfig.LoadIpWrapper reads it: Base64 of a BinaryFormatter dictionary.
            var ip = new Dictionary<string, IP_address> { { "ConnectionPlan1", new IP_address { Domain = "http://127.0.0.1", Port = 8080 } } };
            var wrapper = new WrapperIP();
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, ip);
                wrapper.Body = Convert.ToBase64String(stream.ToArray());
            }

            using (var stream = new MemoryStream(Convert.FromBase64String(wrapper.Body)))
            {
                var loaded = (Dictionary<string, IP_address>)new BinaryFormatter().Deserialize(stream);
                Assert.Equal("http://127.0.0.1", loaded["ConnectionPlan1"].Domain);
                Assert.Equal(8080, loaded["ConnectionPlan1"].Port);
            }
        }
    }
}
