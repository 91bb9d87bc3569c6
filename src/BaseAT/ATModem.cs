/*
 * Supplies the AT-specific parts of a Connection. InitDeviceData first builds an ATSerialDriver
 * for the port with the five event handlers, then builds an ATProtocol on top of that driver, and
 * stores both in inherited fields.
 */
using SRODL.Events;

namespace HandlerDevice
{
    /// <summary>
    /// Modem AT: cria o SerialDriver e o Protocol da ligação
    /// </summary>
    public class ATModem : Connection
    {
        public override bool InitDeviceData(string port, int baud, int timeout, CommandReceivedEventHandler cmRcEv, CommandSentEventHandler cmSnEv, DataSentEventHandler dtSntEv, DataReceivedEventHandler dtRcEv, PositionReceivedEventHandler psRcEv)
        {
            // A timeout of zero or less selects the driver overload that takes no timeout.
            if (timeout > 0)
                serialDriver = new ATSerialDriver(port, baud, log, timeout, cmRcEv, cmSnEv, dtSntEv, dtRcEv, psRcEv);
            else
                serialDriver = new ATSerialDriver(port, baud, log, cmRcEv, cmSnEv, dtSntEv, dtRcEv, psRcEv);

            // The protocol is built after the driver because it is constructed around that driver
            // instance.
            atHandler = new ATProtocol(serialDriver, log);
            // The only return is true; failures surface as exceptions from the constructors.
            return true;
        }
    }
}
