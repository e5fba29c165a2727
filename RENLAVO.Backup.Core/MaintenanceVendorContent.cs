using System.IO;
using System.Net.Http;
using System.Text;

namespace RENLAVO.Backup.Core;

public interface IMaintenanceVendorContent
{
    Task<string> ReadAsync(string uri, CancellationToken token);
}

/// <summary>
/// Bounded HTTPS reader for official vendor metadata: trusted sources only,
/// redirects refused and the text decoded as strict UTF-8.
/// </summary>
public sealed class MaintenanceVendorContent : IMaintenanceVendorContent, IDisposable
{
    private readonly HttpClient http;
    private readonly int maximumBytes;

    public MaintenanceVendorContent(HttpMessageHandler? handler = null, int maximumBytes = 1_048_576)
    {
        http = new HttpClient(handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false
        });
        this.maximumBytes = maximumBytes;
    }

    public async Task<string> ReadAsync(string uri, CancellationToken token)
    {
        // The trust check runs before any request is built, so an untrusted address never reaches
        // the network.
        if (!MaintenanceSuggestionSources.IsTrustedSource(uri))
            throw new IOException("The vendor source is not a trusted official address.");
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.UserAgent.ParseAdd("RENLAVO-Backup-Maintenance/1.8");
        // Reading headers only lets the size checks run before the body is buffered.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if ((int)response.StatusCode is >= 300 and < 400)
            throw new IOException("The vendor source redirected and was not accepted.");
        response.EnsureSuccessStatusCode();
        // An absent Content-Length compares false here, so unknown lengths fall through to the
        // streaming limit below.
        if (response.Content.Headers.ContentLength > maximumBytes)
            throw new IOException("The vendor source exceeded its safe size.");
        await using var input = await response.Content.ReadAsStreamAsync(token);
        using var content = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            // Checked before writing, so the buffer never exceeds maximumBytes; a body of exactly
            // maximumBytes is accepted.
            if (content.Length + read > maximumBytes)
                throw new IOException("The vendor source exceeded its safe size.");
            content.Write(buffer, 0, read);
        }
        // Strict decoding throws on malformed UTF-8 instead of substituting characters; only the
        // written length of the pooled buffer is decoded.
        return new UTF8Encoding(false, true).GetString(content.GetBuffer(), 0, (int)content.Length);
    }

    public void Dispose() => http.Dispose();
}
