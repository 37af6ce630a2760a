// Stand-in for the video lookup service behind ApiHelper (ServiceUrl, VIDEO_LOOKUP_URL), which can't be had here.
// Only the routes ApiHelper calls; payloads are kept in memory; clientId and clientSecret are taken as they come.
// Start: dotnet run --project stubs/VideoLookup -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;

var payloads = new ConcurrentDictionary<string, string>();
var app = WebApplication.CreateBuilder(args).Build();

app.MapGet("/SingleVideo", (string url) =>
    payloads.TryGetValue(url, out var payload) ? Results.Ok(new { payload }) : Results.NotFound());
app.MapPost("/SingleVideo", (Entry entry) => payloads[entry.Url] = entry.Payload);
app.MapPost("/FailedExtractions", (Entry entry) => Console.WriteLine($"failed extraction: {entry.Url}"));

app.Run();

record Entry(string Url, string Payload);
