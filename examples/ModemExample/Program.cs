// Exemplo: ModemExample <porta> [pin] [destinatário texto]
using System;
using System.Collections.Generic;
using HandlerDevice;
using SafetyRally.Logger;
using SRODL.ClassDefinition.SMS;

public static class Program
{
    public static void Main(string[] args)
    {
        // BasicConfigurator attaches a console appender to the log4net root logger, so output from
        // SRLog becomes visible.
        log4net.Config.BasicConfigurator.Configure();

        // args[0] is required, and indexing it throws when the program gets no arguments. Port,
        // baud and log are set before Connect uses them.
        ATModem modem = new ATModem { Port = args[0], Baud = 115200, Log = new SRLog(typeof(Program)) };
        // The SIM PIN is set only when a second argument is given.
        if (args.Length > 1)
            modem.SimPin = args[1];
        modem.DataReceivedEvent += e => Console.WriteLine("Recebido: " + e.Data);

        modem.Connect();
        Console.WriteLine("Modem: {0} {1} {2} IMSI {3} versão {4}", modem.GetManufacturer(), modem.GetModel(),
                          modem.GetSerialNo(), modem.GetImsi(), modem.GetSwVersion());
        Console.WriteLine("Sinal {0}, bateria {1}, {2}", modem.GetSignalLevel(), modem.GetBatteryLevel(),
                          modem.GetNetworkRegistry());

        // A message is sent only when both the recipient and the text are given; a third argument
        // on its own is ignored.
        if (args.Length > 3)
            modem.SendMessage(new OutgoingMessage(args[2], args[3]));

        LinkedList<IncomingMessage> messages = new LinkedList<IncomingMessage>();
        // The list starts empty and is read only after ReadMessages has filled it.
        modem.ReadMessages(messages, 0);
        foreach (IncomingMessage msg in messages)
            Console.WriteLine("SMS de {0}: {1}", msg.Sender, msg.Text);

        modem.Disconnect();
    }
}
