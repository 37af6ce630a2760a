/*
 * Playlist result that Program prints as JSON. It holds the title, the URL and the entries, and
 * the constructor starts with an empty entry list.
 */
namespace Garnenix.VideoInfo.Helper.ViewModels.Playlist;

public class PlaylistEntry
{
    public string Title { get; set; }
    public string Url { get; set; }
    public long Duration { get; set; }
}

public class PlaylistInfo
{
    public string? Title { get; set; }
    public string? Url { get; set; }
    public List<PlaylistEntry> PlaylistEntries { get; set; }

    public PlaylistInfo()
    {
        PlaylistEntries = new List<PlaylistEntry>();
    }
}
