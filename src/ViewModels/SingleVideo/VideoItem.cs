/*
 * Extraction result for one video, printed as JSON by Program and cached by CacheService. The
 * constructor starts all three stream lists empty.
 */
namespace Garnenix.VideoInfo.Helper.ViewModels.SingleVideo;

[Serializable]
public class VideoItem
{
    public VideoItem()
    {
        VideoStreams = new List<Stream>();
        AudioStreams = new List<Stream>();
        SubtitleStreams = new List<SubtitleStream>();
    }
    public List<Stream> VideoStreams { get; set; }
    public List<Stream> AudioStreams { get; set; }
    public List<SubtitleStream>? SubtitleStreams { get; set; }
    public string Title { get; set; }
    public string ThumbLink { get; set; }
    public string Duration { get; set; }
    public string Uploader { get; set; }
    public string UploadDate { get; set; }
    /// <summary>
    /// CacheService matches and indexes records on this value.
    /// </summary>
    public string Url { get; set; }
}
