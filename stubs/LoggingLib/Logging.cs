// Stand-in replacement for the outside library LoggingLib: the log events and the logger interface,
// written from what the server calls.
using System;

namespace LoggingLib
{
    /// <summary>
    /// Defines the event types, the logger interface and the event classes. Each LogEvent keeps a
    /// time, type, message and optional exception. Every subclass except LogErrorEvent stamps
    /// DateTime.Now and fixes its own type, and LogDebugEvent prefixes the message with the source
    /// type's name.
    /// </summary>
    public enum LogEventType { Debug, Information, Warning, NormalError, FatalError, External }

    public interface ILogger
    {
        void LogEvents(LogEvent logEvent);
    }

    /// <summary>
    /// Un evento di log: ora, tipo, messaggio ed eventuale eccezione.
    /// </summary>
    public class LogEvent
    {
        public DateTime Time { get; private set; }
        public LogEventType Type { get; private set; }
        public string Message { get; private set; }
        public Exception Exception { get; private set; }

        public LogEvent(string message, Exception exception, DateTime time, LogEventType type)
        {
            Message = message;
            Exception = exception;
            Time = time;
            Type = type;
        }

        public override string ToString()
        {
            return Time.ToString("yyyy-MM-dd HH:mm:ss") + " " + Type + ": " + Message + (Exception == null ? "" : " - " + Exception);
        }
    }

    public class LogErrorEvent : LogEvent
    {
        public LogErrorEvent(string message, Exception exception, DateTime time, LogEventType type) : base(message, exception, time, type) { }
    }

    public class LogDebugEvent : LogEvent
    {
        public LogDebugEvent(string message) : this(message, null, null) { }
        public LogDebugEvent(string message, Type source) : this(message, source, null) { }
        public LogDebugEvent(string message, Type source, Exception exception)
            : base(source == null ? message : source.Name + ": " + message, exception, DateTime.Now, LogEventType.Debug) { }
    }

    public class LogInformationEvent : LogEvent
    {
        public LogInformationEvent(string message) : base(message, null, DateTime.Now, LogEventType.Information) { }
    }

    public class LogWarningEvent : LogEvent
    {
        public LogWarningEvent(string message) : this(message, null) { }
        public LogWarningEvent(string message, Exception exception) : base(message, exception, DateTime.Now, LogEventType.Warning) { }
    }

    public class LogNormalErrorEvent : LogEvent
    {
        public LogNormalErrorEvent(string message) : this(message, null) { }
        public LogNormalErrorEvent(string message, Exception exception) : base(message, exception, DateTime.Now, LogEventType.NormalError) { }
    }

    public class LogFatalErrorEvent : LogEvent
    {
        public LogFatalErrorEvent(string message) : this(message, null) { }
        public LogFatalErrorEvent(string message, Exception exception) : base(message, exception, DateTime.Now, LogEventType.FatalError) { }
    }
}
