/*
 * One downloadable video or audio format of a VideoItem, with its format id, URL, type and
 * bitrate. It is printed as JSON and stored in cached records.
 */
namespace Garnenix.VideoInfo.Helper.ViewModels.SingleVideo;

[Serializable]
public class Stream
{
    public string FormatId { get; set; }
    public string DisplayName { get; set; }
    public string OutputFileExt { get; set; }
    public string Url { get; set; }
    public StreamType StreamType { get; set; }
    public double Bitrate { get; set; }
    public bool NeedsSeperateVideoDownload { get; set; }
    public string SeperateAudioFormatId { get; set; }

}
