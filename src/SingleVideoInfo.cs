/*
 * A cache record holding a VideoItem, its creation time and its database Id.
 */
using Garnenix.VideoInfo.Helper.ViewModels.SingleVideo;

namespace Garnenix.VideoInfo.Helper;

public class SingleVideoInfo
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public VideoItem VideoItem { get; set; }
}
