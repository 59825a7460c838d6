// Stand-in for the organizations' portal server (the real one can't be had here): the REST API that
// GarreZo calls, answered from data.json beside it. Tokens are issued by the token endpoint and
// checked on the Bearer endpoints; what is posted to errorlog and device/fcmdevice is appended, one
// JSON line each, to the file named by PORTAL_RECEIVED. API names are those Utils.GetAPI_Name
// builds: "Customer" (us) or "ApiCustomer" / "Api{release}Location" (ca).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
var organizations = data["organizations"].AsArray();
var received = Environment.GetEnvironmentVariable("PORTAL_RECEIVED") ?? Path.Combine(AppContext.BaseDirectory, "received.jsonl");
var tokens = new ConcurrentDictionary<string, JsonNode>();

var app = WebApplication.CreateBuilder(args).Build();

JsonNode Organization(string code) => organizations.FirstOrDefault(o => string.Equals((string)o["code"], code, StringComparison.OrdinalIgnoreCase));

// The API name must be the one the app builds for this organization's release.
bool Named(string api, string name, JsonNode org) =>
    api == name || api == "Api" + (name == "Customer" ? "" : (string)org["releaseVersion"]) + name;

JsonNode Bearer(HttpRequest request, string code)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.TryGetValue(header["Bearer ".Length..], out var user)
        && string.Equals((string)user["code"], code, StringComparison.OrdinalIgnoreCase) ? user : null;
}

void Keep(string endpoint, string code, JsonNode body, string user = null)
{
    var line = new JsonObject { ["endpoint"] = endpoint, ["code"] = code, ["user"] = user, ["body"] = body };
    lock (received)
        File.AppendAllText(received, line.ToJsonString() + "\n");
}

app.MapGet("/{api}/{code}/feature", (string api, string code) =>
    Organization(code) is { } org && Named(api, "Customer", org)
        ? Results.Json(new { versionNumber = (string)org["versionNumber"], parentAppName = (string)org["parentAppName"], releaseVersion = (string)org["releaseVersion"] })
        : Results.NotFound());

app.MapGet("/{api}/{code}/program", (string api, string code) =>
    Organization(code) is { } org && Named(api, "Location", org)
        ? Results.Json(new { organization = (string)org["organization"], programName = (string)org["programName"], logoFile = (string)org["logoFile"], isCorporate = (bool)org["isCorporate"] })
        : Results.NotFound());

app.MapGet("/{api}/{code}/program/all-programs", (string api, string code) =>
    Organization(code) is { } org && Named(api, "Location", org) && (bool)org["isCorporate"]
        ? Results.Json(organizations.Where(o => string.Equals((string)o["corporate"], code, StringComparison.OrdinalIgnoreCase))
            .Select(o => new { programName = (string)o["programName"], state = (string)o["state"], applicationName = (string)o["code"] }))
        : Results.NotFound());

app.MapPost("/{api}/{code}/token", async (string api, string code, HttpRequest request) =>
{
    if (Organization(code) is not { } org || !Named(api, "Authentication", org))
        return Results.NotFound();
    var form = await request.ReadFormAsync();
    var user = data["users"].AsArray().FirstOrDefault(u => string.Equals((string)u["code"], code, StringComparison.OrdinalIgnoreCase)
        && string.Equals((string)u["email"], form["username"], StringComparison.OrdinalIgnoreCase) && (string)u["password"] == form["password"]);
    if (form["grant_type"] != "password" || user == null)
        return Results.Json(new { title = "Sign-in failed", detail = "The user name or password is incorrect.", status = 400 }, statusCode: 400);
    var token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
    tokens[token] = user;
    return Results.Json(new
    {
        access_token = token,
        refresh_token = Convert.ToHexString(Guid.NewGuid().ToByteArray()),
        user_id = (int)user["user_id"],
        firstName = (string)user["firstName"],
        lastName = (string)user["lastName"],
        accessType = (string)user["accessType"],
    });
});

app.MapGet("/{api}/{code}/adults", (string api, string code, HttpRequest request) =>
{
    if (Organization(code) is not { } org || !Named(api, "Demographics", org))
        return Results.NotFound();
    if (Bearer(request, code) == null)
        return Results.Unauthorized();
    return Results.Json(data["adults"].AsArray().Where(a => string.Equals((string)a["code"], code, StringComparison.OrdinalIgnoreCase)));
});

app.MapPost("/{api}/{code}/device/fcmdevice", async (string api, string code, HttpRequest request) =>
{
    if (Organization(code) is not { } org || !Named(api, "Communication", org))
        return Results.NotFound();
    if (Bearer(request, code) is not { } user)
        return Results.Unauthorized();
    var body = await JsonNode.ParseAsync(request.Body);
    if (string.IsNullOrEmpty((string)body?["fcmToken"]))
        return Results.BadRequest();
    Keep("fcmdevice", code, body, (string)user["email"]);
    return Results.Ok();
});

// Error reports come from any organization's code, or "demo" when the app has none.
app.MapPost("/{api}/{code}/errorlog", async (string api, string code, HttpRequest request) =>
{
    if (!api.EndsWith("Customer"))
        return Results.NotFound();
    Keep("errorlog", code, await JsonNode.ParseAsync(request.Body));
    return Results.Ok();
});

app.Run();
