/*
 * Wraps the Viber public-account REST API. Every call goes through PostAsync, which sends JSON and
 * requires both an HTTP success and a body status of 0. Connecting checks the token and webhook,
 * finds the first superadmin member and registers the webhook. It then returns settings with the
 * protected token and that member as sender. Sending unprotects the token and posts text truncated
 * to 6000 characters.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace RENLAVO.Backup.Core;

public sealed class ViberClient : IChannelPublisher, IDisposable
{
    private readonly HttpClient client;
    public ViberClient(HttpMessageHandler? handler = null)
    {
        // The default handler turns off automatic redirects. An injected handler is used exactly
        // as given.
        client = handler == null
            ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            : new HttpClient(handler);
        // The trailing slash makes relative operation names such as "post" resolve under /pa/
        // rather than replacing its last segment.
        client.BaseAddress = new Uri("https://chatapi.viber.com/pa/");
        client.Timeout = TimeSpan.FromSeconds(20);
    }
    private async Task<JsonElement> PostAsync(string operation, object body, CancellationToken token)
    {
        using var response = await client.PostAsJsonAsync(operation, body, token);
        if (!response.IsSuccessStatusCode) throw new IOException(
            $"Viber returned HTTP {(int)response.StatusCode}. Delivery may be uncertain; the message will not be retried automatically.");
        using var doc = await JsonDocument.ParseAsync(
            await response.Content.ReadAsStreamAsync(token), cancellationToken: token);
        // When status is missing, the message reports code -1.
        if (!doc.RootElement.TryGetProperty("status", out var status) || status.GetInt32() != 0)
        {
            var code = status.ValueKind == JsonValueKind.Number ? status.GetInt32() : -1;
            throw new IOException("Viber rejected the request. Status: " + code +
                ". Check the channel token, superadmin, and registered webhook.");
        }
        // The document is disposed on return, so the root is cloned to stay readable afterwards.
        return doc.RootElement.Clone();
    }
    public async Task<ViberSettings> ConnectAsync(string channelToken, string webhookUrl, bool dailySummary,
        CancellationToken cancellation)
    {
        if (string.IsNullOrWhiteSpace(channelToken)) throw new ArgumentException("Enter your Viber Channel token.");
        if (!Uri.TryCreate(webhookUrl, UriKind.Absolute, out var webhook) || webhook.Scheme != "https" ||
            webhook.IsLoopback || webhook.UserInfo.Length > 0)
            throw new ArgumentException("The Viber webhook must use a public HTTPS URL.");
        // account_info can already consume a Viber API message. Never retry it
        // automatically; a False result can still leave an ambiguous delivery.
        var account = await PostAsync("get_account_info", new { auth_token = channelToken }, cancellation);
        // When no member has the superadmin role, FirstOrDefault yields a default element whose
        // kind is Undefined.
        var sender = account.GetProperty("members").EnumerateArray().FirstOrDefault(x =>
            x.TryGetProperty("role", out var role) && role.GetString() == "superadmin");
        if (sender.ValueKind == JsonValueKind.Undefined) throw new IOException(
            "The channel has no available superadmin sender. Use the channel's Developer Tools token.");
        // The webhook is registered only after a sender has been found.
        await PostAsync("set_webhook", new { auth_token = channelToken, url = webhookUrl }, cancellation);
        return new ViberSettings
        {
            Enabled = true, ProtectedToken = SecretProtection.Protect(channelToken),
            SenderId = sender.GetProperty("id").GetString()!, WebhookUrl = webhookUrl,
            DailySummary = dailySummary, LastDeliveryStatus = "Connected; no message sent",
        };
    }
    public async Task SendAsync(ViberSettings settings, string message, CancellationToken token)
    {
        // A disabled channel returns without any request.
        if (!settings.Enabled) return;
        if (message.Length > 6000) message = message[..6000];
        // A False Viber status can still mean the subscriber received the message.
        await PostAsync("post", new
        {
            auth_token = SecretProtection.Unprotect(settings.ProtectedToken),
            from = settings.SenderId,
            type = "text",
            text = message,
        }, token);
    }
    public void Dispose() => client.Dispose();
}
