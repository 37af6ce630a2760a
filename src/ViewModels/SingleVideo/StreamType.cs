/*
 * Tells a parsed stream apart as picture-carrying or sound-only.
 */
namespace Garnenix.VideoInfo.Helper.ViewModels.SingleVideo;

public enum StreamType
{
    Video,
    Audio
}
