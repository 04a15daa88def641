using PelreNix.App;
using Serilog.Events;
using Serilog.Parsing;

namespace PelreNix.Tests.App;

public class LocalRollingLogSinkTests
{
    [Fact]
    public void Sink_keeps_the_last_seven_days_at_start_and_on_a_new_day()
    {
        var folder = Directory.CreateTempSubdirectory("pelrenix-logs-").FullName;
        // Names follow the local date, so every day offset here is counted from today.
        string LogFile(int daysAgo) => Path.Combine(folder, $"quadarel-{DateTime.Now.Date.AddDays(-daysAgo):yyyyMMdd}.log");
        foreach (var daysAgo in new[] { 7, 6, 5 }) File.WriteAllText(LogFile(daysAgo), "");
        try
        {
            using (var sink = new LocalRollingLogSink(folder))
            {
                // Opening the sink deletes the file that is seven days old and keeps the ones six
                // and five days old.
                Assert.Equal([false, true, true], new[] { 7, 6, 5 }.Select(days => File.Exists(LogFile(days))));
                // An event stamped a day ahead makes the sink move to tomorrow's file, which
                // LogFile(-1) names, and prune again for that day.
                sink.Emit(new LogEvent(DateTimeOffset.Now.AddDays(1), LogEventLevel.Information, null,
                    new MessageTemplateParser().Parse("Pipeline status {State}"), [new LogEventProperty("State", new ScalarValue("Active"))]));
            }

            // A day on, the file of six days ago is seven days old.
            Assert.Equal([false, true], new[] { 6, 5 }.Select(days => File.Exists(LogFile(days))));
            Assert.Contains("[Information] Pipeline status \"Active\"", File.ReadAllText(LogFile(-1)));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
