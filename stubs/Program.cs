// STAND-IN, not the real services: one small in-memory server standing in for what the
// integration adapters call, so each job can run on this machine. It serves the chat and generic
// incoming webhooks (/hooks/{name}), HubSpot's CRM objects API (create and search) and its OAuth
// (/oauth/authorize, /oauth/v1/token), and Salesforce's token endpoint (/services/oauth2/token).
// Bind it to 127.0.0.1 with --urls; the OAuth client it accepts comes from its settings
// StandIn:ClientId and StandIn:ClientSecret (with none set, every token request is refused):
//   dotnet run --project stubs -- --urls http://127.0.0.1:5080 --StandIn:ClientId=ID --StandIn:ClientSecret=SECRET
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
// A search body is read by HubSpot's exact names (propertyName, operator, value), as HubSpot does.
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNameCaseInsensitive = false);
var app = builder.Build();
var clientId = app.Configuration["StandIn:ClientId"];
var clientSecret = app.Configuration["StandIn:ClientSecret"];
var printed = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

var hooks = new ConcurrentDictionary<string, List<JsonNode?>>();
var objects = new ConcurrentDictionary<string, List<(string Id, JsonObject Properties)>>(StringComparer.OrdinalIgnoreCase);
var accessTokens = new ConcurrentDictionary<string, bool>();
var refreshTokens = new ConcurrentDictionary<string, bool>();
var codeChallenges = new ConcurrentDictionary<string, string>();
var lastId = 0;

// Incoming webhooks: keep and print each JSON body; GET lists what a hook received, in order.
app.MapPost("/hooks/{name}", async (string name, HttpRequest request) =>
{
    JsonNode? body;
    try
    {
        body = await JsonSerializer.DeserializeAsync<JsonNode>(request.Body);
    }
    catch (JsonException ex)
    {
        return Results.BadRequest(new { error = "body is not JSON", detail = ex.Message });
    }

    var received = hooks.GetOrAdd(name, _ => []);
    lock (received) received.Add(body);
    Console.WriteLine($"POST /hooks/{name}\n{body?.ToJsonString(printed) ?? "null"}");
    // Slack's incoming webhooks answer 200 with the text "ok", while this stub answers 200 with an
    // empty body.
    return Results.Ok();
});

app.MapGet("/hooks/{name}", (string name) =>
{
    var received = hooks.GetOrAdd(name, _ => []);
    lock (received) return Results.Json(received.ToArray(), printed);
});

// HubSpot CRM objects: create from {"properties": {...}}, and search by filter groups.
app.MapPost("/crm/v3/objects/{type}", async (string type, HttpRequest request) =>
{
    if (!Authorized(request)) return NotAuthenticated();

    JsonObject? body;
    try
    {
        body = await JsonSerializer.DeserializeAsync<JsonObject>(request.Body);
    }
    catch (JsonException ex)
    {
        return CrmError(400, "VALIDATION_ERROR", "Invalid input JSON: " + ex.Message);
    }

    if (body?["properties"] is not JsonObject properties) return CrmError(400, "VALIDATION_ERROR", "properties is required");

    var id = Interlocked.Increment(ref lastId).ToString();
    var stored = objects.GetOrAdd(type, _ => []);
    lock (stored) stored.Add((id, (JsonObject)properties.DeepClone()));
    // HubSpot's create reply also carries createdAt, updatedAt and archived. This stub echoes only
    // the id and the properties as sent, and every object type shares one id counter.
    return Results.Json(new { id, properties }, statusCode: 201);
});

app.MapPost("/crm/v3/objects/{type}/search", (string type, SearchRequest search, HttpRequest request) =>
{
    if (!Authorized(request)) return NotAuthenticated();

    var filters = (search.FilterGroups ?? []).SelectMany(g => g.Filters ?? []).ToList();
    if (filters.Any(f => f.PropertyName is null || f.Operator is null))
        return CrmError(400, "VALIDATION_ERROR", "Invalid input JSON: each filter needs propertyName and operator");
    if (filters.FirstOrDefault(f => f.Operator is not ("EQ" or "CONTAINS_TOKEN")) is { } unsupported)
        return CrmError(400, "VALIDATION_ERROR", $"operator {unsupported.Operator} is not supported here");

    var stored = objects.GetOrAdd(type, _ => []);
    List<(string Id, JsonObject Properties)> matches;
    lock (stored)
    {
        // Filters within a group must all match; any group may match.
        matches = stored
            .Where(o => (search.FilterGroups ?? []).Any(g => (g.Filters ?? []).All(f => Matches(o.Properties, f))))
            .Take(search.Limit ?? 10)
            .ToList();
    }

    // Here total counts only the results kept after the limit, and no paging cursor is returned.
    // HubSpot's total counts every match.
    return Results.Json(new { total = matches.Count, results = matches.Select(m => new { id = m.Id, properties = m.Properties }) });
});

