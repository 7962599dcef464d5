// Start of one device stand-in for a run by hand: hosts the device named on the command line (CcNetValidator,
// CcTalkCoinAcceptor or AtModem) on a pseudo-terminal, prints the pty's path and takes the device's actions from
// standard input, a line each: "note 50" (a note of that value into the validator), "out" / "in" (its cassette
// taken out / put back), "coin 7" (a coin into that channel of the coin acceptor).
using System;

namespace Stubs.Devices
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using var device = (PtyDevice)Activator.CreateInstance(Type.GetType("Stubs.Devices." + args[0], true));
            Console.WriteLine(device.SlavePath);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var word = line.Split(' ');
                if (device is CcNetValidator validator && word[0] == "note")
                    validator.InsertNote((byte)Array.FindIndex(validator.Bills, b => b.Value * Math.Pow(10, b.Power) == int.Parse(word[1])));
                else if (device is CcNetValidator cassette && (word[0] == "out" || word[0] == "in"))
                    cassette.CassetteRemoved = word[0] == "out";
                else if (device is CcTalkCoinAcceptor coins && word[0] == "coin")
                    coins.InsertCoin(byte.Parse(word[1]));
            }
        }
    }
}
