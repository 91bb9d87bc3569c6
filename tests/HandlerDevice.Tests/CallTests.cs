using System;
using System.Collections.Generic;
using System.Linq;
using SRODL.Exceptions.ModemProtocols;
using SRODL.Interfaces;
using Stubs;
using Xunit;

namespace HandlerDevice.Tests
{
    public class CallTests
    {
        [Fact]
        public void VoiceCall_DialsAndHangsUp_AndRefusesAShortNumber()
        {
            using GsmModem standIn = ConnectionTests.StartStandIn();
            ATModem modem = ConnectionTests.NewModem(standIn);
            modem.Timeout = 500;
            modem.Connect();

            Assert.Throws<InvalidNumberException>(() => modem.MakeVoiveCall("912345678"));
            Assert.DoesNotContain(standIn.Commands, c => c.StartsWith("ATD"));

            modem.MakeVoiveCall("+351912345678");
            Assert.Equal("ATD+351912345678;", standIn.Commands.Last());
            modem.HangUpVoiceCall();
            Assert.Equal("ATH", standIn.Commands.Last());

            // sem o OK, a chamada não passa por feita
            standIn.StopBeforeResult = true;
            Assert.Throws<TimeoutException>(() => modem.MakeVoiveCall("+351912345678"));
            modem.Disconnect();
        }

        [Fact]
        public void DataCall_CommandGivesTheUnitsFirstRecordAsPosition()
        {
            using GsmModem standIn = ConnectionTests.StartStandIn();
            standIn.TrackerText = TrackerProtocol.Records;
            ATModem modem = ConnectionTests.NewModem(standIn);
            modem.Timeout = 500;
            List<IPosition> positions = new List<IPosition>();
            modem.PositionReceivedEvent += e => positions.Add(e.Position);
            modem.Connect();

            modem.MakeDataCall("+351912345678");
            Assert.Equal("ATD+351912345678", standIn.Commands.Last());

            IPosition nova;
            string answer = modem.SendCommandDataCall("$POS#", new TrackerProtocol(), out nova);
            Assert.Equal("$P,1,38.70,-9.10,50#", answer);
            Assert.Equal(1, nova.Razao);
            Assert.Equal(38.70m, nova.Latitude);
            Assert.Same(nova, Assert.Single(positions));
            Assert.Equal("$POS#", Assert.Single(standIn.DataReceived));
            modem.ClearBuffer();
            // Raising a position by hand fires PositionReceivedEvent again, so the list grows from
            // one position to two.
            modem.ManualDespoletaPosicaoRecebida(nova);
            Assert.Equal(2, positions.Count);

            modem.HangUpDataCall();
            Assert.Equal("ATH", standIn.Commands.Last());

            // sem o CONNECT, a chamada de dados não passa por feita
            standIn.StopBeforeResult = true;
            Assert.Throws<TimeoutException>(() => modem.MakeDataCall("+351912345678"));
            modem.Disconnect();
        }
    }
}
