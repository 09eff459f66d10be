// Stand-in for the cloud web API and the dispensing systems' web APIs (see README, "Stand-ins").
// Serves the JSON seed files in seed/ (or SEED_DIR) generically, one route per top-level key, and
// records every request it receives (GET /_requests, and requests.jsonl in REQUESTS_DIR or the content root).
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

var projectDir = FindProjectDir();
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = projectDir });
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5057");
}
var app = builder.Build();
var root = app.Environment.ContentRootPath;
var seedDir = Environment.GetEnvironmentVariable("SEED_DIR") ?? Path.Combine(root, "seed");
var requestsFile = Path.Combine(Environment.GetEnvironmentVariable("REQUESTS_DIR") ?? root, "requests.jsonl");
var nodeOptions = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
var docOptions = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
var writeOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var seed = new Dictionary<string, JsonNode>(StringComparer.OrdinalIgnoreCase);
var requests = new List<JsonObject>();
var tokens = new HashSet<string>();
var gate = new object();

void LoadSeed()
{
    lock (gate)
    {
        seed.Clear();
        foreach (var file in Directory.GetFiles(seedDir, "*.json").OrderBy(f => f))
        {
            foreach (var pair in JsonNode.Parse(File.ReadAllText(file), nodeOptions, docOptions).AsObject())
            {
                seed[pair.Key.Trim('/')] = pair.Value?.DeepClone();
            }
        }
    }
}

void ClearRequests()
{
    lock (requests)
    {
        requests.Clear();
        File.WriteAllText(requestsFile, "");
    }
}

JsonNode Parse(string text) => string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text, nodeOptions, docOptions);
string Text(JsonNode node) => node is JsonValue v && v.TryGetValue(out string s) ? s : node?.ToJsonString() ?? "null";
IResult Json(JsonNode node, int status = 200) => Results.Content(node?.ToJsonString(writeOptions) ?? "null", "application/json", null, status);

// Items of the array matching every query parameter that is a property of some item.
List<JsonNode> Matching(JsonArray array, IQueryCollection query)
{
    var filters = query.Where(q => array.Any(i => i is JsonObject o && o.ContainsKey(q.Key))).ToList();
    return array.Where(i => filters.All(f => i is JsonObject o && o.TryGetPropertyValue(f.Key, out var v)
        && f.Value.Any(x => string.Equals(x, Text(v), StringComparison.OrdinalIgnoreCase)))).ToList();
}

LoadSeed();
ClearRequests();

app.Use(async (ctx, next) =>
{
    var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    ctx.Items["body"] = body;
    var path = ctx.Request.Path.Value ?? "";
    if (!path.StartsWith("/_"))
    {
        var record = new JsonObject
        {
            ["time"] = DateTime.Now.ToString("o"),
            ["method"] = ctx.Request.Method,
            ["path"] = path,
            ["query"] = ctx.Request.QueryString.Value?.TrimStart('?') ?? "",
            ["authorization"] = ctx.Request.Headers.Authorization.ToString(),
            ["body"] = body
        };
        lock (requests)
        {
            requests.Add(record);
            File.AppendAllText(requestsFile, record.ToJsonString(writeOptions) + "\n");
        }
    }
    // The cloud's routes serve only the holders of a token that POST /token issued.
    var cloud = new[] { "/api/", "/sqs/", "/external/" }.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    lock (tokens)
    {
        if (cloud && !tokens.Contains(ctx.Request.Headers.Authorization.ToString()))
        {
            ctx.Response.StatusCode = 401;
            return;
        }
    }
    await next();
});

string Body(HttpContext ctx) => (string)ctx.Items["body"];

