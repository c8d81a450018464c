/*
 * Adds a file logger provider, either to an existing ILoggerFactory or to the logging builder's
 * service collection. The provider gives every category a new FileLogger for the same path and
 * does not use the category name.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using ninja.zalronex.lib.Logging;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ninja.zalronex.lib.Extensions
{
    public static class FileLoggerExtensions
    {
        
        public static ILoggerFactory AddFile(this ILoggerFactory factory, string filePath)
        {
            factory.AddProvider(new FileLoggerProvider(filePath));
            return factory;
        }

        public static ILoggingBuilder AddFile(this ILoggingBuilder builder, string filePath)
        {
            // TryAddEnumerable skips this registration when FileLoggerProvider is already
            // registered as an ILoggerProvider, so a second AddFile call keeps the first path.
            builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, FileLoggerProvider>(q => new FileLoggerProvider(filePath)));
            return builder;
        }
    }

    [ProviderAlias("File")]
    public class FileLoggerProvider : ILoggerProvider
    {
        string path;
        public FileLoggerProvider(string path)
        {
            this.path = path;
        }
        public ILogger CreateLogger(string categoryName)
        {
            // A new logger on each call; the static lock in FileLogger keeps their appends from
            // overlapping.
            return new FileLogger(path);
        }

        public void Dispose()
        {
        }
    }
}
