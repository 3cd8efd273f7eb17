/*
 * Forwards messages and optional exceptions to one log4net logger at the Debug, Info, Warn and
 * Error levels.
 */
using log4net;
using System;
using System.Reflection;
using System.Web;

namespace FastPACSAdmin.Helpers
{
    public class LogHelper
    {
        /// <summary>
        /// Inside this static initializer, GetCurrentMethod yields LogHelper itself, so every
        /// message is logged under LogHelper's logger name, whoever calls.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void Debug(string message)
        {
            log.Debug(message);
        }

        public static void Debug(string message, Exception ex)
        {
            log.Debug(message, ex);
        }

        public static void Info(string message)
        {
            log.Info(message);
        }

        public static void Warning(string message)
        {
            log.Warn(message);
        }

        public static void Error(string message)
        {
            log.Error(message);
        }

        public static void Error(string message, Exception ex)
        {
            log.Error(message, ex);
        }
    }
}
