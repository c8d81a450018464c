/*
 * Writes every log entry, at any level, to a per-day file in one directory, appending under a
 * process-wide lock. A relative path is resolved against the application's base directory, and the
 * directory is created when the logger is built. Each entry holds a UTC timestamp, the level and
 * the formatted message, followed by exception details when present.
 */
using Microsoft.Extensions.Logging;

namespace ninja.zalronex.lib.Logging
{
    public class FileLogger : ILogger
    {
        /// <summary>
        /// Static, so all FileLogger instances in the process take turns appending, even when they
        /// write the same day's file.
        /// </summary>
        static readonly object _lock = new object();
        string filePath;

        public FileLogger(string path)
        {
            if(!Path.IsPathRooted(path))
            {
                this.filePath = Path.Combine(AppContext.BaseDirectory, path);
            }
            else
            {
                this.filePath = path;
            }

            // Runs in the constructor, so the directory exists before the first Log call.
            CheckAndCreateFilePath();
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return true;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception, string> formatter)
        {
            if (formatter != null)
            {
                lock (_lock)
                {
                    // The name comes from the UTC date on each call, so output moves to a new
                    // yyyy-MM-dd_log.log file at UTC midnight.
                    var fullFileName = Path.Combine(filePath, DateTime.UtcNow.ToString("yyyy-MM-dd") + "_log.log");

                    var nl = Environment.NewLine;
                    var strError = "";
                    if(exception != null)
                    {
                        // Type, message and stack trace go on their own lines after the message
                        // line.
                        strError = $"{nl}{exception.GetType()}: {exception.Message}{nl}{exception.StackTrace}{nl}";
                    }
                    File.AppendAllText(fullFileName, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + logLevel.ToString() + "\t" + formatter(state, exception) + nl + strError);
                }
            }
        }

        private void CheckAndCreateFilePath()
        {
            if (!System.IO.Directory.Exists(this.filePath))
            {
                System.IO.Directory.CreateDirectory(this.filePath);
            }
        }
    }
}
