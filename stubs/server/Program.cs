// Stand-in for the share server and its identity provider, on HttpListener at 127.0.0.1:PORT.
// Identity provider (issuer /realms/agent-share): discovery, authorize (redirects straight back
// with a code, no login page), token (code with PKCE check, refresh). Share server: agents and
// inboxes from seed/*.json, the send endpoints (recorded in received.jsonl, files saved under
// files/), a bearer check on /api, the PWA page at / and a .appinstaller offering version 1.1.0.0.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AgentShare.Stubs;

public sealed class ShareServer : IDisposable
{
    public const string OfferedVersion = "1.1.0.0";
    private readonly HttpListener _listener = new();
    private readonly string _dataDir;
    private readonly string _seedDir = Path.Combine(AppContext.BaseDirectory, "seed");
    private readonly ConcurrentDictionary<string, (string Challenge, string? Nonce, string ClientId)> _codes = new();
    private readonly ConcurrentDictionary<string, bool> _accessTokens = new(), _refreshTokens = new();

    public string BaseUrl { get; }
    public string Issuer => BaseUrl + "/realms/agent-share";
    public string RecordPath => Path.Combine(_dataDir, "received.jsonl");

    public ShareServer(int port, string dataDir)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _dataDir = dataDir;
        Directory.CreateDirectory(Path.Combine(dataDir, "files"));
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        Task.Run(LoopAsync);
    }

    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
        using var server = new ShareServer(port, args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "share-server"));
        Console.WriteLine($"share-server on {server.BaseUrl}, recording to {server.RecordPath}");
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(async () =>
            {
                try { await HandleAsync(ctx); }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); Reply(ctx, 500, "text/plain", ex.Message); }
            });
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url!.AbsolutePath;
        if (path == "/") { Reply(ctx, 200, "text/html; charset=utf-8", "<html><body><h1>Agent Share</h1></body></html>"); return; }
        if (path == "/companion.appinstaller")
        {
            Reply(ctx, 200, "application/xml", $"<?xml version=\"1.0\"?><AppInstaller Uri=\"{BaseUrl}/companion.appinstaller\" Version=\"{OfferedVersion}\" xmlns=\"http://schemas.microsoft.com/appx/appinstaller/2018\"><MainPackage Name=\"AgentShare.Companion\" Version=\"{OfferedVersion}\" Uri=\"{BaseUrl}/companion.msix\"/></AppInstaller>");
            return;
        }
        if (path == "/realms/agent-share/.well-known/openid-configuration")
        {
            Reply(ctx, 200, "application/json", JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["issuer"] = Issuer, ["authorization_endpoint"] = Issuer + "/authorize", ["token_endpoint"] = Issuer + "/token",
                ["jwks_uri"] = Issuer + "/jwks", ["response_types_supported"] = new[] { "code" },
                ["code_challenge_methods_supported"] = new[] { "S256" },
            }));
            return;
        }
        if (path == "/realms/agent-share/jwks") { Reply(ctx, 200, "application/json", "{\"keys\":[]}"); return; }
        if (path == "/realms/agent-share/authorize")
        {
            var q = req.QueryString;
            var code = NewToken();
            _codes[code] = (q["code_challenge"] ?? "", q["nonce"], q["client_id"] ?? "");
            ctx.Response.Redirect($"{q["redirect_uri"]}?code={code}&state={Uri.EscapeDataString(q["state"] ?? "")}");
            ctx.Response.Close();
            return;
        }
        if (path == "/realms/agent-share/token") { Token(ctx, await new StreamReader(req.InputStream).ReadToEndAsync()); return; }

        if (!path.StartsWith("/api/")) { Reply(ctx, 404, "text/plain", "not found"); return; }
        var auth = req.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ") || !_accessTokens.ContainsKey(auth.Substring(7)))
        {
            Console.WriteLine($"refused {req.HttpMethod} {path}: unknown token");
            Reply(ctx, 401, "text/plain", "unknown token");
            return;
        }
        var parts = path.Split('/');
        if (path == "/api/agents")
        {
            var agents = JsonNode.Parse(File.ReadAllText(Path.Combine(_seedDir, "agents.json")))!.AsArray();
            if (req.QueryString["onlyActive"] == "true")
                agents = new JsonArray(agents.Where(a => (string?)a!["status"] != "offline").Select(a => a!.DeepClone()).ToArray());
            Reply(ctx, 200, "application/json", agents.ToJsonString());
        }
        else if (path == "/api/inboxes")
            Reply(ctx, 200, "application/json", File.ReadAllText(Path.Combine(_seedDir, "inboxes.json")));
        else if (req.HttpMethod == "POST" && parts.Length == 5 && parts[2] == "inboxes" && parts[4] is "text" or "url")
        {
            var body = JsonNode.Parse(await new StreamReader(req.InputStream).ReadToEndAsync())!.AsObject();
            body["inbox"] = parts[3];
            body["kind"] = parts[4];
            Record(ctx, body);
        }
        else if (req.HttpMethod == "POST" && parts.Length == 5 && parts[2] == "inboxes" && parts[4] == "files")
        {
            var content = new StreamContent(req.InputStream);
            content.Headers.TryAddWithoutValidation("Content-Type", req.ContentType);
            var multipart = await content.ReadAsMultipartAsync();
            var body = new JsonObject { ["inbox"] = parts[3], ["kind"] = "file" };
            foreach (var part in multipart.Contents)
            {
                var name = part.Headers.ContentDisposition?.Name?.Trim('"');
                if (name == "file")
                {
                    var fileName = Path.GetFileName(part.Headers.ContentDisposition!.FileName!.Trim('"'));
                    var saved = Path.Combine(_dataDir, "files", $"{parts[3]}-{fileName}");
                    File.WriteAllBytes(saved, await part.ReadAsByteArrayAsync());
                    body["fileName"] = fileName;
                    body["contentType"] = part.Headers.ContentType?.MediaType;
                    body["saved"] = saved;
                }
                else if (name is not null) body[name] = await part.ReadAsStringAsync();
            }
            Record(ctx, body);
        }
        else Reply(ctx, 404, "text/plain", "not found");
    }

    private void Token(HttpListenerContext ctx, string form)
    {
        var f = form.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p.Length > 1 ? p[1].Replace('+', ' ') : ""));
        string? nonce = null, clientId = f.TryGetValue("client_id", out var c) ? c : "";
        if (f["grant_type"] == "authorization_code")
        {
            if (!_codes.TryRemove(f["code"], out var grant)) { Reply(ctx, 400, "application/json", "{\"error\":\"invalid_grant\"}"); return; }
            using var sha = SHA256.Create();
            var expected = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(f.TryGetValue("code_verifier", out var v) ? v : "")))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (expected != grant.Challenge) { Reply(ctx, 400, "application/json", "{\"error\":\"invalid_grant\",\"error_description\":\"PKCE\"}"); return; }
            nonce = grant.Nonce;
            clientId = grant.ClientId;
        }
        else if (f["grant_type"] != "refresh_token" || !_refreshTokens.TryRemove(f["refresh_token"], out _))
        {
            Reply(ctx, 400, "application/json", "{\"error\":\"invalid_grant\"}");
            return;
        }
        string access = NewToken(), refresh = NewToken();
        _accessTokens[access] = true;
        _refreshTokens[refresh] = true;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new JsonObject { ["iss"] = Issuer, ["sub"] = "user-1", ["aud"] = clientId, ["iat"] = now, ["exp"] = now + 300, ["name"] = "Test Bruger" };
        if (nonce is not null) claims["nonce"] = nonce;
        var idToken = B64("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + B64(claims.ToJsonString()) + ".";
        Console.WriteLine($"token issued ({f["grant_type"]})");
        Reply(ctx, 200, "application/json", new JsonObject
        {
            ["access_token"] = access, ["refresh_token"] = refresh, ["id_token"] = idToken, ["token_type"] = "Bearer", ["expires_in"] = 300,
        }.ToJsonString());
    }

    private void Record(HttpListenerContext ctx, JsonObject body)
    {
        var line = body.ToJsonString();
        lock (_listener) File.AppendAllText(RecordPath, line + "\n");
        Console.WriteLine("received: " + line);
        Reply(ctx, 200, "application/json", "{\"ok\":true}");
    }

    private static string NewToken() => Guid.NewGuid().ToString("N");
    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static void Reply(HttpListenerContext ctx, int status, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
