using App.Text;
using System.Diagnostics;

namespace App.Data;

/// <summary>
/// Writes timestamped lines to one file through a single StreamWriter. The writer does not flush
/// itself after each line, so lines reach the file only when its buffer fills, on Flush, or on
/// Dispose.
/// </summary>
internal class FileTraceListener : TraceListener
{
    private readonly StreamWriter _writer;

    public FileTraceListener(string path, bool append)
    {
        _writer = new StreamWriter(path, append);
    }

    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string format, params object?[]? args)
    {
        // The text is formatted before the level is chosen, so a format string whose placeholders
        // don't match the arguments throws here.
        TraceEvent(eventCache, source, eventType, id, String.Format(format, args));
    }

    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string message)
    {
        // Text122 stays as the level for any event type not listed below.
        string level = StringTable.Text122;
        switch (eventType)
        {
            case TraceEventType.Critical:
                level = StringTable.Text123;
                break;
            case TraceEventType.Error:
                level = StringTable.Text124;
                break;
            case TraceEventType.Warning:
                level = StringTable.Text125;
                break;
            case TraceEventType.Information:
                level = StringTable.Text126;
                break;
            case TraceEventType.Verbose:
                level = StringTable.Text127;
                break;
            case TraceEventType.Start:
                level = StringTable.Text128;
                break;
            case TraceEventType.Stop:
                level = StringTable.Text129;
                break;
            case TraceEventType.Suspend:
                level = StringTable.Text130;
                break;
            case TraceEventType.Resume:
                level = StringTable.Text131;
                break;
            case TraceEventType.Transfer:
                level = StringTable.Text132;
                break;
        }

        WriteEntry(level, message);
    }

    public override void Write(string? message)
    {
        // Writes raw text with no timestamp or level, so it shares a line with whatever is written
        // next.
        _writer.Write(message);
    }

    public override void WriteLine(string? message)
    {
        WriteEntry(StringTable.Text133, message);
    }

    private void WriteEntry(string level, string? message)
    {
        _writer.WriteLine(String.Format(StringTable.Text134, DateTime.Now, level, message));
    }

    public override void Flush()
    {
        // Only Flush takes the lock; the write paths do not.
        lock (this)
        {
            _writer?.Flush();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _writer?.Close();
    }
}
