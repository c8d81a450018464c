/*
 * Logs through AddFile and reads back the file named for the current UTC day. The test checks the
 * tab-separated timestamp, level and message layout and where a relative folder lands.
 */
using Microsoft.Extensions.Logging;
using ninja.zalronex.lib.Extensions;

namespace ninja.zalronex.lib.Tests;

public class LoggingTests
{
    static string[] DayFile(string folder) =>
        File.ReadAllLines(Path.Combine(folder, DateTime.UtcNow.ToString("yyyy-MM-dd") + "_log.log"));

    [Fact]
    public void AddFileWritesTheDayFile()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var logger = new LoggerFactory().AddFile(folder).CreateLogger("test");
        logger.LogWarning("first {Number}", 1);
        try
        {
            throw new InvalidOperationException("broken");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "second");
        }

        var lines = DayFile(folder);
        // Each entry is timestamp, level and formatted message joined by tabs. The exception
        // follows on later lines, with its type and message on the fourth and a stack frame naming
        // this test on the fifth.
        var first = lines[0].Split('\t');
        Assert.True(DateTime.TryParseExact(first[0], "yyyy-MM-dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out _));
        Assert.Equal(["Warning", "first 1"], first[1..]);
        Assert.EndsWith("\tError\tsecond", lines[1]);
        Assert.Equal("System.InvalidOperationException: broken", lines[3]);
        Assert.Contains(nameof(AddFileWritesTheDayFile), lines[4]);

        var relative = Guid.NewGuid().ToString("N");
        // Moving the working directory to the temp folder shows that a relative path resolves
        // against AppContext.BaseDirectory instead.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        LoggerFactory.Create(builder => builder.AddFile(relative)).CreateLogger("test").LogInformation("third");
        Assert.EndsWith("\tInformation\tthird", Assert.Single(DayFile(Path.Combine(AppContext.BaseDirectory, relative))));
    }
}
