using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Terminal.Providers.Hardware.PosTerminal;
using Terminal.Providers.Hardware.PosTerminal.VirtualPos;
using Xunit;

namespace Terminal.Tests
{
    public class PrinterPosTests
    {
        [Fact]
        public void CardPaymentThroughVirtualPosIsApprovedWhenTheCardIsPresented()
        {
            IPos pos = new VirtualPos();
            Assert.True(pos.Init(out _, "profile", 60000, Path.GetTempPath()));
            string receipt = null;
            pos.OnTransReceiptGotten += r => receipt = r;
            // the "card" is presented a second after the payment starts
            Task.Delay(1000).ContinueWith(_ => File.WriteAllText("virtualPay", ""));
            var result = new List<string>();

            Assert.True(pos.Pay(result, 52300, "980", "17", "profile"));
            Assert.Contains("amount^52300", result);
            Assert.Contains("receipt^" + receipt, result);
            Assert.False(File.Exists("virtualPay"));
        }
    }
}
