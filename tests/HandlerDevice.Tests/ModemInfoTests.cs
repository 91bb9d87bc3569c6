using System;
using SRODL.Events;
using Stubs;
using Xunit;

namespace HandlerDevice.Tests
{
    public class ModemInfoTests
    {
        [Fact]
        public void GetIMEI_WithoutSession_IsFreeOfEchoAndOk()
        {
            using GsmModem standIn = ConnectionTests.StartStandIn();
            ATModem modem = ConnectionTests.NewModem(standIn);

            // GetIMEI answers before Connect and leaves the modem disconnected, with the echo and
            // the final OK stripped from the value.
            Assert.Equal("351234567890123", modem.GetIMEI());
            Assert.False(modem.Connected);
        }

        [Fact]
        public void Identity_ComesFromTheModem_AndAnErrorIsNotReported()
        {
            using GsmModem standIn = ConnectionTests.StartStandIn();
            standIn.Manufacturer = "WAVECOM";
            standIn.Model = "FASTRACK";
            standIn.SerialNo = "356789012345678";
            // An empty value makes GetImsi return Connection.VALUE_NOT_REPORTED rather than throw.
            standIn.Imsi = "";
            standIn.SwVersion = "R7.46";
            ATModem modem = ConnectionTests.NewModem(standIn);
            modem.Timeout = 500;
            modem.Connect();

            Assert.Equal("WAVECOM", modem.GetManufacturer());
            Assert.Equal("FASTRACK", modem.GetModel());
            Assert.Equal("356789012345678", modem.GetSerialNo());
            Assert.Equal(Connection.VALUE_NOT_REPORTED, modem.GetImsi());
            Assert.Equal("R7.46", modem.GetSwVersion());

            // uma resposta cortada antes do OK não passa por completa
            standIn.StopBeforeResult = true;
            Assert.Throws<TimeoutException>(() => modem.GetManufacturer());
            modem.Disconnect();
        }

        [Fact]
        public void Status_SignalBatteryAndRoaming()
        {
            using GsmModem standIn = ConnectionTests.StartStandIn();
            standIn.Rssi = 17;
            standIn.BatteryLevel = 64;
            // Status 5 comes back as the roaming text asserted below.
            standIn.RegistrationStatus = 5;
            ATModem modem = ConnectionTests.NewModem(standIn);
            int gsmLevel = -1;
            string networkStatus = null;
            // Hooked before Connect; the values raised through these events match what the getters
            // return.
            modem.GSMEvent += e => gsmLevel = e.Level;
            modem.NetworkStatusEvent += e => networkStatus = e.Status;
            modem.Connect();

            Assert.Equal(17, modem.GetSignalLevel());
            Assert.Equal(17, gsmLevel);
            Assert.Equal(64, modem.GetBatteryLevel());
            Assert.Equal("GSM: Registado em rede estrangeira - Roaming", modem.GetNetworkRegistry());
            Assert.Equal("GSM: Registado em rede estrangeira - Roaming", networkStatus);
            modem.Disconnect();
        }
    }
}
