// Stand-ins on this machine for the licence server, the authorization server and the AI endpoint
// (not the real services). The licence and authorization stand-ins refuse every request: no key is
// ever valid here. The AI stand-in answers from the prompt it gets, in the "remarks|days|confidence"
// reply format that the program parses.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using System.Text.RegularExpressions;

namespace StandInServers;

public static class HttpStandIns
{
    public static WebApplication Build(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();

        app.MapPost("/api/license/activate", () => Results.Json(new
        {
            success = false,
            message = "This licence key is not valid."
        }));

        app.MapPost("/api/authorization/validate", () => Results.Json(new
        {
            success = false,
            subscriptionValid = false,
            message = "This installation is not authorized."
        }));

        app.MapPost("/api/generate", async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var prompt = body.RootElement.GetProperty("prompt").GetString() ?? "";
            // The request is what follows the prompt's fixed instructions, on its last lines.
            var ask = prompt.Split("Do not add markdown.").Last().Trim();
            var words = ask.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(50);
            var days = Regex.Match(ask, @"(\d+)\s*day", RegexOptions.IgnoreCase);
            var reply = $"{string.Join(' ', words)}|{(days.Success ? days.Groups[1].Value : "7")}|Medium";
            return Results.Json(new { response = reply, done = true });
        });

        return app;
    }
}
