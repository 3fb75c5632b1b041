/*
 * Keeps log output in memory through the GAppMemoryTarget base and formats exception lines for a
 * single call. AddSelfWhenEnabled registers the target for all loggers at Info level and above,
 * but only when StorageLogsLimit is positive. The target renders each event with the layout set
 * there.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Telvovio.App.Server;
using NLog;
using NLog.Layouts;
using NLog.Config;
using NLog.Targets;

namespace Telvovio.Aib.Server
{
    public sealed class AibMemoryTarget : GAppMemoryTarget
    {
        protected override string FormatMessage(LogEventInfo logEvent)
        {
            return Layout.Render(logEvent);
        }

        public static string FormatAibException(Exception exc, IAibCallContext callContext)
        {
            // Produces "<timestamp> Error <request id> [<module>.<method>] <exception text>", with
            // the timestamp in local time and four fractional-second digits.
            return FormatMessage_Internal(exc.ToString(), DateTime.Now, "Error",
                callContext.RequestID, callContext.Module.ToString(), callContext.SoapMethodName);
        }

        private static string FormatMessage_Internal(string message, DateTime timeStamp, string level,
            string requestID, string module, string methodName)
        {
            return $"{timeStamp:yyyy-MM-dd HH:mm:ss.ffff} {level} {requestID} [{module}.{methodName}] {message}";
        }

        public static bool MemoryLoggingEnabled => AibConfig.StorageLogsLimit > 0;

        [SuppressMessage("Style", "IDE0017:Simplify object initialization")]
        public static void AddSelfWhenEnabled(LogFactory factory)
        {
            if (MemoryLoggingEnabled)
            {
                var aibMemoryTarget = new AibMemoryTarget();
                aibMemoryTarget.Layout =
                    @"[${scopeproperty:item=request_nr}] ${longdate}|${level}|${threadid}|${logger}|${message}|${onexception:EXCEPTION OCCURRED\:${exception:format=type,message,method:maxInnerExceptionLevel=5:innerFormat=shortType,message,method}}";
                factory.Configuration.AddTarget("MemoryTarget", aibMemoryTarget);
                factory.Configuration.LoggingRules.Add(new LoggingRule("*", LogLevel.Info, aibMemoryTarget));
            }
        }
    }
}
