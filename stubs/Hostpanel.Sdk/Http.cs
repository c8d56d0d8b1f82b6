// Stand-in for the hosting panel's SDK: the bounded HTTP a plug-in sends its calls through.
namespace Hostpanel.Sdk.Plugins.Http;

public enum PluginHttpFault
{
    TooLarge,
    Redirected,
    TimedOut,
    Unreachable,
}

public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"HTTP fault: {fault}.", inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>Sends and reads under a deadline measured on the given clock.</summary>
public sealed class PluginHttp(TimeProvider time)
{
    private const int ChunkBytes = 81920;

    public async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request,
        TimeSpan deadline, CancellationToken ct)
    {
        using var timer = new CancellationTokenSource(deadline, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut);
        }
        catch (HttpRequestException exception)
        {
            throw new PluginHttpException(PluginHttpFault.Unreachable, exception);
        }
    }

    /// <summary>The body as bytes, refused once it passes <paramref name="maxBytes"/>.</summary>
    public async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan deadline,
        CancellationToken ct)
    {
        using var timer = new CancellationTokenSource(deadline, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            await using var body = await response.Content.ReadAsStreamAsync(linked.Token);
            using var kept = new MemoryStream();
            var chunk = new byte[ChunkBytes];
            int read;
            while ((read = await body.ReadAsync(chunk, linked.Token)) > 0)
            {
                if (kept.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.TooLarge);
                }

                kept.Write(chunk, 0, read);
            }

            return kept.ToArray();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut);
        }
    }

    /// <summary>Refuses an answer to a request that was not sent to <paramref name="expected"/>'s host.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri expected)
    {
        if (!string.Equals(response.RequestMessage?.RequestUri?.Host, expected.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginHttpException(PluginHttpFault.Redirected);
        }
    }
}