// OAuth: the browser sign-in, and the token endpoints of HubSpot and Salesforce.
app.MapGet("/oauth/authorize", (HttpRequest request) =>
{
    var query = request.Query;
    string redirectUri = query["redirect_uri"].ToString(), challenge = query["code_challenge"].ToString();
    if (string.IsNullOrEmpty(clientId) || query["client_id"] != clientId)
        return OAuthError(401, "invalid_client", "client_id is not this stand-in's client");
    if (!Uri.IsWellFormedUriString(redirectUri, UriKind.Absolute) || challenge.Length == 0)
        return OAuthError(400, "invalid_request", "redirect_uri and code_challenge are required");

    // HubSpot first shows a sign-in and consent page. This stub issues a code at once and ignores
    // the scope parameter.
    var code = NewSecret();
    codeChallenges[code] = challenge;
    var separator = redirectUri.Contains('?') ? '&' : '?';
    return Results.Redirect($"{redirectUri}{separator}code={code}&state={Uri.EscapeDataString(query["state"].ToString())}");
});

app.MapPost("/oauth/v1/token", (HttpRequest request) => IssueTokenAsync(request, salesforce: false));
app.MapPost("/services/oauth2/token", (HttpRequest request) => IssueTokenAsync(request, salesforce: true));

app.Run();

async Task<IResult> IssueTokenAsync(HttpRequest request, bool salesforce)
{
    if (!request.HasFormContentType) return OAuthError(400, "invalid_request", "a form body is required");

    var form = await request.ReadFormAsync();
    if (string.IsNullOrEmpty(clientId) || form["client_id"] != clientId || form["client_secret"] != clientSecret)
        return OAuthError(401, "invalid_client", "invalid client credentials");

    string? refreshToken;
    switch (form["grant_type"].ToString())
    {
        case "authorization_code":
            if (!codeChallenges.TryRemove(form["code"].ToString(), out var challenge) || challenge != S256(form["code_verifier"].ToString()))
                return OAuthError(400, "invalid_grant", "code is unknown or used, or code_verifier does not match its challenge");
            refreshToken = NewSecret();
            refreshTokens[refreshToken] = true;
            break;
        case "refresh_token":
            refreshToken = form["refresh_token"].ToString();
            if (!refreshTokens.ContainsKey(refreshToken)) return OAuthError(400, "invalid_grant", "refresh_token was not issued here");
            break;
        case "client_credentials":
            refreshToken = null;
            break;
        default:
            return OAuthError(400, "unsupported_grant_type", "grant type not supported");
    }

    var accessToken = NewSecret();
    accessTokens[accessToken] = true;
    // expires_in is reported but never enforced. Issued access tokens stay valid until the stub
    // stops, unlike those of the real services.
    var response = new Dictionary<string, object> { ["access_token"] = accessToken, ["token_type"] = "Bearer", ["expires_in"] = 1800 };
    if (refreshToken is not null) response["refresh_token"] = refreshToken;
    if (salesforce)
    {
        // Salesforce returns the org's instance URL, while this stub returns its own host under
        // https even when it listens on http.
        var instanceUrl = $"https://{request.Host}";
        response["instance_url"] = instanceUrl;
        response["id"] = $"{instanceUrl}/id/{clientId}";
    }

    return Results.Json(response);
}

bool Authorized(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) && accessTokens.ContainsKey(header["Bearer ".Length..]);
}

static bool Matches(JsonObject properties, Filter filter)
{
    var value = properties[filter.PropertyName] switch
    {
        JsonValue v when v.TryGetValue<string>(out var text) => text,
        { } node => node.ToJsonString(),
        null => null,
    };
    if (value is null) return false;

    return filter.Operator == "EQ"
        ? string.Equals(value, filter.Value, StringComparison.OrdinalIgnoreCase)
        : filter.Value.StartsWith('*')
            ? value.EndsWith(filter.Value[1..], StringComparison.OrdinalIgnoreCase)
            : value.Contains(filter.Value, StringComparison.OrdinalIgnoreCase);
}

static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

static string S256(string verifier)
    => Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

static IResult NotAuthenticated()
    => CrmError(401, "INVALID_AUTHENTICATION", "Authentication credentials not found or not issued here.");

static IResult CrmError(int status, string category, string message) => Results.Json(new { category, message }, statusCode: status);

static IResult OAuthError(int status, string error, string description)
    => Results.Json(new { error, error_description = description }, statusCode: status);

record SearchRequest(List<FilterGroup>? FilterGroups, int? Limit);

record FilterGroup(List<Filter>? Filters);

record Filter(string PropertyName, string Operator, string Value);
