/*
 * End-to-end tests that run the built program as a child process against pages served from a
 * temporary folder on loopback. They check its Base64 JSON output, its exit codes 0, 1 and 3, the
 * cache round trip and failure reporting. Each test instance gets its own folder, page port and
 * environment, and Dispose tears down the listener, the folder and any lookup stub. The lookup
 * stub is only started by tests that need it. Before that, VIDEO_LOOKUP_URL points at a loopback
 * port where no service is expected.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garnenix.VideoInfo.Helper.Tests;

// Runs the built program as the downloader does, with the real yt-dlp reading pages served on 127.0.0.1.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// Absolute path passed as --exe, so the tests need the real downloader installed at this
    /// location.
    /// </summary>
    private const string YoutubeDl = "/usr/bin/yt-dlp";
    /// <summary>
    /// Holds the copied fixture pages and, in cache tests, also serves as AppData for the child.
    /// </summary>
    private readonly string _pages = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The port is picked once per instance; the page URLs and the assertions on them are built
    /// from it.
    /// </summary>
    private readonly string _pagesUrl = $"http://127.0.0.1:{FreePort()}/";
    private readonly HttpListener _listener = new HttpListener();
    private readonly Dictionary<string, string> _environment = new() { ["VIDEO_LOOKUP_URL"] = "http://127.0.0.1:9" };
    private readonly StringBuilder _lookupConsole = new StringBuilder();
    /// <summary>
    /// Set only by StartLookupService, and null otherwise.
    /// </summary>
    private Process? _lookupService;

    public ProgramTests()
    {
        // Copies the fixtures shipped beside the test binary so tests can delete pages without
        // touching the originals.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
            File.Copy(file, Path.Combine(_pages, Path.GetFileName(file)));
        _listener.Prefixes.Add(_pagesUrl);
        _listener.Start();
        // Fire-and-forget loop; it stops when Dispose closes the listener.
        _ = ServePages();
    }

    [Fact]
    public void VideoLinkPrintsStreamsSubtitlesAndTitle()
    {
        var (exitCode, output) = Run("--video-link", _pagesUrl + "video.html", "--exe", YoutubeDl);

        Assert.Equal(0, exitCode);
        var video = Decode(output);
        Assert.Contains("Test Video", (string?)video["Title"]);
        Assert.Equal(_pagesUrl + "poster.jpg", (string?)video["ThumbLink"]);
        Assert.Equal(_pagesUrl + "video.html", (string?)video["Url"]);
        var audio = Assert.Single(video["AudioStreams"]!);
        Assert.Equal("a128", (string?)audio["FormatId"]);
        var videoStreams = video["VideoStreams"]!.ToList();
        // Two video-only formats, listed in the order the downloader reports them.
        Assert.Equal(["v360", "v720"], videoStreams.Select(s => (string?)s["FormatId"]));
        // Every video stream is paired with the only audio format a128, which is the highest
        // bitrate by default.
        Assert.All(videoStreams, s => Assert.Equal("a128", (string?)s["SeperateAudioFormatId"]));
        // Language codes keep the order of the page's subtitle tracks.
        Assert.Equal(["en", "de"], video["SubtitleStreams"]!.Select(s => (string?)s["LanguageCode"]));
    }

    [Fact]
    public void PlaylistLinkPrintsTitleAndEntries()
    {
        var (exitCode, output) = Run("--playlist-link", _pagesUrl + "feed.xml", "--exe", YoutubeDl);

        Assert.Equal(0, exitCode);
        var playlist = Decode(output);
        Assert.Equal("Test Playlist", (string?)playlist["Title"]);
        Assert.Equal(["First", "Second"], playlist["PlaylistEntries"]!.Select(e => (string?)e["Title"]));
        // Entry durations come through as whole seconds, 90 and 125.
        Assert.Equal([90L, 125L], playlist["PlaylistEntries"]!.Select(e => (long)e["Duration"]!));
    }

    [Theory]
    [InlineData("--video-link", "missing.html")]
    [InlineData("--playlist-link", "missing.xml")]
    [InlineData("--video-link", "video.html", "--proxy", "http://127.0.0.1:9")]
    public void FailedExtractionExitsThreeAndPrintsNothing(string option, string page, params string[] more)
    {
        // The cases are a 404 page, a missing feed, and a proxy at a loopback port with nothing
        // listening. All three must end with exit code 3 and an empty stdout.
        var (exitCode, output) = Run([option, _pagesUrl + page, "--exe", YoutubeDl, .. more]);

        Assert.Equal(3, exitCode);
        Assert.Equal(string.Empty, output);
    }

    [Theory]
    [InlineData("Error parsing params", "--exe", YoutubeDl)]
    [InlineData("UnknownOptionError", "--link", "x")]
    public void BadParametersExitOne(string message, params string[] args)
    {
        // Without a link the parser reports a parse error, and an unknown option such as --link
        // reports UnknownOptionError. Both exit with code 1 and print the message on stdout.
        var (exitCode, output) = Run(args);

        Assert.Equal(1, exitCode);
        Assert.Contains(message, output);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SecondCacheRunAnswersTheFirstAfterPageIsGone(bool localCache)
    {
        // Points the child's AppData at the temp folder so its cache files disappear with Dispose.
        _environment["AppData"] = _pages;
        // Creates the GarnenixVideoDownloader folder under AppData in the local case; the remote
        // case starts the lookup stub instead.
        if (localCache)
            Directory.CreateDirectory(Path.Combine(_pages, "GarnenixVideoDownloader"));
        else
            StartLookupService();
        string[] args = ["--video-link", _pagesUrl + "video.html", "--exe", YoutubeDl, "--cache"];

        var first = Run(args);
        // Removing the page means the second run can only succeed from a cache.
        File.Delete(Path.Combine(_pages, "video.html"));
        var second = Run(args);

        Assert.Equal(0, first.ExitCode);
        // Tuple equality compares both the exit code and the printed output.
        Assert.Equal(first, second);
    }

    [Theory]
    [InlineData("--video-link")]
    [InlineData("--playlist-link")]
    public void ReportSendsOnlyReportedFailuresToLookupService(string option)
    {
        StartLookupService();

        // The first run has no --report flag; its failure must never show up in the stub's
        // console.
        Run(option, _pagesUrl + "unreported", "--exe", YoutubeDl);
        var (exitCode, _) = Run(option, _pagesUrl + "reported", "--exe", YoutubeDl, "--report");

        Assert.Equal(3, exitCode);
        WaitForLookupConsole($"failed extraction: {_pagesUrl}reported");
        // Checked only after the reported line has arrived, which gives any unwanted report time
        // to show up first.
        Assert.DoesNotContain("unreported", LookupConsole);
    }

    public void Dispose()
    {
        // Kills the whole process tree, because dotnet run starts the stub as a child of its own.
        _lookupService?.Kill(true);
        _listener.Close();
        Directory.Delete(_pages, true);
    }

    private (int ExitCode, string Output) Run(params string[] args)
    {
        // Runs the compiled program dll through dotnet. Stderr is redirected and drained so the
        // child cannot block, but its text is discarded.
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Garnenix.VideoInfo.Helper.dll"));
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        foreach (var (name, value) in _environment)
            startInfo.Environment[name] = value;
        using var process = Process.Start(startInfo)!;
        _ = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Trimming drops the trailing newline so the output can be Base64-decoded or compared
        // directly.
        return (process.ExitCode, output.Trim());
    }

    private string LookupConsole
    {
        // The lock is needed because OutputDataReceived appends on another thread.
        get { lock (_lookupConsole) return _lookupConsole.ToString(); }
    }

    private void StartLookupService()
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test's bin folder until it reaches the folder that contains stubs.
        while (!Directory.Exists(Path.Combine(root, "stubs")))
            root = Path.GetDirectoryName(root)!;
        // Replaces the unused default, so later Run calls in this test pass the stub's address to
        // the child.
        _environment["VIDEO_LOOKUP_URL"] = $"http://127.0.0.1:{FreePort()}";
        _lookupService = Process.Start(new ProcessStartInfo("dotnet",
            ["run", "--project", Path.Combine(root, "stubs", "VideoLookup"), "--", "--urls", _environment["VIDEO_LOOKUP_URL"]])
        {
            RedirectStandardOutput = true
        })!;
        _lookupService.OutputDataReceived += (_, e) => { lock (_lookupConsole) _lookupConsole.AppendLine(e.Data); };
        _lookupService.BeginOutputReadLine();
        // Blocks until the hosting startup line shows the stub accepts requests.
        WaitForLookupConsole("Now listening on");
    }

    private void WaitForLookupConsole(string text)
    {
        // Polls up to 600 times at 200 ms, about two minutes, then lets the assertion fail with
        // the console text.
        for (var i = 0; i < 600 && !LookupConsole.Contains(text); i++)
            Thread.Sleep(200);
        Assert.Contains(text, LookupConsole);
    }

    /// <summary>
    /// The program prints the JSON view model as Base64 of its UTF-8 bytes.
    /// </summary>
    private static JObject Decode(string output) =>
        JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(output)));

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free port, which is read back and released when the socket
        // is disposed.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    private async Task ServePages()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            // Maps the request path onto the temp folder, so "/video.html" serves the copied
            // video.html.
            var path = Path.Combine(_pages, context.Request.Url!.AbsolutePath.TrimStart('/'));
            if (File.Exists(path))
                await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
            else
                context.Response.StatusCode = 404;
            // Closing each response ends the request, including the 404 case, which the downloader
            // treats as a failed fetch.
            context.Response.Close();
        }
    }
}