app.MapGet("/_requests", (string path) =>
{
    lock (requests)
    {
        var prefix = (path ?? "").TrimStart('/');
        return Json(new JsonArray(requests.Where(r => ((string)r["path"]).TrimStart('/').StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(r => (JsonNode)r.DeepClone()).ToArray()));
    }
});
app.MapDelete("/_requests", () => { ClearRequests(); return Json(new JsonObject { ["success"] = true }); });
app.MapPost("/_reset", () => { LoadSeed(); ClearRequests(); return Json(new JsonObject { ["success"] = true }); });
app.MapPut("/_seed/{**key}", (string key, HttpContext ctx) =>
{
    lock (gate)
    {
        seed[Uri.UnescapeDataString(key).Trim('/')] = Parse(Body(ctx));
    }
    return Json(new JsonObject { ["success"] = true });
});

app.MapPost("/token", (HttpContext ctx) =>
{
    var form = QueryHelpers.ParseQuery(Body(ctx));
    string F(string name) => form.TryGetValue(name, out var v) ? v.ToString() : null;
    bool valid;
    lock (gate)
    {
        valid = F("grant_type") == "password" && seed.TryGetValue("_users", out var users) && users is JsonArray list
            && list.Any(u => string.Equals(Text(u?["username"]), F("username"), StringComparison.OrdinalIgnoreCase)
                && Text(u?["password"]) == F("password") && Text(u?["client_id"]) == F("client_id")
                && Text(u?["client_secret"]) == F("client_secret"));
    }
    if (!valid)
    {
        return Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "The user name or password is incorrect." }, 400);
    }
    var token = Guid.NewGuid().ToString();
    lock (tokens)
    {
        tokens.Add(token);
    }
    var now = DateTime.UtcNow;
    return Json(new JsonObject
    {
        ["token"] = token, ["token_type"] = "bearer", ["expires_in"] = 86399, ["userName"] = F("username"),
        [".issued"] = now.ToString("r"), [".expires"] = now.AddSeconds(86399).ToString("r")
    });
});

// The cloud's lookups: the quick-dispense scripts of the posted prescription ids, and the drugs
// matching the posted drug codes or barcodes (APN codes).
app.MapPost("/api/quickdispense/ids", (HttpContext ctx) =>
{
    var ids = Parse(Body(ctx))?["prescriptionIds"]?.AsArray().Select(Text).ToHashSet() ?? new HashSet<string>();
    lock (gate)
    {
        var scripts = seed.TryGetValue("api/quickdispense/scripts", out var all) ? all.AsArray() : new JsonArray();
        return Json(new JsonArray(scripts.Where(x => ids.Contains(Text(x?["PrescriptionId"]))).Select(x => x.DeepClone()).ToArray()));
    }
});
app.MapPost("/api/drugs/other-means", (HttpContext ctx) =>
{
    var wanted = Parse(Body(ctx))?.AsArray().ToList() ?? new List<JsonNode>();
    bool Same(JsonNode a, JsonNode b) => a != null && b != null && Text(a) == Text(b);
    bool Wanted(JsonNode drug) => wanted.Any(w => Same(w?["DrugCode"], drug?["DrugCode"]) || Same(w?["Barcode"], drug?["APNCode"]));
    lock (gate)
    {
        var drugs = (seed.TryGetValue("api/drugs", out var all) ? all.AsArray() : new JsonArray()).Where(Wanted).Select(x => x.DeepClone()).ToArray();
        return Json(new JsonObject { ["Data"] = new JsonArray(drugs), ["Total"] = drugs.Length, ["IsSuccess"] = true });
    }
});

app.MapGet("/{**key}", (string key, HttpContext ctx) =>
{
    lock (gate)
    {
        if (!seed.TryGetValue((key ?? "").Trim('/'), out var value))
        {
            return Results.NotFound();
        }
        return value is JsonArray array ? Json(new JsonArray(Matching(array, ctx.Request.Query).Select(i => i?.DeepClone()).ToArray())) : Json(value);
    }
});
app.MapPost("/{**key}", (string key, HttpContext ctx) =>
{
    key = (key ?? "").Trim('/');
    var body = Body(ctx);
    lock (gate)
    {
        if (seed.TryGetValue(key, out var value) && value is JsonArray array)
        {
            JsonNode node;
            try
            {
                node = Parse(body);
            }
            catch (JsonException)
            {
                node = JsonValue.Create(body);
            }
            foreach (var item in node is JsonArray many ? many.ToList() : new List<JsonNode> { node })
            {
                if (item != null)
                {
                    array.Add(item.DeepClone());
                }
            }
            return Results.Content(body, "application/json");
        }
        if (seed.TryGetValue("POST /" + key, out var reply) || seed.TryGetValue("POST " + key, out reply))
        {
            return Json(reply);
        }
        return Results.NotFound();
    }
});

app.Run();

// The folder holding StandInServer.csproj (found upward from the binaries), else the binaries' folder.
static string FindProjectDir()
{
    for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
    {
        if (File.Exists(Path.Combine(dir.FullName, "StandInServer.csproj")))
        {
            return dir.FullName;
        }
    }
    return AppContext.BaseDirectory;
}
