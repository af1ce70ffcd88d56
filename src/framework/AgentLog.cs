/*
 * Forwards level checks and messages to one log4net logger, while every trace method writes at
 * Info level to a second logger. The constructor picks that second logger from globalTraceLog,
 * then traceLog, then the logger named GlobalTrace, taking the first one that is not null. Level
 * checks reflect only the main logger, not the trace one.
 */
using System;
using log4net;

namespace com.branovik.agent.framework
{
    /// <summary>
    /// Wraps a log4net logger. Trace output goes to the agent-wide "GlobalTrace" logger unless another
    /// logger is handed in.
    /// </summary>
    public class AgentLog
    {
        private ILog log;
        private ILog globalTraceLog;

        public AgentLog(ILog log) : this(log, null, null)
        {
        }

        public AgentLog(ILog log, ILog globalTraceLog, ILog traceLog)
        {
            this.log = log;
            // For example, (log, null, myTrace) sends trace output to myTrace; the one-argument
            // constructor always ends at GlobalTrace.
            this.globalTraceLog = globalTraceLog ?? traceLog ?? LogManager.GetLogger("GlobalTrace");
        }

        public bool IsDebugEnabled { get { return log.IsDebugEnabled; } }
        public bool IsInfoEnabled { get { return log.IsInfoEnabled; } }
        public bool IsWarnEnabled { get { return log.IsWarnEnabled; } }
        public bool IsErrorEnabled { get { return log.IsErrorEnabled; } }

        public void Debug(object message) { log.Debug(message); }
        public void DebugFormat(string format, params object[] args) { log.DebugFormat(format, args); }
        public void Info(object message) { log.Info(message); }
        public void InfoFormat(string format, params object[] args) { log.InfoFormat(format, args); }
        public void Warn(object message) { log.Warn(message); }
        public void WarnFormat(string format, params object[] args) { log.WarnFormat(format, args); }
        public void Error(object message) { log.Error(message); }
        public void Error(object message, Exception exception) { log.Error(message, exception); }
        public void ErrorFormat(string format, params object[] args) { log.ErrorFormat(format, args); }
        /// <summary>
        /// TraceFormat and GlobalTraceFormat behave the same way; neither checks IsInfoEnabled
        /// first.
        /// </summary>
        public void TraceFormat(string format, params object[] args) { globalTraceLog.InfoFormat(format, args); }
        public void GlobalTrace(string message) { globalTraceLog.Info(message); }
        public void GlobalTraceFormat(string format, params object[] args) { globalTraceLog.InfoFormat(format, args); }
    }
}
