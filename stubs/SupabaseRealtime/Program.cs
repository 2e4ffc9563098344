// Stands in for the project's Realtime edge function (a Supabase project's server, not to be had
// here): GET opens a server-sent-events stream for a session after the checks of its security mode,
// POST publishes a message to the session's open streams, or carries the host's decision on a guest.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;

// Every request first needs the configured apikey and session. A GET applies the mode's check,
// recording an undecided Access List guest as pending, then streams channel messages as events:
// READY, heartbeats and posted bodies. A POST strips line breaks, stores a given guest's status,
// and returns how many matching streams took the body.
var app = WebApplication.CreateBuilder(args).Build();
var settings = app.Configuration;
// "session/guest" -> state, as the host last decided or as a new guest was recorded.
var guestStates = new ConcurrentDictionary<string, string>();
var streams = new ConcurrentDictionary<Channel<string>, (string Session, string? Guest)>();

IResult? Refusal(HttpRequest request, string sessionID, out IConfigurationSection session)
{
    session = settings.GetSection($"Sessions:{sessionID}");
    if (request.Headers["apikey"] != settings["ApiKey"]) return Results.Unauthorized();
    return session.Exists() ? null : Results.NotFound("Unknown session");
}

app.MapGet("/functions/v1/Realtime", async (HttpContext context, string sessionID, string? pin, string? password, string? guest_id) =>
{
    if (Refusal(context.Request, sessionID, out var session) is { } refusal) return refusal;
    switch (session["Mode"])
    {
        case "PIN" when pin != session["Secret"]:
        case "Password" when password != session["Secret"]:
            return Results.Text("Wrong credential", statusCode: 401);
        case "Access List":
            var key = $"{sessionID}/{guest_id}";
            var state = guestStates.TryGetValue(key, out var decided) ? decided : session[$"Guests:{guest_id}"];
            if (state is "DENIED" or "ACCESS_REVOKED") return Results.Text("Guest denied", statusCode: 401);
            if (state != "APPROVED")
            {
                guestStates[key] = "PENDING_APPROVAL";
                return Results.Text("Guest not approved", statusCode: 401);
            }
            break;
    }

    var channel = Channel.CreateUnbounded<string>();
    streams[channel] = (sessionID, guest_id);
    channel.Writer.TryWrite("{\"type\":\"status\",\"status\":\"READY\"}");
    var period = TimeSpan.FromSeconds(settings.GetValue("HeartbeatSeconds", 15));
    using var heartbeat = new Timer(_ => channel.Writer.TryWrite("{\"type\":\"heartbeat\"}"), null, period, period);
    context.Response.ContentType = "text/event-stream";
    try
    {
        await foreach (var message in channel.Reader.ReadAllAsync(context.RequestAborted))
        {
            await context.Response.WriteAsync($"data: {message}\n\n", context.RequestAborted);
            await context.Response.Body.FlushAsync(context.RequestAborted);
        }
    }
    catch (OperationCanceledException) { }
    finally { streams.TryRemove(channel, out _); }
    return Results.Empty;
});

app.MapPost("/functions/v1/Realtime", async (HttpContext context, string sessionID, string? guest_id) =>
{
    if (Refusal(context.Request, sessionID, out _) is { } refusal) return refusal;
    var body = (await new StreamReader(context.Request.Body).ReadToEndAsync()).ReplaceLineEndings("");
    if (guest_id != null)
        guestStates[$"{sessionID}/{guest_id}"] = JsonDocument.Parse(body).RootElement.GetProperty("status").GetString()!;
    var reached = streams.Count(stream => stream.Value.Session == sessionID
        && (guest_id == null || stream.Value.Guest == guest_id) && stream.Key.Writer.TryWrite(body));
    return Results.Text(reached.ToString());
});

app.Run();
