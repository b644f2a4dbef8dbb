// Stand-in for the maker's logging abstractions (not available here): the logger interface and a console logger.
using System;
using Crestron.SimplSharp;

namespace Sellevan.Logging.Abstractions
{
    /// <summary>How severe an event is, lowest first.</summary>
    public enum LogEventLevel
    {
        /// <summary>Tracing detail.</summary>
        Verbose,
        /// <summary>Debugging detail.</summary>
        Debug,
        /// <summary>Normal operation.</summary>
        Information,
        /// <summary>Something unexpected that was handled.</summary>
        Warning,
        /// <summary>Something failed.</summary>
        Error,
        /// <summary>The program cannot go on.</summary>
        Fatal
    }

    /// <summary>A logger.</summary>
    public interface ILog
    {
        /// <summary>The lowest level written.</summary>
        LogEventLevel LogLevel { get; set; }

        /// <summary>A logger whose events name their source.</summary>
        ILog ForContext(string sourceContext);

        /// <summary>A logger whose events carry a named value.</summary>
        ILog ForContext(string name, object value);

        /// <summary>Writes an event.</summary>
        void Event(LogEventLevel level, string message);

        /// <summary>Writes an error with its exception.</summary>
        void Exception(Exception exception, string message);
    }

    /// <summary>A logger that prints to the Crestron console.</summary>
    public class CrestronConsoleLog : ILog
    {
        private readonly string _source;

        /// <summary>A logger with no source.</summary>
        public CrestronConsoleLog()
        {
        }

        private CrestronConsoleLog(string source)
        {
            _source = source;
        }

        /// <inheritdoc />
        public LogEventLevel LogLevel { get; set; } = LogEventLevel.Information;

        /// <inheritdoc />
        public ILog ForContext(string sourceContext) => new CrestronConsoleLog(sourceContext) { LogLevel = LogLevel };

        /// <summary>The console shows no named values, so this logger itself.</summary>
        public ILog ForContext(string name, object value) => this;

        /// <inheritdoc />
        public void Event(LogEventLevel level, string message)
        {
            if (level >= LogLevel)
            {
                CrestronConsole.PrintLine("[" + level + "] " + (_source == null ? "" : _source + ": ") + message);
            }
        }

        /// <inheritdoc />
        public void Exception(Exception exception, string message) => Event(LogEventLevel.Error, message + " " + exception);
    }
}
