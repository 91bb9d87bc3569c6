using SafetyRally.Logger;

namespace HandlerDevice
{
    /// <summary>
    /// Comandos AT do modem, tal como definidos no Protocol
    /// </summary>
    public class ATProtocol : Protocol
    {
        public ATProtocol(SerialDriver serialDriver, ISRLog log)
            : base(serialDriver, log)
        {
        }
    }
}
