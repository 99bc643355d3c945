/*
 * Tests FileAppLogger, which writes one file per day, named vdm-yyyyMMdd.log, in a logs folder
 * under a temporary root. Each line holds a timestamp, a three-letter level, an event name, a
 * message and key=value properties, and an exception follows on the next lines. A minimum level,
 * which can change while running, filters lines. Opening the logger keeps only the newest daily
 * files.
 */
using VirtualDeskManager.Core.Diagnostics;
using Xunit;

namespace VirtualDeskManager.Tests.Diagnostics;

/// <summary>The day's log file in a temporary folder: what is written, what the level filters out, what is purged.</summary>
public sealed class FileAppLoggerTests : IDisposable
{
    /// <summary>
    /// The logs subfolder sits under its own temporary root, so Dispose deletes the parent.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "vdm-tests-" + Guid.NewGuid().ToString("N"), "logs");

    public void Dispose()
    {
        var root = Path.GetDirectoryName(_directory)!;
        if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
    }

    private string Today => Path.Combine(_directory, $"vdm-{DateTime.Today:yyyyMMdd}.log");

    private string[] Lines() => File.ReadAllLines(Today);

    [Fact]
    public void A_line_carries_level_event_message_and_properties()
    {
        using var logger = new FileAppLogger(_directory);

        // Properties are formatted by type: a handle as hex (0x1A2B), a double as 1.5, an empty
        // string as "" and null as null.
        logger.Warn("CommandFailed", "no window", ("Command", "Zone"), ("Window", (nint)0x1A2B), ("Ratio", 1.5), ("Empty", ""), ("Null", null));

        var line = Assert.Single(Lines());
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} WRN\] CommandFailed \| no window Command=Zone Window=0x1A2B Ratio=1.5 Empty="""" Null=null$", line);
        Assert.Equal(line, Assert.Single(logger.Recent()));
    }

    [Fact]
    public void An_exception_follows_on_the_next_lines()
    {
        using var logger = new FileAppLogger(_directory);

        logger.Error("RuleFailed", new InvalidOperationException("boom"), ("Rule", "x"));

        var lines = Lines();
        // With an exception, its message becomes the line's message.
        Assert.EndsWith("ERR] RuleFailed | boom Rule=x", lines[0]);
        Assert.StartsWith("System.InvalidOperationException: boom", lines[1]);
    }

    [Theory]
    [InlineData(LogLevel.Information, "INF,WRN,ERR")]
    [InlineData(LogLevel.None, "")]
    public void Lines_below_the_minimum_level_are_dropped(LogLevel minimum, string written)
    {
        using var logger = new FileAppLogger(_directory, minimum);

        logger.Trace("E");
        logger.Debug("E");
        logger.Info("E");
        logger.Warn("E");
        logger.Error("E", "m");

        // "[yyyy-MM-dd HH:mm:ss.fff " is 25 characters, so the level starts at index 25. The
        // Exists check covers the case where nothing was written.
        var levels = File.Exists(Today) ? Lines().Select(l => l.Substring(25, 3)) : [];
        Assert.Equal(written, string.Join(",", levels));
    }

    [Fact]
    public void The_level_can_change_while_running_and_nothing_is_written_after_dispose()
    {
        var logger = new FileAppLogger(_directory, LogLevel.Warning);
        logger.Info("Before");
        logger.MinimumLevel = LogLevel.Debug;
        logger.Debug("After");
        logger.Dispose();
        // Logging after Dispose writes nothing and does not throw.
        logger.Error("Disposed", "m");

        // Info was filtered out at Warning, and Debug passes once the minimum level is lowered.
        Assert.EndsWith("DBG] After", Assert.Single(Lines()));
    }

    [Fact]
    public void Opening_the_file_keeps_only_the_newest_days()
    {
        Directory.CreateDirectory(_directory);
        // Five old daily files, plus a file that does not match the log name pattern.
        for (var day = 1; day <= 5; day++) File.WriteAllText(Path.Combine(_directory, $"vdm-2020010{day}.log"), "old");
        File.WriteAllText(Path.Combine(_directory, "other.txt"), "kept");

        using var logger = new FileAppLogger(_directory, retainedFiles: 3);
        logger.Info("Started");

        // With 3 retained files, the two newest old days and today's file stay. other.txt does not
        // match the pattern and is kept.
        Assert.Equal(new[] { "other.txt", "vdm-20200104.log", "vdm-20200105.log", Path.GetFileName(Today) },
            Directory.GetFiles(_directory).Select(Path.GetFileName).Order());
    }
}
