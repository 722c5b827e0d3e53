/*
 * Unit tests for the data helpers: the INI store, the two sample windows, the name generator, the
 * trace file listener and the assembly check. Each test works on its own temp file or new object.
 * Only the trace test touches process-wide state, the Trace listener list, and it removes its
 * listener again in a finally block.
 */
using App.Data;
using App.Net;
using App.Text;
using System.Diagnostics;
using Xunit;

public class DataTests
{
    [Fact]
    public void IniFileWritesReadsListsAndDeletes()
    {
        // Section and key names match without regard to case, so "one" writes into the "One"
        // section and "ONE"/"name" finds "Value"; keys and sections come back in the order first
        // written.
        var ini = new IniFile(Path.GetTempFileName());
        ini.WriteValue("One", "Name", "Value");
        ini.WriteValue("one", "Count", 3);
        ini.WriteValue("Two", "Flag", " Yes ");
        ini.WriteValue("Two", "Other", "no");

        Assert.Equal("Value", ini.ReadValue("ONE", "name"));
        Assert.Equal(new[] { "Name", "Count" }, ini.GetKeys("One"));
        Assert.Equal(new[] { "One", "Two" }, ini.GetSections());
        // ReadInt gives the default 7 both for a value that is not a number ("Value") and for a
        // missing key; ReadBool reads " Yes " as true despite the spaces, "no" as false, and a
        // missing key as the default.
        Assert.Equal((3, 7, 7), (ini.ReadInt("One", "Count", 7), ini.ReadInt("One", "Name", 7), ini.ReadInt("One", "None", 7)));
        Assert.Equal((true, false, true), (ini.ReadBool("Two", "Flag", false), ini.ReadBool("Two", "Other", true), ini.ReadBool("Two", "None", true)));
        // DeleteKey and IsKeyEmpty take the key first and the section second, the reverse of the
        // write and read calls.
        ini.DeleteKey("Name", "One");
        Assert.True(ini.IsKeyEmpty("Name", "One"));
        Assert.Equal(new[] { "Count" }, ini.GetKeys("One"));
        ini.DeleteSection("Two");
        Assert.Equal(new[] { "One" }, ini.GetSections());
        // A key list longer than 1024 characters still fits the 2048 characters a read may return.
        var keys = Enumerable.Range(0, 30).Select(i => i.ToString().PadRight(40, 'k')).ToList();
        // Thirty keys of 40 characters each come to 1200 characters before any separators.
        keys.ForEach(key => ini.WriteValue("Long", key, 1));
        Assert.Equal(keys, ini.GetKeys("Long"));
    }

    [Fact]
    public void WindowsSummarizeAndFindTheirSamples()
    {
        // The window holds the last three samples: {5} gives 5, {5,1,2} gives 3, and after 4
        // pushes the 5 out, {1,2,4} gives 2, values that fit a rounded mean (8/3 to 3, 7/3 to 2).
        var window = new IntWindow(3);
        window.Push(5);
        Assert.Equal(5, window.Summarize());
        window.Push(1);
        window.Push(2);
        Assert.Equal(3, window.Summarize());
        window.Push(4);
        Assert.Equal(2, window.Summarize());

        // With room for two, pushing "c" drops "a"; Replace then turns the "b" into "c", so both
        // slots hold "c".
        var ring = new RingWindow<string>(2);
        ring.Push("a");
        ring.Push("b");
        ring.Push("c");
        Assert.True(ring.Contains("c"));
        Assert.False(ring.Contains("a"));
        ring.Replace("b", "c");
        Assert.Equal(2, ring.CountOf("c"));
    }

    [Fact]
    public void NameHasOnePartAndAPairForEachOddIndex()
    {
        // Every part has the same length, so length 4 gives five parts.
        Assert.Equal(5 * StringTable.Text136.Length, NameGenerator.Generate(4).Length);
        // A length of zero is refused rather than giving the single part.
        Assert.Throws<ArgumentException>(() => NameGenerator.Generate(0));
    }

    [Fact]
    public void DebugPacketsReachTheTraceFileWithTheirLevelOnceFlushed()
    {
        string path = Path.GetTempFileName();
        var listener = new FileTraceListener(path, false);
        Trace.Listeners.Add(listener);
        try
        {
            // Only the Debug context writes a line; the LogLevel.None packet at op 6 writes
            // nothing, which is why the file holds exactly two lines.
            MessageHandlers.HandleServer(TestRelay.Make(5, 1).Build(0), new PacketContext(this, LogLevel.Debug));
            MessageHandlers.HandleServer(TestRelay.Make(6, 1).Build(0), new PacketContext(this, LogLevel.None));
            listener.TraceEvent(null, "", TraceEventType.Warning, 0, "{0} {1}", "low", "disk");
            // The lines are read only after Flush, since the test expects them to reach the file
            // once flushed.
            listener.Flush();

            string[] lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith($"{StringTable.Text133} FromServer op 5 id 1 length 12", lines[0]);
            Assert.EndsWith($"{StringTable.Text125} low disk", lines[1]);
        }
        finally
        {
            // Trace.Listeners is shared by the whole process, so the listener is removed before
            // disposal to keep later traces out of this temp file.
            Trace.Listeners.Remove(listener);
            listener.Dispose();
        }
    }

    [Fact]
    public void OnlyAnAssemblyIsValid()
    {
        // The launcher's own assembly passes, while the empty file that GetTempFileName creates
        // fails.
        Assert.True(Launcher.IsValidAssembly(typeof(Launcher).Assembly.Location));
        Assert.False(Launcher.IsValidAssembly(Path.GetTempFileName()));
    }
}
