/* Stand-in for the GSM modem: starts GsmModem on a pseudo-terminal and links <link path> to it.
 * dotnet run --project stubs/GsmModem -- <link path> [--pin PIN] [--inbox FILE] [--tracker FILE] */

using System;
using System.IO;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("uso: GsmModem <link> [--pin PIN] [--inbox FICHEIRO] [--tracker FICHEIRO]");
                return 2;
            }

            string link = args[0];
            GsmModem modem = new GsmModem { Output = Console.Out };
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--pin":
                        modem.Pin = args[i + 1];
                        break;
                    case "--inbox":
                        foreach (string pdu in File.ReadAllLines(args[i + 1]))
                        {
                            if (pdu.Trim().Length > 0)
                                modem.Store(pdu.Trim());
                        }
                        break;
                    case "--tracker":
                        modem.TrackerText = File.ReadAllText(args[i + 1]).Trim();
                        break;
                }
            }

            modem.Start();
            File.Delete(link);
            File.CreateSymbolicLink(link, modem.PortName);
            Console.WriteLine("{0} -> {1}", link, modem.PortName);

            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
