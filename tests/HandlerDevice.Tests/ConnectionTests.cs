using System;
using System.Linq;
using System.Threading.Tasks;
using SafetyRally.Logger;
using SRODL.Exceptions.ModemProtocols;
using Stubs;
using Xunit;

namespace HandlerDevice.Tests
{
    public class ConnectionTests
    {
        internal static GsmModem StartStandIn(string pin = null)
        {
            GsmModem standIn = new GsmModem { Pin = pin };
            standIn.Start();
            return standIn;
        }

        internal static ATModem NewModem(GsmModem standIn)
        {
            return new ATModem { Port = standIn.PortName, Baud = 115200, Log = new SRLog(typeof(ConnectionTests)) };
        }

        [Fact]
        public void Connect_EntersThePin_ThenDisconnect()
        {
            using GsmModem standIn = StartStandIn("1234");
            ATModem modem = NewModem(standIn);
            modem.SimPin = "1234";

            Assert.True(modem.Connect());
            Assert.True(modem.Connected);
            string[] commands = standIn.Commands.ToArray();
            Assert.Contains("AT+CPIN=\"1234\"", commands);
            Assert.Contains("ATE0", commands);
            Assert.Contains("AT+CMGF=0", commands);
            Assert.Contains(commands, c => c.StartsWith("AT+CNMI="));

            modem.Disconnect();
            Assert.False(modem.Connected);
        }

        [Fact]
        public void Connect_ErrorPaths()
        {
            using (GsmModem standIn = StartStandIn("1234"))
            {
                ATModem modem = NewModem(standIn);
                // Neither failure leaves the modem connected, so the same instance can call
                // Connect again with another SimPin.
                Assert.Throws<NoPinException>(() => modem.Connect());

                modem.SimPin = "9999";
                Assert.Throws<InvalidPinException>(() => modem.Connect());
                Assert.False(modem.Connected);
            }

            using (GsmModem standIn = StartStandIn())
            {
                ATModem modem = NewModem(standIn);
                standIn.RegistrationStatus = 3;
                Assert.Throws<OopsException>(() => modem.Connect());

                // um estado que o Connect não conhece conta como tentativa falhada, não espera para sempre
                standIn.RegistrationStatus = 6;
                // If Connect never ends, Wait returns false after 60000 without throwing, so the
                // assertion fails instead of the test hanging. A faulted task surfaces as an
                // AggregateException wrapping the OopsException.
                AggregateException failed = Assert.Throws<AggregateException>(() => Task.Run(() => modem.Connect()).Wait(60000));
                Assert.IsType<OopsException>(failed.InnerException);

                standIn.RegistrationStatus = 1;
                Assert.True(modem.Connect());
                Assert.Throws<AlreadyConnectedException>(() => modem.Connect());
                modem.Disconnect();
                Assert.False(modem.Connected);
            }
        }
    }
}
