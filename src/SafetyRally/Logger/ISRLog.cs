using log4net;

namespace SafetyRally.Logger
{
    /// <summary>
    /// Log do SafetyRally: as operações do ILog do log4net
    /// </summary>
    public interface ISRLog : ILog
    {
    }
}
