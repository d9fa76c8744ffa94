using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Television;

// One player's game: the example, started as a player starts it in a BepInEx folder of its own, typed to and read
sealed class Game : IDisposable
{
    // One clock for every game, so that what two players see can be compared
    static readonly Stopwatch clock = Stopwatch.StartNew();
    readonly Process process;
    readonly List<(string Line, double At)> lines = new();
    int seen;
    readonly int port;
    public string Folder { get; } = Directory.CreateTempSubdirectory("television").FullName;
    // When the line that Expect found was printed
    public double At { get; private set; }

    // A host with these settings under [TV] and these videos: "a.mp4:30", a 30 s video in a pack's Television Videos,
    // or a path under plugins; a length that is no number makes a file that is no video
    public Game(string settings, params string[] videos) : this("host", FreePort(), settings, videos) { }

    Game(string role, int port, string settings, string[] videos)
    {
        this.port = port;
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Folder, "config")).FullName, MyPluginInfo.PLUGIN_GUID + ".cfg"), "[TV]\n" + settings);
        foreach (var video in videos) Video(Path.Combine(Folder, "plugins", video.Contains('/') ? video : "Pack/Television Videos/" + video));
        process = Process.Start(new ProcessStartInfo("dotnet", $"Example.dll {role} \"{Folder}\" {port}") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory })!;
        // Threads of their own, so that a busy thread pool can't make a line late
        foreach (var output in new[] { process.StandardOutput, process.StandardError })
            new Thread(() =>
            {
                while (output.ReadLine() is { } line) lock (lines) lines.Add((line, clock.Elapsed.TotalSeconds));
            }) { IsBackground = true }.Start();
        // It runs once it answers
        Send("look");
        Expect("^On the TV");
    }

    public Game Join(string settings, params string[] videos)
    {
        var client = new Game("client", port, settings, videos);
        // Until its ship has loaded and the host's answer to its ask has come
        Thread.Sleep(500);
        return client;
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using (listener.Server) return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static void Video(string spec)
    {
        var at = spec.LastIndexOf(':');
        var path = spec[..at];
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!double.TryParse(spec[(at + 1)..], out var seconds))
        {
            File.WriteAllText(path, "no video");
            return;
        }
        // The least of an MP4 that tells its length: a file type box, and a movie header in a movie box
        var header = new byte[100];
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(12), 1000);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(16), (int)(seconds * 1000));
        File.WriteAllBytes(path, [.. Box("ftyp", Encoding.ASCII.GetBytes("isom\0\0\0\0isom")), .. Box("moov", Box("mvhd", header))]);
    }

    static byte[] Box(string type, byte[] body) => [.. BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(body.Length + 8)), .. Encoding.ASCII.GetBytes(type), .. body];

    public void Send(params string[] commands)
    {
        foreach (var command in commands) process.StandardInput.WriteLine(command);
    }

    public string Output
    {
        get { lock (lines) return string.Join("\n", lines.Select(l => l.Line)); }
    }

    // The first match in the lines not yet passed, which may span lines; the lines up to it are passed
    public Match Expect(string pattern, double seconds = 10)
    {
        for (var waited = Stopwatch.StartNew(); waited.Elapsed.TotalSeconds < seconds; Thread.Sleep(20))
            lock (lines)
            {
                var text = string.Join("\n", lines.Skip(seen).Select(l => l.Line));
                var match = Regex.Match(text, pattern, RegexOptions.Multiline);
                if (!match.Success) continue;
                seen += text[..(match.Index + match.Length)].Count(c => c == '\n');
                At = lines[seen++].At;
                return match;
            }
        throw new Xunit.Sdk.XunitException($"Nothing matches {pattern} in:\n{Output}");
    }

    // Where a video starts: "TV plays a.mp4 from 1.5 s" gives a and 1.5
    public (string Name, double From) Plays(string name = @"\w")
    {
        var match = Expect($@"^TV plays ({name}).mp4 from ([\d.]+) s");
        return (match.Groups[1].Value, double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        Directory.Delete(Folder, true);
    }
}
