/*
 * Keeps a local LiteDB cache of SingleVideoInfo records in cache.db under
 * %AppData%\GarnenixVideoDownloader, matched by VideoItem.Url. Entries expire after one hour,
 * checked only when read. Neither method creates the folder; if it is missing, reads return null
 * and writes do nothing. Each call opens and disposes its own database. If AppData is unset,
 * Path.Combine throws.
 */
using LiteDB;
using System;
using System.IO;
using System.Linq;

namespace Garnenix.VideoInfo.Helper.Services;

public static class CacheService
{
    /// <summary>
    /// Takes the first record whose VideoItem.Url matches. A record is expired when its CreatedAt
    /// plus one hour is before local DateTime.Now; it is then deleted and null is returned. For
    /// example, a record created at 10:00 and read at 11:01 is deleted.
    /// </summary>
    public static SingleVideoInfo? GetVideoItem(string url)
    {
        var connectionString = Path.Combine(Environment.GetEnvironmentVariable("AppData"), "GarnenixVideoDownloader",
            "cache.db");
        if (Directory.Exists(Path.Combine(Environment.GetEnvironmentVariable("AppData"), "GarnenixVideoDownloader")))
        {
            using (var db = new LiteDatabase(connectionString))
            {
                var col = db.GetCollection<SingleVideoInfo>("SingleVideoInfo", BsonAutoId.ObjectId);
                var singleVideoInfo = col.Query().Where(x => x.VideoItem.Url == url).Limit(1).FirstOrDefault();
                if (singleVideoInfo != null)
                {
                    if (singleVideoInfo.CreatedAt.AddHours(1) < DateTime.Now)
                    {
                        col.Delete(singleVideoInfo.Id);
                        return null;
                    }
                }
                return singleVideoInfo;
            }
        }
        return null;
        
    }
    /// <summary>
    /// Inserts only when no record has the same URL, so a stale entry is not replaced until a read
    /// deletes it. CreatedAt must already be set by the caller.
    /// </summary>
    public static void SetVideoItem(SingleVideoInfo singleVideoInfo)
    {
        var connectionString = Path.Combine(Environment.GetEnvironmentVariable("AppData"),"GarnenixVideoDownloader", "cache.db");
        if (Directory.Exists(Path.Combine(Environment.GetEnvironmentVariable("AppData"),"GarnenixVideoDownloader")))
        {

            using (var db = new LiteDatabase(connectionString))
            {
                var col = db.GetCollection<SingleVideoInfo>("SingleVideoInfo", BsonAutoId.ObjectId);
                if (!col.Exists(x => x.VideoItem.Url == singleVideoInfo.VideoItem.Url))
                {
                    col.Insert(singleVideoInfo);
                    col.EnsureIndex(x => x.VideoItem.Url);
                }
            }
        }

    }
}
