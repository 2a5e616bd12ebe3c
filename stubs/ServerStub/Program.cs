// STAND-IN for the vendor's server, which cannot be had here. It answers the two calls the
// program makes:
//   GET  /api/update?version=…&lang=zh|en  compares the caller's version with --latest and answers
//                                          the JSON that UpdateChecker.UpdateDto reads;
//   POST /license/sync                     a licence server stand-in: refuses every request
//                                          (400 {"result":"invalid"}), so no licence is ever granted.
// Start:  dotnet run --project stubs/ServerStub -- --urls http://127.0.0.1:5080 --latest 2.5.0
// Point the program at it with the environment variable PAGE2IMAGE_SERVER_URL=http://127.0.0.1:5080
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var latest = Normalize(app.Configuration["latest"] ?? "2.4.0");
var publishedAt = app.Configuration["published"] ?? DateTime.UtcNow.ToString("yyyy-MM-dd");

app.MapGet("/api/update", (HttpRequest request, string? version, string? lang) =>
{
    bool available = Parse(latest) > Parse(Normalize(version));
    return Results.Json(new
    {
        available,
        latest,
        notes = lang == "zh" ? $"Page2Image {latest} 已发布。" : $"Page2Image {latest} is out.",
        downloadUrl = $"{request.Scheme}://{request.Host}/download/Page2Image-{latest}.zip",
        mandatory = false,
        publishedAt,
    });
});

app.MapPost("/license/sync", () => Results.Json(new { result = "invalid" }, statusCode: StatusCodes.Status400BadRequest));

app.Run();

static string Normalize(string? v) => (v ?? string.Empty).Trim().TrimStart('v', 'V');

// Missing parts count as 0, so 2.5 and 2.5.0 are equal; anything unparsable is 0.0.0.
static Version Parse(string v) => Version.TryParse(v.Contains('.') ? v : v + ".0", out var parsed)
    ? new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0))
    : new Version(0, 0, 0, 0);
