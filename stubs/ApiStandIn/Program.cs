// Stand-in for the prescription API (the server at ApiBaseUrl), which cannot be had here. It keeps
// the gateway contract of shared/DESIGN.md in memory: GET /gateway/pending hands each queued item
// out once; the POST endpoints record what the gateway sends. Every /gateway call needs
// "Authorization: Bearer <Token>" (else 401) and an X-Gateway-Version of at least MinVersion
// (else 426). Control endpoints, for tests and tries: POST /control/{prescriptions|medication-requests|
// permission-checks} queues a JSON object or array; GET /control/received lists what the gateway sent.
// Start: ApiStandIn --urls https://127.0.0.1:PORT --Token=T [--MinVersion=V]
//        --Kestrel:Certificates:Default:Path=cert.pem --Kestrel:Certificates:Default:KeyPath=key.pem
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var token = app.Configuration["Token"] ?? throw new InvalidOperationException("--Token=... is required");
var minVersion = Version.Parse(app.Configuration["MinVersion"] ?? "0.0");

var pending = new Dictionary<string, ConcurrentQueue<JsonNode>>
{
    ["prescriptions"] = new(),
    ["medication_requests"] = new(),
    ["permission_checks"] = new()
};
var received = new ConcurrentQueue<JsonObject>();

app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/gateway"))
    {
        if (!Version.TryParse(context.Request.Headers["X-Gateway-Version"], out var version) || version < minVersion)
        {
            context.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
            await context.Response.WriteAsync($"gateway version {minVersion} or newer required");
            return;
        }

        if (context.Request.Headers.Authorization != $"Bearer {token}")
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
    }

    await next();
});

app.MapGet("/gateway/pending", () =>
{
    var work = new JsonObject();
    foreach (var (name, queue) in pending)
    {
        var items = new JsonArray();
        while (queue.TryDequeue(out var item))
        {
            items.Add(item);
        }

        work[name] = items;
    }

    return Results.Content(work.ToJsonString(), "application/json");
});

async Task<IResult> Record(HttpRequest request)
{
    received.Enqueue(new JsonObject
    {
        ["path"] = request.Path.Value,
        ["body"] = await JsonNode.ParseAsync(request.Body)
    });
    return Results.Ok();
}

app.MapPost("/gateway/prescriptions/{uuid}/status", (HttpRequest request) => Record(request));
app.MapPost("/gateway/medication-responses", Record);
app.MapPost("/gateway/permission-check-responses", Record);
app.MapPost("/gateway/logs", Record);

app.MapPost("/control/{kind}", async (string kind, HttpRequest request) =>
{
    if (!pending.TryGetValue(kind.Replace('-', '_'), out var queue))
    {
        return Results.NotFound();
    }

    var body = await JsonNode.ParseAsync(request.Body);
    foreach (var item in body is JsonArray array ? array.ToList() : new List<JsonNode?> { body })
    {
        queue.Enqueue(item!.DeepClone());
    }

    return Results.Ok();
});

app.MapGet("/control/received", () => Results.Content(new JsonArray(received.Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString(), "application/json"));

app.Run();
