// Stand-in for the game SisGame.exe that GameController starts (`mono --debug SisGame.exe <args>` in
// work/Game): a short game that plays itself and speaks to the kiosk's WCF host (IWcfService on
// http://127.0.0.1:10135, SOAP 1.1 as BasicHttpBinding sends it) with the two operations of the contract:
// Hide() once it is loaded, SendStatistic(status, score, gameTime, currencies) when it is over.
// Arguments as GameController gives them: [touch=<device>] pointMaxScore pointMinTime networkMaxScore
// networkMinTime width height. Built by Game.csproj (net48, in Terminal.sln) into work/Game/.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SisGame
{
    internal static class Program
    {
        const string Address = "http://127.0.0.1:10135/";
        const string Contract = "http://tempuri.org/";
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Data = "http://schemas.datacontract.org/2004/07/GameWcfService";

        static int Main(string[] args)
        {
            var numbers = args.Where(a => !a.StartsWith("touch=")).Select(a => double.Parse(a, CultureInfo.InvariantCulture)).ToArray();
            if (numbers.Length < 6)
            {
                Console.Error.WriteLine("usage: SisGame.exe [touch=<device>] pointMaxScore pointMinTime networkMaxScore networkMinTime width height");
                return 2;
            }
            Console.WriteLine("screen {0}x{1}, record of the point {2} in {3} s, of the network {4} in {5} s",
                numbers[4], numbers[5], numbers[0], numbers[1], numbers[2], numbers[3]);

            Call("Hide", new XElement[0]);

            // The game: a ball falls through 20 rows onto a paddle that moves one step toward it per row;
            // ten balls, 10 points a catch.
            var random = new Random();
            var clock = Stopwatch.StartNew();
            int score = 0;
            for (int ball = 0; ball < 10; ball++)
            {
                int x = random.Next(0, 40), paddle = random.Next(0, 40);
                for (int row = 0; row < 20; row++)
                {
                    paddle += Math.Sign(x - paddle);
                    Thread.Sleep(10);
                }
                bool caught = Math.Abs(x - paddle) <= 1;
                if (caught) score += 10;
                Console.WriteLine("ball {0}: {1}", ball + 1, caught ? "caught" : "missed");
            }
            int gameTime = Math.Max(1, (int)clock.Elapsed.TotalSeconds);

            XElement result = Call("SendStatistic", new[]
            {
                new XElement(XName.Get("status", Contract), 1), new XElement(XName.Get("score", Contract), score),
                new XElement(XName.Get("gameTime", Contract), gameTime), new XElement(XName.Get("currencies", Contract)),
            });
            Console.WriteLine("score {0} in {1} s; answer {2}: place in the network {3}, at the point {4}", score, gameTime,
                Value(result, "Result"), Value(result, "PlaceRatingSistema"), Value(result, "PlaceRatingPoint"));
            return 0;
        }

        static string Value(XElement parent, string name) => parent?.Descendants(Data + name).FirstOrDefault()?.Value;

        // One SOAP call; returns the <operation>Result element of the answer (null for a void operation).
        static XElement Call(string operation, XElement[] parameters)
        {
            var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XElement(Soap + "Body", new XElement(XName.Get(operation, Contract), parameters)));
            byte[] body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            var request = (HttpWebRequest)WebRequest.Create(Address);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"" + Contract + "IWcfService/" + operation + "\"");
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return XDocument.Parse(reader.ReadToEnd()).Descendants(XName.Get(operation + "Result", Contract)).FirstOrDefault();
        }
    }
}
