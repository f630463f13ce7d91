/*
 * Holds one process-wide, settable directory in which the loggers create their files.
 */
using System;

namespace welvoro.logging.com.settings {
    public class LoggerSettings {
        public static LoggerSettings Instance => _instance.Value;
        private static readonly Lazy<LoggerSettings> _instance = new Lazy<LoggerSettings>(() => new LoggerSettings());
        /// <summary>
        /// Relative, so it resolves against the working directory. Set it before the loggers are
        /// first used, since file paths read it at creation.
        /// </summary>
        private string _loggerDirectory = "datalogs";

        public string LoggerDirectory {
            get => _loggerDirectory;
            set => _loggerDirectory = value;
        }
        
        private LoggerSettings() {
        }

    }
}
