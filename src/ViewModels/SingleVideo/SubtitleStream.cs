/*
 * One subtitle track of a VideoItem: its URL and language code.
 */
namespace Garnenix.VideoInfo.Helper.ViewModels.SingleVideo;

[Serializable]
public class SubtitleStream
{
    public string Url { get; set; }
    public string LanguageCode{ get; set; }
}
