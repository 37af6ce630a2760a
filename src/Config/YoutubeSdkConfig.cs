/*
 * Process-wide settings object; YoutubeDlPath must be set before any extraction runs.
 */
namespace Garnenix.VideoInfo.Helper.Config;

public class YoutubeSdkConfig
{
    public static YoutubeSdkConfig Instance { get; } = new YoutubeSdkConfig();

    public string? YoutubeDlPath { get; set; }
}
