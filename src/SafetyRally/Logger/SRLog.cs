using System;
using log4net;
using log4net.Core;

namespace SafetyRally.Logger
{
    /// <summary>
    /// Log do SafetyRally obtido do LogManager do log4net para um tipo
    /// </summary>
    public class SRLog : LogImpl, ISRLog
    {
        public SRLog(Type type)
            : base(LogManager.GetLogger(type).Logger)
        {
        }
    }
}
