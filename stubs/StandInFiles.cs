// Shared part of the managed call-control stand-ins in stubs/ (CallControlSDK, WindowsCalls,
// NAudio.CoreAudioApi; linked into each, not part of the product): it follows the control file
// <name>.control beside the app and writes one line per call to <name>.actions.log beside it.
using System.Collections.Concurrent;
using System.Text;

namespace StandIn;

/// <summary>
/// Empties the control file at start (lines from an earlier run are not carried out), then about
/// every 100 ms hands each new complete line to the stand-in, on the stand-in's own thread. Work
/// given to <see cref="Post"/> runs on that thread too, in order, as a host's callbacks would.
/// </summary>
internal sealed class StandInFiles
{
    private readonly string controlPath;
    private readonly string actionsPath;
    private readonly Action<string> onLine;
    private readonly BlockingCollection<Action> posted = new();
    private readonly object logLock = new();
    private long offset;

    public StandInFiles(string name, Action<string> onLine)
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        controlPath = Path.Combine(dir, name + ".control");
        actionsPath = Path.Combine(dir, name + ".actions.log");
        this.onLine = onLine;
        File.WriteAllText(controlPath, string.Empty);
        Log("start: control file " + controlPath);
        new Thread(Run) { IsBackground = true, Name = name + " stand-in" }.Start();
    }

    /// <summary>One line in the action log: "&lt;UTC time&gt; &lt;text&gt;".</summary>
    public void Log(string text)
    {
        lock (logLock)
        {
            File.AppendAllText(actionsPath, DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z' ") + text + "\n");
        }
    }

    public void Post(Action action) => posted.Add(action);

    private void Run()
    {
        var nextPoll = DateTime.UtcNow;
        while (true)
        {
            var wait = nextPoll - DateTime.UtcNow;
            if (posted.TryTake(out var action, wait > TimeSpan.Zero ? wait : TimeSpan.Zero))
            {
                Guard(action);
                continue;
            }

            nextPoll = DateTime.UtcNow.AddMilliseconds(100);
            foreach (var raw in ReadNewLines())
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                Log("control: " + line);
                Guard(() => onLine(line));
            }
        }
    }

    /// <summary>An exception from the app's handler is logged; the stand-in keeps running.</summary>
    private void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Log("error: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private List<string> ReadNewLines()
    {
        var lines = new List<string>();
        try
        {
            using var stream = new FileStream(controlPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length < offset)
            {
                offset = 0;   // emptied or replaced: read it from the start
            }

            stream.Position = offset;
            var bytes = new byte[stream.Length - offset];
            var read = 0;
            while (read < bytes.Length && stream.Read(bytes, read, bytes.Length - read) is var n && n > 0)
            {
                read += n;
            }

            var end = read == 0 ? -1 : Array.LastIndexOf(bytes, (byte)'\n', read - 1);   // a line still being written waits
            if (end >= 0)
            {
                offset += end + 1;
                lines.AddRange(Encoding.UTF8.GetString(bytes, 0, end).Split('\n'));
            }
        }
        catch (IOException ex)
        {
            Log("control error: " + ex.Message);
        }

        return lines;
    }
}
