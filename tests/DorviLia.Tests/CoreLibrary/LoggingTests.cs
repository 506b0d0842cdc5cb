/*
 * Checks the shared logger: the line layout and version text it writes, how exceptions are
 * formatted with inner exceptions and data, unique data keys, and which exceptions are left
 * unlogged.
 */
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DorviLia.Tests.CoreLibrary;

// Every program logs through AddDorviLiaLogger: "|severity|key|version[-type]|category|method|message".
public class LoggingTests
{
    /// <summary>
    /// Captures written lines in memory. The lock guards the list because log writes may come from
    /// a thread other than the test's.
    /// </summary>
    private class CollectingWriter : ILogTextWriter
    {
        public readonly List<string> Lines = new();
        public void WriteLine(string value) { lock (Lines) Lines.Add(value); }
    }

    [Fact]
    public async Task Log_line_carries_the_program_version_the_method_and_the_formatted_exception()
    {
        var writer = new CollectingWriter();
        var version = new StaticVersionInfo("JoinById", "40.40.832", "9261f9ec5", "beta");
        using var host = await version.GetIndependentLoggerHost(writer);
        var logger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("DorviLia.Tests");

        var ex = new InvalidOperationException("outer", new IOException("disk gone"));
        ex.AddData_withUniqueKey("file", "a.txt");
        logger.JalviviaError(ex, "Could not save");
        // Stopping the host before the lines are read lets pending log output reach the writer.
        await host.StopAsync();

        string line;
        lock (writer.Lines) line = writer.Lines.Single(l => l.Contains("Could not save"));
        // The substring drops whatever comes before the first bar, so only the fields from
        // severity on are compared. The version field joins version and type as "40.40.832-beta",
        // and the method field holds the calling test's name.
        Assert.StartsWith("|ERR|JoinById|40.40.832-beta|DorviLia.Tests|Log_line_carries_the_program_version_the_method_and_the_formatted_exception|Could not save", line.Substring(line.IndexOf('|')));
        Assert.Contains("System.InvalidOperationException: outer", line);
        Assert.Contains(" ---> System.IO.IOException: disk gone", line);
        Assert.Contains("[file] = a.txt", line);
    }

    [Fact]
    public void GA_release_shows_only_the_version()
    {
        // A null type leaves the version bare, so the line ends in "|1.2.3|Cat|hello" with no
        // suffix.
        var text = LogFormatterForOldJalviViaFormat.GenerateRawLogString("|Key|1.2.3", "Cat", null, "hello", Severity.NFO);
        Assert.EndsWith("|NFO|Key|1.2.3|Cat|hello", text);
    }

    [Fact]
    public void Formatted_exception_adds_stack_traces_only_with_details()
    {
        Exception ex;
        // The exception is thrown and caught so that it has a stack trace. One that is created but
        // never thrown has none.
        try { throw new ArgumentException("bad"); } catch (Exception e) { ex = e; }

        Assert.Equal("System.ArgumentException: bad", ExceptionHelper.GetFormattedException(ex));
        Assert.Contains(nameof(Formatted_exception_adds_stack_traces_only_with_details), ExceptionHelper.GetFormattedException(ex, true));
    }

    [Fact]
    public void Repeated_data_key_keeps_every_value()
    {
        var ex = new Exception("x");
        ex.AddData_withUniqueKey("SqlQuery", "select 1");
        // A second value under a used key is stored as "SqlQuery (2)" instead of replacing the
        // first.
        ex.AddData_withUniqueKey("SqlQuery", "select 2");

        Assert.Equal("select 1", ex.Data["SqlQuery"]);
        Assert.Equal("select 2", ex.Data["SqlQuery (2)"]);
    }

    [Fact]
    public void Cancellation_on_stop_is_not_logged_but_a_failure_is()
    {
        Assert.False(ExceptionHelper.ShouldLogException(new TaskCanceledException()));
        Assert.False(ExceptionHelper.ShouldLogException(new AggregateException(new OperationCanceledException())));
        // An aggregate counts as a cancellation only if every inner exception is one. A single
        // IOException among them makes it loggable.
        Assert.True(ExceptionHelper.ShouldLogException(new AggregateException(new OperationCanceledException(), new IOException())));
        Assert.True(ExceptionHelper.ShouldLogException(new Exception("boom")));
    }
}
