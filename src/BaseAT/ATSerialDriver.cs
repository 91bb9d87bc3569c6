/*
 * Serial driver for AT modems that adds no behaviour of its own. Both constructors pass every
 * argument unchanged to the matching SerialDriver constructor: one takes an explicit timeout and
 * the other does not.
 */
using SafetyRally.Logger;
using SRODL.Events;

namespace HandlerDevice
{
    /// <summary>
    /// Porta série do modem, tal como definida no SerialDriver
    /// </summary>
    public class ATSerialDriver : SerialDriver
    {
        /// <summary>
        /// ATModem.InitDeviceData uses this overload when its timeout argument is zero or negative.
        /// </summary>
        public ATSerialDriver(string portName, int baudrate, ISRLog log, CommandReceivedEventHandler CommandReceivedEvent, CommandSentEventHandler CommandSentEvent, DataSentEventHandler DataSentEvent, DataReceivedEventHandler DataReceivedEvent, PositionReceivedEventHandler PosicaoEvent)
            : base(portName, baudrate, log, CommandReceivedEvent, CommandSentEvent, DataSentEvent, DataReceivedEvent, PosicaoEvent)
        {
        }

        /// <summary>
        /// ATModem.InitDeviceData uses this overload when its timeout is positive; the timeout
        /// comes right after the log, as in the base signature.
        /// </summary>
        public ATSerialDriver(string portName, int baudrate, ISRLog log, int timeout, CommandReceivedEventHandler CommandReceivedEvent, CommandSentEventHandler CommandSentEvent, DataSentEventHandler DataSentEvent, DataReceivedEventHandler DataReceivedEvent, PositionReceivedEventHandler PosicaoEvent)
            : base(portName, baudrate, log, timeout, CommandReceivedEvent, CommandSentEvent, DataSentEvent, DataReceivedEvent, PosicaoEvent)
        {
        }
    }
}
