// Stand-in for the three servers that the BIS ClientProxy WCF Server talks to for its smart clients: the Id service
// (tokens for the client_credentials form), the RealTimeService (a SignalR hub) and the push notification service (VAPID key
// pair and the two send actions). Each request it takes is written to standard output.
// Options: --urls (default http://localhost:5080), --token-lifetime seconds (default 3600).
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

// Hosts all three services in one web app, where /connect/token issues random tokens only for the
// client_credentials grant and stores each with its expiry in a shared dictionary. The middleware
// answers 401 on any other path unless such an unexpired token comes as a Bearer header or
// access_token query. A new P-256 VAPID key pair is made at each start. The push send actions log
// their body and give 500 when SubscriptionData is missing, an empty string or an empty array. The
// hub sends program connections the live session ids when they reconnect and the session of each
// smart client that leaves.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:5080");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSignalR();
var app = builder.Build();
int tokenLifetime = app.Configuration.GetValue("token-lifetime", 3600);
var tokens = new ConcurrentDictionary<string, DateTime>();

// Every request but the Id service's carries a token that the Id service issued and that has not expired
app.Use(async (context, next) =>
{
    string authorization = context.Request.Headers.Authorization;
    string token = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7) : context.Request.Query["access_token"];
    if (!context.Request.Path.StartsWithSegments("/connect") && !(token != null && tokens.TryGetValue(token, out DateTime expiry) && expiry > DateTime.UtcNow))
    {
        Console.WriteLine($"REFUSED {context.Request.Method} {context.Request.Path}: no valid token");
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

app.MapPost("/connect/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "client_credentials")
        return Results.BadRequest();
    string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    tokens[token] = DateTime.UtcNow.AddSeconds(tokenLifetime);
    Console.WriteLine($"ID token issued to {form["client_id"]}, scope {form["scope"]}, for {tokenLifetime} s");
    return Results.Json(new Dictionary<string, object> { ["access_token"] = token, ["token_type"] = "Bearer", ["absolute_token_expires_in"] = tokenLifetime });
});

using var vapidKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
ECParameters key = vapidKey.ExportParameters(true);
string publicKey = Base64Url.EncodeToString([4, .. key.Q.X, .. key.Q.Y]);
string privateKey = Base64Url.EncodeToString(key.D);
Console.WriteLine($"PUSH VAPID public key {publicKey}");

app.MapGet("/PushNotification/GetVapidDetails", () =>
    Results.Json(new Dictionary<string, string> { ["subject"] = "mailto:bis@localhost", ["publicKey"] = publicKey, ["privateKey"] = privateKey }));

foreach (string action in new[] { "SendNotificationBySubscription", "SendNotificationBySubscriptionList" })
{
    app.MapPost("/PushNotification/" + action, async (HttpRequest request) =>
    {
        using JsonDocument body = await JsonDocument.ParseAsync(request.Body);
        Console.WriteLine($"PUSH {action} {JsonSerializer.Serialize(body.RootElement)}");
        body.RootElement.TryGetProperty("SubscriptionData", out JsonElement subscription);
        bool noSubscription = subscription.ValueKind switch
        {
            JsonValueKind.String => subscription.GetString() == string.Empty,
            JsonValueKind.Array => subscription.GetArrayLength() == 0,
            _ => true
        };
        return noSubscription ? Results.StatusCode(500) : Results.Ok();
    });
}

app.MapHub<RealTimeService>("/RealTimeService");
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"STAND-IN listening on {string.Join(", ", app.Urls)}"));
app.Run();

/// <summary>The hub: the program connects with IsInternalClient true, smart clients with the query sessionId.</summary>
class RealTimeService : Hub
{
    private static readonly ConcurrentDictionary<string, string> SmartClientSessions = new();
    private static readonly ConcurrentDictionary<string, bool> ProgramConnections = new();

    public override async Task OnConnectedAsync()
    {
        HttpRequest request = Context.GetHttpContext().Request;
        if (request.Headers["IsInternalClient"] == "true")
        {
            ProgramConnections[Context.ConnectionId] = true;
            string isReconnect = request.Headers["IsReconnect"];
            Console.WriteLine($"HUB program connected, IsReconnect {isReconnect}");
            if (bool.TryParse(isReconnect, out bool reconnect) && reconnect)
                await Clients.Caller.SendAsync("OnCheckForInActiveSession", SmartClientSessions.Values.Distinct().ToList());
        }
        else
        {
            SmartClientSessions[Context.ConnectionId] = request.Query["sessionId"];
            Console.WriteLine($"HUB smart client connected, session {request.Query["sessionId"]}");
        }
    }

    public override async Task OnDisconnectedAsync(Exception exception)
    {
        if (ProgramConnections.TryRemove(Context.ConnectionId, out _))
            Console.WriteLine("HUB program left");
        if (SmartClientSessions.TryRemove(Context.ConnectionId, out string session))
        {
            Console.WriteLine($"HUB smart client left, session {session}");
            await Clients.Clients(ProgramConnections.Keys.ToList()).SendAsync("OnClientDisconnected", session);
        }
    }

    public void AlarmStateChange(JsonElement alarmMessageDetail) => Write(nameof(AlarmStateChange), alarmMessageDetail);
    public void AlarmMessageAcceptConfirmed(string sessionId, uint identifier, bool accepted) => Write(nameof(AlarmMessageAcceptConfirmed), sessionId, identifier, accepted);
    public void AlarmMessageDeleteConfirmed(string sessionId, uint transactionId, string nonDeleted) => Write(nameof(AlarmMessageDeleteConfirmed), sessionId, transactionId, nonDeleted);
    public void LogOffOnBisDisconnected(string sessionId) => Write(nameof(LogOffOnBisDisconnected), sessionId);
    public void LogOffOnWCFShutdown() => Write(nameof(LogOffOnWCFShutdown));

    private static void Write(string name, params object[] args) => Console.WriteLine($"HUB {name} {JsonSerializer.Serialize(args)}");
}
