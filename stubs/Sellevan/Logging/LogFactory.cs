// Stand-in for the maker's logging library (not available here): a Serilog logger writing to a daily file and the Crestron console.
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Sellevan.Logging.Abstractions;
using Level = Sellevan.Logging.Abstractions.LogEventLevel;
using SerilogLevel = Serilog.Events.LogEventLevel;

namespace Sellevan.Logging
{
    /// <summary>Where a Seq server would be; not wired in the stand-in.</summary>
    public class SerilogSeqParameters
    {
        /// <summary>The server's URL.</summary>
        public string ServerUrl { get; set; }
        /// <summary>The API key.</summary>
        public string ApiKey { get; set; }
    }

    /// <summary>Which sinks to write to; only CrestronConsole and File are wired here.</summary>
    public class SinkCondition
    {
        /// <summary>The Crestron console.</summary>
        public bool CrestronConsole { get; set; }
        /// <summary>A daily file.</summary>
        public bool File { get; set; }
        /// <summary>Seq.</summary>
        public bool SeqSink { get; set; }
        /// <summary>Standard output.</summary>
        public bool Console { get; set; }
        /// <summary>Elasticsearch.</summary>
        public bool Elasticsearch { get; set; }
    }

    /// <summary>Builds loggers.</summary>
    public static class LogFactory
    {
        /// <summary>A logger writing to a daily file in path (fileName, or "log-", plus the date) and, when asked, the Crestron console.</summary>
        public static ILog GetLogger(string path, string fileName, SerilogSeqParameters seq, List<(string, object)> properties, SinkCondition condition)
        {
            var level = new LoggingLevelSwitch();
            var configuration = new LoggerConfiguration().MinimumLevel.ControlledBy(level);
            foreach (var property in properties ?? new List<(string, object)>())
            {
                configuration = configuration.Enrich.WithProperty(property.Item1, property.Item2);
            }

            if (condition.File)
            {
                System.IO.Directory.CreateDirectory(path);
                configuration = configuration.WriteTo.File(System.IO.Path.Combine(path, (fileName ?? "log-") + ".txt"), rollingInterval: RollingInterval.Day);
            }

            if (condition.CrestronConsole)
            {
                configuration = configuration.WriteTo.Sink(new CrestronConsoleSink());
            }

            return new SerilogLog(configuration.CreateLogger(), level);
        }

        private sealed class CrestronConsoleSink : ILogEventSink
        {
            public void Emit(LogEvent logEvent)
            {
                LogEventPropertyValue source;
                var prefix = logEvent.Properties.TryGetValue(Constants.SourceContextPropertyName, out source) ? ((ScalarValue)source).Value + ": " : "";
                CrestronConsole.PrintLine("[" + logEvent.Level + "] " + prefix + logEvent.RenderMessage() + (logEvent.Exception == null ? "" : " " + logEvent.Exception));
            }
        }

        /// <summary>ILog over Serilog; the loggers ForContext makes share one level switch.</summary>
        private sealed class SerilogLog : ILog
        {
            private readonly ILogger _logger;
            private readonly LoggingLevelSwitch _level;

            public SerilogLog(ILogger logger, LoggingLevelSwitch level)
            {
                _logger = logger;
                _level = level;
            }

            public Level LogLevel
            {
                get { return (Level)_level.MinimumLevel; }
                set { _level.MinimumLevel = (SerilogLevel)value; }
            }

            public ILog ForContext(string sourceContext) => new SerilogLog(_logger.ForContext(Constants.SourceContextPropertyName, sourceContext), _level);

            public ILog ForContext(string name, object value) => new SerilogLog(_logger.ForContext(name, value), _level);

            // The message goes in as a value, not as a template, so braces in it print as they are.
            public void Event(Level level, string message) => _logger.Write((SerilogLevel)level, "{Message:l}", message);

            public void Exception(Exception exception, string message) => _logger.Write(SerilogLevel.Error, exception, "{Message:l}", message);
        }
    }
}
