// Stand-in for the host SDK's logger (DataIO.Logger): it hands every message on to NLog.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using NLog;

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        private readonly NLog.Logger _logger;

        public DAIOLogger(NLog.Logger logger)
        {
            _logger = logger;
        }

        public void Info(string message, params object[] args)
        {
            _logger.Info(message, args);
        }

        public void Error(string message, params object[] args)
        {
            _logger.Error(message, args);
        }
    }

    public static class DAIOLogManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger(LogManager.GetLogger(new StackFrame(1).GetMethod().DeclaringType.FullName));
        }
    }
}
