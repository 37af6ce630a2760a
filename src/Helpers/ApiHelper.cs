/*
 * Wraps the remote video-lookup service in three blocking calls over a new WebClient each: a
 * lookup of a stored payload by link, an upload of a payload, and a report of a link that could
 * not be extracted. Each request carries the same user-agent and clientId/clientSecret headers.
 * Every call catches its own exceptions, so a network or service failure never reaches the caller.
 */
using Garnenix.VideoInfo.Helper.ViewModels;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Text;

namespace Garnenix.VideoInfo.Helper.Helpers;

public static class ApiHelper
{
    /// <summary>
    /// Read once, when the type is first used: the VIDEO_LOOKUP_URL environment variable if it is
    /// set, otherwise the built-in default.
    /// </summary>
    private static readonly string ServiceUrl = Environment.GetEnvironmentVariable("VIDEO_LOOKUP_URL") ?? "https://api.videolookup.example";

    /// <summary>
    /// Sends a GET to SingleVideo and returns the response's payload member as a string. Any
    /// exception, including a response without that member, gives string.Empty, so callers cannot
    /// tell a miss from an error.
    /// </summary>
    public static string GetLinkFromCache(string link)
    {
        using (var webClient = new WebClient())
        {
            try
            {
                webClient.Headers.Add(HttpRequestHeader.UserAgent, "GarnenixVideoDownloader");
                webClient.Headers.Add("clientId", "<CLIENT_ID>");
                webClient.Headers.Add("clientSecret",
                    "<CLIENT_SECRET>");
                // The link is URL-encoded because it usually holds its own '?', '&' and '/'
                // characters, which would otherwise break this query string.
                var url = $"{ServiceUrl}/SingleVideo?url={WebUtility.UrlEncode(link)}";
                dynamic result = JsonConvert.DeserializeObject(webClient.DownloadString(url));
                return result.payload.ToString();
            }
            catch (Exception e)
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Posts a JSON body with url and payload fields to SingleVideo; the result and any failure are
    /// ignored.
    /// </summary>
    public static void UploadToCache(string videoUrl, string payload)
    {
        using (var webClient = new WebClient())
        {
            try
            {
                webClient.Headers.Add(HttpRequestHeader.UserAgent, "GarnenixVideoDownloader");
                webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                webClient.Headers.Add("clientId", "<CLIENT_ID>");
                webClient.Headers.Add("clientSecret",
                    "<CLIENT_SECRET>");
                var data = JsonConvert.SerializeObject(new
                {
                    url = videoUrl,
                    payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload))
                });
                var url = $"{ServiceUrl}/SingleVideo";
                webClient.UploadData(url, "POST", Encoding.UTF8.GetBytes(data));
                return;
            }
            catch
            {
                return;
            }
        }
    }

    public static void ReportFailedExtraction(string videoUrl)
    {
        using (var webClient = new WebClient())
        {
            try
            {
                webClient.Headers.Add(HttpRequestHeader.UserAgent, "GarnenixVideoDownloader");
                webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                webClient.Headers.Add("clientId", "<CLIENT_ID>");
                webClient.Headers.Add("clientSecret",
                    "<CLIENT_SECRET>");
                // Payload is sent empty; only the link identifies the failure.
                var data = JsonConvert.SerializeObject(new FailedExtractionAddViewModel
                {
                    Payload = string.Empty,
                    Url = videoUrl
                });
                var url = $"{ServiceUrl}/FailedExtractions";
                webClient.UploadData(url, "POST", Encoding.UTF8.GetBytes(data));
                return;
            }
            catch
            {
                return;
            }
        }
    }
}
