using System.Diagnostics;
using System.Text;
using Garnenix.VideoInfo.Helper.Config;
using Garnenix.VideoInfo.Helper.Helpers;
using Garnenix.VideoInfo.Helper.Services;
using Garnenix.VideoInfo.Helper.ViewModels.Playlist;
using Garnenix.VideoInfo.Helper.ViewModels.SingleVideo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stream = Garnenix.VideoInfo.Helper.ViewModels.SingleVideo.Stream;

namespace Garnenix.VideoInfo.Helper.Handlers;

public class VideoHandler
{
    /// <summary>
    /// Returns the item from the local cache, then the remote cache, and only runs the downloader
    /// when both miss or caching is off. Remote payloads are Base64 text of UTF-8 JSON.
    /// </summary>
    public VideoItem GetVideoItem(string link, string? userName, string? password, string? proxy, bool useCache)
    {
        if (useCache)
        {
            var cached = CacheService.GetVideoItem(link);
            if (cached != null)
                return cached.VideoItem;
            var payload = ApiHelper.GetLinkFromCache(link);
            if (!string.IsNullOrEmpty(payload))
                return JsonConvert.DeserializeObject<VideoItem>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))!;
        }

        // The downloader exits non-zero on failure, so an exception from here skips all caching
        // below.
        var info = RunYoutubeDl(link, userName, password, proxy);
        var videoItem = new VideoItem
        {
            Title = (string)info["title"],
            ThumbLink = (string)info["thumbnail"],
            Duration = (string)info["duration"],
            Uploader = (string)info["uploader"],
            UploadDate = (string)info["upload_date"],
            Url = link
        };

        // A missing "formats" key yields null from the indexer; the empty array then leaves both
        // stream lists empty.
        foreach (var format in info["formats"] ?? new JArray())
        {
            var stream = new Stream
            {
                FormatId = (string)format["format_id"],
                DisplayName = (string)format["format"],
                OutputFileExt = (string)format["ext"],
                Url = (string)format["url"],
                Bitrate = (double?)format["tbr"] ?? 0
            };
            // A format is video if its video codec is anything but "none", even when it also
            // carries audio. A format with both codecs "none" is dropped.
            if ((string)format["vcodec"] != "none")
            {
                stream.StreamType = StreamType.Video;
                // True for video-only formats, which must be paired with an audio stream below.
                stream.NeedsSeperateVideoDownload = (string)format["acodec"] == "none";
                videoItem.VideoStreams.Add(stream);
            }
            else if ((string)format["acodec"] != "none")
            {
                stream.StreamType = StreamType.Audio;
                videoItem.AudioStreams.Add(stream);
            }
        }

        // A missing "tbr" counted as 0, so formats without a bitrate rank last. For example, a64
        // at 64 and a128 at 128 give a128. If there is no audio stream, the pairing becomes null.
        var bestAudio = videoItem.AudioStreams.OrderByDescending(s => s.Bitrate).FirstOrDefault();
        foreach (var stream in videoItem.VideoStreams.Where(s => s.NeedsSeperateVideoDownload))
            stream.SeperateAudioFormatId = bestAudio?.FormatId;

        // Each property of "subtitles" is one language code whose value is a list of tracks; only
        // the first track's URL is kept. Property order decides list order.
        foreach (var subtitle in (info["subtitles"] as JObject ?? new JObject()).Properties())
            videoItem.SubtitleStreams!.Add(new SubtitleStream { LanguageCode = subtitle.Name, Url = (string)subtitle.Value[0]?["url"] });

        if (useCache)
        {
            // Writes both caches so either lookup path above can answer the next call for this
            // link.
            CacheService.SetVideoItem(new SingleVideoInfo { CreatedAt = DateTime.Now, VideoItem = videoItem });
            ApiHelper.UploadToCache(link, JsonConvert.SerializeObject(videoItem));
        }
        return videoItem;
    }

    public PlaylistInfo GetPlaylistInfo(string link, string? userName, string? password)
    {
        // The flat-playlist option lists entries without extracting each video. No proxy is passed
        // here.
        var info = RunYoutubeDl(link, userName, password, null, "--flat-playlist");
        var playlist = new PlaylistInfo { Title = (string)info["title"], Url = link };
        foreach (var entry in info["entries"] ?? new JArray())
        {
            playlist.PlaylistEntries.Add(new PlaylistEntry
            {
                Title = (string)entry["title"],
                Url = (string)entry["url"],
                Duration = (long)((double?)entry["duration"] ?? 0)
            });
        }
        return playlist;
    }

    /// <summary>
    /// Builds the argument list item by item, so values reach the process without shell quoting,
    /// and parses the single JSON document printed on stdout.
    /// </summary>
    private static JToken RunYoutubeDl(string link, string? userName, string? password, string? proxy, params string[] options)
    {
        var startInfo = new ProcessStartInfo(YoutubeSdkConfig.Instance.YoutubeDlPath!)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // The -J option makes the downloader print one JSON object instead of downloading.
        startInfo.ArgumentList.Add("-J");
        foreach (var option in options)
            startInfo.ArgumentList.Add(option);
        if (!string.IsNullOrEmpty(userName))
        {
            startInfo.ArgumentList.Add("-u");
            startInfo.ArgumentList.Add(userName);
            startInfo.ArgumentList.Add("-p");
            // The password is passed as an empty string if it is null, so -p always has a value
            // whenever -u is given.
            startInfo.ArgumentList.Add(password ?? string.Empty);
        }
        if (!string.IsNullOrEmpty(proxy))
        {
            startInfo.ArgumentList.Add("--proxy");
            startInfo.ArgumentList.Add(proxy);
        }
        // Ends option parsing, so a link starting with a dash is read as the URL and not as an
        // option.
        startInfo.ArgumentList.Add("--");
        startInfo.ArgumentList.Add(link);

        using var process = Process.Start(startInfo)!;
        // Stderr is drained in the background while stdout is read, so neither pipe can fill and
        // stall the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The exception message is the downloader's stderr text.
        if (process.ExitCode != 0)
            throw new Exception(error.Result);
        return JToken.Parse(output);
    }
}
