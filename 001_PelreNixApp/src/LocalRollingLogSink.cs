using System.Globalization;
using System.Text;
using Serilog.Core;
using Serilog.Events;

namespace PelreNix.App;

/// <summary>
/// Writes one file a day, quadarel-yyyyMMdd.log, into the logs folder and keeps the last seven
/// days: files whose name dates are older are removed when the sink starts and on each new day.
/// </summary>
public sealed class LocalRollingLogSink : ILogEventSink, IDisposable
{
    private const string FilePrefix = "quadarel-";
    private const string DateFormat = "yyyyMMdd";
    private const int KeptDays = 7;
    private readonly string _logsDir;
    private readonly object _gate = new();
    private StreamWriter? _writer;
    private DateTime _day;

    public LocalRollingLogSink(string logsDir)
    {
        _logsDir = logsDir;
        Directory.CreateDirectory(logsDir);
        RemoveExpiredFiles(DateTime.Now.Date);
    }

    public void Emit(LogEvent logEvent)
    {
        var day = logEvent.Timestamp.Date;
        lock (_gate)
        {
            if (_writer is null || day != _day)
            {
                _writer?.Dispose();
                _day = day;
                RemoveExpiredFiles(day);
                var path = Path.Combine(_logsDir, FilePrefix + day.ToString(DateFormat, CultureInfo.InvariantCulture) + ".log");
                _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete),
                    new UTF8Encoding(false)) { AutoFlush = true };
            }
            _writer.WriteLine(logEvent.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)
                + " [" + logEvent.Level + "] " + logEvent.RenderMessage(CultureInfo.InvariantCulture));
            if (logEvent.Exception is not null) _writer.WriteLine(logEvent.Exception);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    private void RemoveExpiredFiles(DateTime today)
    {
        foreach (var file in Directory.EnumerateFiles(_logsDir, FilePrefix + "*.log"))
        {
            var stamp = Path.GetFileNameWithoutExtension(file)[FilePrefix.Length..];
            if (!DateTime.TryParseExact(stamp, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                || date > today.AddDays(-KeptDays)) continue;
            // A file another program holds open is left for the next clean-up.
            try { File.Delete(file); } catch (IOException) { }
        }
    }
}
