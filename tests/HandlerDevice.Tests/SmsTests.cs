using System;
using System.Collections.Generic;
using System.Linq;
using SRODL.ClassDefinition.SMS;
using SRODL.Exceptions.ModemProtocols;
using Stubs;
using Xunit;

namespace HandlerDevice.Tests
{
    public class SmsTests
    {
        /// <summary>
        /// Single carries the text Chegada ao CP3; Part1 and Part2 together carry Prova adiada para
        /// amanha.
        /// </summary>
        private const string Single =
            "0791539111161616040C915391125487680000621110214300000E4374F91C268741E13768089D01";
        private const string Part1 =
            "0791539111161616440C91539113112232000062111021430000150608041234020150F9DB1E0685C9E930390C02";
        private const string Part2 =
            "0791539111161616440C915391131122320000621110214300001306080412340202F0B03C0C0AB7C36E7418";
        // uma SMS-DELIVER cortada a meio: não se consegue ler
        private const string Broken = "0791539111161616040C91539112548768";
        private const string Report =
            "079153911116161606050C91539121436587621110214300006211102143000000";

        [Fact]
        public void Storage_ReadsFromTheStoreSet_AndNothingBeforeConnect()
        {
            using GsmModem standIn = ConnectionTests.StartStandIn();
            standIn.Store(Single);
            ATModem modem = ConnectionTests.NewModem(standIn);
            LinkedList<IncomingMessage> messages = new LinkedList<IncomingMessage>();

            // Each of these three calls checks the session first and throws NotConnectedException.
            Assert.Throws<NotConnectedException>(() => modem.SetStorageSIM());
            Assert.Throws<NotConnectedException>(() => modem.SendMessage(new OutgoingMessage("+351912345678", "x")));
            Assert.Throws<NotConnectedException>(() => modem.ReadMessages(messages, 0));

            modem.Connect();
            Assert.True(modem.SetStorageMEM());
            modem.ReadMessages(messages, 0);
            Assert.Empty(messages);

            Assert.True(modem.SetStorageSIM());
            modem.ReadMessages(messages, 0);
            Assert.Equal("Chegada ao CP3", Assert.Single(messages).Text);
            modem.Disconnect();
        }

        [Fact]
        public void SendMessage_OnePdu_ThenTwoPartsOfOneReference()
        {
            using GsmModem standIn = ConnectionTests.StartStandIn();
            ATModem modem = ConnectionTests.NewModem(standIn);
            List<string> sent = new List<string>();
            List<string> commandsSent = new List<string>();
            List<string> commandsReceived = new List<string>();
            modem.DataSentEvent += e => sent.Add(e.Data);
            modem.CommandSentEvent += e => commandsSent.Add(e.Command);
            modem.CommandReceivedEvent += e => commandsReceived.Add(e.Command);
            modem.Connect();

            OutgoingMessage msg = new OutgoingMessage("+351912345678", "Partida adiada 15 min");
            modem.SendMessage(msg);

            string pdu = Assert.Single(standIn.SentPdus);
            Assert.Equal(msg.GetPDU(modem.SmscNumber, 0, 0), pdu);
            // AT+CMGS takes the PDU length in octets without the SMSC field, which the test takes
            // to be 8 octets. At 2 hex digits per octet, a PDU of 100 digits gives AT+CMGS=42.
            Assert.Contains("AT+CMGS=" + (pdu.Length / 2 - 8), standIn.Commands);
            // The reference matches the +CMGS: 1 reply checked below.
            Assert.Equal(1, msg.RefNo);
            Assert.NotEqual(DateTime.MinValue, msg.DispatchDate);
            Assert.Equal("[+351912345678]-Partida adiada 15 min", Assert.Single(sent));
            // The command event reports the command with a trailing dot.
            Assert.Contains("AT+CMGS=" + (pdu.Length / 2 - 8) + ".", commandsSent);
            Assert.Contains(commandsReceived, c => c.Contains("+CMGS: 1"));

            modem.SendMessage(new OutgoingMessage("+351912345678", new string('x', 200)));
            string[] parts = standIn.SentPdus.Skip(1).ToArray();
            Assert.Equal(2, parts.Length);
            // depois do SMSC (8 octetos), primeiro octeto, TP-MR, destino (8), PID, DCS e UDL: o cabeçalho
            string header1 = parts[0].Substring(42, 14);
            string header2 = parts[1].Substring(42, 14);
            Assert.Matches("^060804[0-9A-F]{4}0201$", header1);
            // Both parts share everything but the last octet, the part number.
            Assert.Equal(header1.Substring(0, 12) + "02", header2);
            modem.Disconnect();
        }

        [Fact]
        public void ReadMessages_JoinsPartsReportsStatusAndEmptiesTheStore()
        {
            using GsmModem standIn = ConnectionTests.StartStandIn();
            foreach (string pdu in new[] { Single, Broken, Part1, Report, Part2 })
                standIn.Store(pdu);
            ATModem modem = ConnectionTests.NewModem(standIn);
            List<string> received = new List<string>();
            modem.DataReceivedEvent += e => received.Add(e.Data);
            modem.Connect();

            LinkedList<IncomingMessage> messages = new LinkedList<IncomingMessage>();
            // The list gets the single message and the joined parts, in that order. Broken is
            // dropped without an exception and the report only reaches DataReceivedEvent. Every
            // consumed PDU, Broken included, is deleted.
            modem.ReadMessages(messages, 0);

            Assert.Equal(2, messages.Count);
            Assert.Equal("+351921457886", messages.First.Value.Sender);
            Assert.Equal("Chegada ao CP3", messages.First.Value.Text);
            Assert.Equal("+351931112223", messages.Last.Value.Sender);
            Assert.Equal("Prova adiada para amanha", messages.Last.Value.Text);
            Assert.Contains("[+351912345678] - Relatório [Entregue]", received);
            Assert.Equal(0, standIn.StoredCount("SM"));

            // uma parte listada antes da primeira não se junta, mas também não se perde
            standIn.Store(Part2);
            standIn.Store(Part1);
            messages.Clear();
            modem.ReadMessages(messages, 0);
            Assert.Empty(messages);
            Assert.Equal(2, standIn.StoredCount("SM"));
            modem.Disconnect();
        }
    }
}
