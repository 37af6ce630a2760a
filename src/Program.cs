/*
 * Command-line entry point that fetches video or playlist info and prints it. It parses Options,
 * stores the Exe path on the shared YoutubeSdkConfig instance, and passes the request to
 * VideoHandler. It then writes the result to stdout as one Base64 line of JSON. Each path ends in
 * Environment.Exit with 0 on success, 1 for bad or missing arguments and 3 when extraction throws.
 */
using CommandLine;
using Garnenix.VideoInfo.Helper.Handlers;
using Garnenix.VideoInfo.Helper.ViewModels.SingleVideo;
using Newtonsoft.Json;
using System.Text;
using Garnenix.VideoInfo.Helper.Helpers;
using Garnenix.VideoInfo.Helper.Config;

namespace Garnenix.VideoInfo.Helper;

internal class Program
{
    /// <summary>
    /// Every option is optional to the parser; Main itself rejects a call that gives neither link.
    /// </summary>
    public class Options
    {
        [Option("video-link", Required = false)]
        public string? VideoLink { get; set; }

        [Option("playlist-link", Required = false)]
        public string? PlaylistLink { get; set; }

        [Option("user-name", Required = false)]
        public string? UserName { get; set; }

        [Option("password", Required = false)]
        public string? Password { get; set; }

        /// <summary>
        /// Only the single-video path uses this flag; playlists ignore it.
        /// </summary>
        [Option("cache", Required = false)]
        public bool UseCache { get; set; }

        [Option("exe", Required = false)]
        public string? Exe { get; set; }

        [Option("proxy", Required = false)]
        public string? Proxy { get; set; }

        /// <summary>
        /// When set, a failed extraction is reported to the lookup service before the process exits
        /// with code 3.
        /// </summary>
        [Option("report", Required = false)]
        public bool Report { get; set; }
    }

    private static async Task Main(string[] args)
    {
        Parser.Default.ParseArguments<Options>(args)
            .WithParsed<Options>(async o =>
            {
                YoutubeSdkConfig.Instance.YoutubeDlPath = o.Exe;
                // If both links are given, the video link wins and the playlist link is ignored.
                if (!string.IsNullOrEmpty(o.VideoLink))
                    HandleSingleVideoLink(o);
                else if (!string.IsNullOrEmpty(o.PlaylistLink))
                    HandlePlaylistLink(o);
                else
                {
                    Console.WriteLine("Error parsing params");
                    Environment.Exit(1);
                }

            })
            .WithNotParsed(errors =>
            {
                // Prints each parser error's Tag, its kind, without further detail.
                foreach (var error in errors)
                    Console.WriteLine(error.Tag);
                Environment.Exit(1);
            });
    }

    /// <summary>
    /// Proxy and UseCache are not passed on here; only the link and credentials reach
    /// GetPlaylistInfo.
    /// </summary>
    static void HandlePlaylistLink(Options o)
    {
        try
        {

            var videoHandler = new VideoHandler();
            PrintResult(videoHandler.GetPlaylistInfo(o.PlaylistLink, o.UserName, o.Password));
            Environment.Exit(0);
        }
        catch (Exception e)
        {
            if (o.Report)
            {
                // ReportFailedExtraction swallows its own errors, so the exit code 3 still
                // follows.
                ApiHelper.ReportFailedExtraction(o.PlaylistLink);
            }
            Environment.Exit(3);
        }
    }

    private static void HandleSingleVideoLink(Options o)
    {
        try
        {
            var videoHandler = new VideoHandler();
            PrintResult(videoHandler.GetVideoItem(o.VideoLink, o.UserName, o.Password, o.Proxy, o.UseCache));
            Environment.Exit(0);
        }
        catch (Exception e)
        {
            if (o.Report)
            {
                ApiHelper.ReportFailedExtraction(o.VideoLink);
            }
            Environment.Exit(3);
        }
    }

    /// <summary>
    /// Serializes to JSON, takes its UTF-8 bytes, runs them through Compress and prints the Base64.
    /// For example, the JSON "{}" gives bytes 7B 7D and prints "e30=".
    /// </summary>
    private static void PrintResult(VideoItem videoItem)
    {
        var json = JsonConvert.SerializeObject(videoItem);
            Console.WriteLine(Convert.ToBase64String(Compress(Encoding.UTF8.GetBytes(json))));
    }

    private static void PrintResult(ViewModels.Playlist.PlaylistInfo playlist)
    {
        var json = JsonConvert.SerializeObject(playlist);
        Console.WriteLine(Convert.ToBase64String(Compress(Encoding.UTF8.GetBytes(json))));
    }

    /// <summary>
    /// Returns its input unchanged, so the printed output is plain Base64 of the JSON.
    /// </summary>
    static byte[] Compress(byte[] data)
    {
        return data;
    }
}
