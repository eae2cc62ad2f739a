using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using AgentShare.Companion.Auth;

namespace AgentShare.Companion;

/// <summary>
/// The share server's API under <see cref="AppConfig.ApiBase"/>: agents, inboxes and the send
/// endpoints. Every call carries the access token as bearer; a non-success answer throws.
/// </summary>
public sealed class ShareServerClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly AppConfig _cfg;
    private readonly Func<Task<string?>> _accessToken;

    public ShareServerClient(AppConfig cfg, Func<Task<string?>> accessToken)
    {
        _cfg = cfg;
        _accessToken = accessToken;
    }

    public async Task<List<AgentDto>> GetAgentsAsync(bool onlyActive) =>
        await GetJsonAsync<List<AgentDto>>($"/api/agents?onlyActive={(onlyActive ? "true" : "false")}");

    public async Task<List<InboxDto>> GetInboxesAsync() => await GetJsonAsync<List<InboxDto>>("/api/inboxes");

    public Task SendTextAsync(string id, string text, string? note = null, string? source = null) =>
        PostJsonAsync($"/api/inboxes/{Uri.EscapeDataString(id)}/text", new { text, note, source });

    public Task SendUrlAsync(string id, string url, string? note = null, string? source = null) =>
        PostJsonAsync($"/api/inboxes/{Uri.EscapeDataString(id)}/url", new { url, note, source });

    public async Task SendFileToInboxAsync(string id, Stream stream, string fileName, string contentType,
        string? note = null, string? source = null)
    {
        using var form = new MultipartFormDataContent();
        var file = new StreamContent(stream);
        file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        form.Add(file, "file", fileName);
        if (note is not null) form.Add(new StringContent(note), "note");
        if (source is not null) form.Add(new StringContent(source), "source");
        await SendAsync(HttpMethod.Post, $"/api/inboxes/{Uri.EscapeDataString(id)}/files", form);
    }

    private async Task<T> GetJsonAsync<T>(string path) where T : new()
    {
        var body = await SendAsync(HttpMethod.Get, path, null);
        return JsonSerializer.Deserialize<T>(body) ?? new T();
    }

    private async Task PostJsonAsync(string path, object payload) =>
        await SendAsync(HttpMethod.Post, path,
            new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"));

    private async Task<string> SendAsync(HttpMethod method, string path, HttpContent? content)
    {
        var token = await _accessToken() ?? throw new InvalidOperationException("Ikke logget ind.");
        using var req = new HttpRequestMessage(method, _cfg.ApiBase + path) { Content = content };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var res = await Http.SendAsync(req);
        var body = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException($"Serveren svarede {(int)res.StatusCode} {res.ReasonPhrase}: {body}".Trim());
        return body;
    }
}
