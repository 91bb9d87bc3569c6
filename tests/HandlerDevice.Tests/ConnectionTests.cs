using SafetyRally.Logger;
using Stubs;
using Xunit;

namespace HandlerDevice.Tests
{
    public class ConnectionTests
    {
        internal static ATModem NewModem(GsmModem standIn)
        {
            return new ATModem { Port = standIn.PortName, Baud = 115200, Log = new SRLog(typeof(ConnectionTests)) };
        }

        [Fact]
        public void Connect_ThenDisconnect()
        {
            using (GsmModem standIn = new GsmModem())
            {
                standIn.Start();
                ATModem modem = NewModem(standIn);

                Assert.True(modem.Connect());
                Assert.True(modem.Connected);
                modem.Disconnect();
                Assert.False(modem.Connected);
            }
        }
    }
}
