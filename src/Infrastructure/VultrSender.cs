using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Vultr.Domain;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure;

/// <summary>
/// The single place a call to the platform goes out from. It builds the request, checks
/// that the answer came from the configured address and was not a redirect, reads the body
/// within the size and time limits, and then divides the answers up: a refusal the platform
/// classifies comes back as a failure value, and everything else unexpected raises.
/// </summary>
internal sealed class VultrSender(
    HttpClient http,
    VultrEndpoint endpoint,
    ILogger logger,
    VultrLimits limits,
    TimeProvider time)
{
    private const string JsonMediaType = "application/json";
    private readonly HttpClient _client = http;
    // Sends and reads under the deadline and the body size limit.
    private readonly PluginHttp _http = new(time);
    private readonly VultrEndpoint _endpoint = endpoint;
    private readonly ILogger _logger = logger;
    private readonly VultrLimits _limits = limits;

    public async Task<VultrResult> SendAsync(VultrCall call, CancellationToken ct)
    {
        // The body of a success is read within the limits and then dropped; only a refusal is
        // passed on.
        return (await ExchangeAsync(call, ct)).Failure is { } stop ? VultrResult.Fail(stop) : VultrResult.Accept();
    }

    public async Task<VultrResult<TWire>> SendAsync<TWire>(VultrCall call, CancellationToken ct)
        where TWire : class
    {
        var reply = await ExchangeAsync(call, ct);
        // The answer text is read into TWire only on success; a refusal never reaches Read.
        return reply.Failure is { } stop
            ? VultrResult<TWire>.Fail(stop)
            : VultrResult<TWire>.Accept(Read<TWire>(call, reply.Value));
    }

    /// <summary>
    /// The status number the platform wrote into an error body, or nothing when the body
    /// carries none or is not valid JSON.
    /// </summary>
    private static int? ReadErrorStatus(string text)
    {
        try
        {
            // A body of JSON null gives nothing here, the same as a body with no status.
            return JsonSerializer.Deserialize<VultrErrorWire>(text, VultrJson.Options)?.Status;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a successful answer into the expected shape; an empty answer or one that is not
    /// the expected JSON raises here, where the call is still in hand to be named.
    /// </summary>
    private static TWire Read<TWire>(VultrCall call, VultrReply reply) where TWire : class
    {
        try
        {
            return JsonSerializer.Deserialize<TWire>(reply.Text, VultrJson.Options)
                ?? throw new VultrApiException(
                    VultrApiFailureKind.Unexpected, call.Operation, reply.Status, "the answer is empty");
        }
        catch (JsonException)
        {
            throw new VultrApiException(
                VultrApiFailureKind.Unexpected, call.Operation, reply.Status, "the answer is not the expected JSON");
        }
    }

    /// <summary>
    /// The platform answers at the address the plugin was configured with. A redirect is
    /// refused, and so is an answer whose final host is not the configured one.
    /// </summary>
    private void RequireApiAnswer(VultrCall call, HttpResponseMessage response)
    {
        // Checked before the body is read. Without it, a 3xx would fall to Classify as a
        // non-success and could come back as a refusal.
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            throw new VultrApiException(VultrApiFailureKind.Unexpected, call.Operation, response.StatusCode,
                "the platform answered with a redirect");
        }

        // A host mismatch raises PluginHttpException, which the caller translates with this
        // response's status.
        PluginHttp.EnsureFinalHost(response, _endpoint.BaseAddress);
    }

    /// <summary>
    /// Sends a call and reads the body the platform answered with, within the size and time
    /// limits. A success or a classified refusal comes back as a value; an unexpected answer
    /// and a transport fault both raise. The request and the response are disposed on every
    /// path.
    /// </summary>
    private async Task<VultrResult<VultrReply>> ExchangeAsync(VultrCall call, CancellationToken ct)
    {
        // Disposing the request also disposes its JSON content.
        using var message = BuildMessage(call);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(_client, message, _limits.Deadline, ct);
        }
        catch (PluginHttpException exception)
        {
            // No status is known yet, so the exception carries none.
            throw Translate(call, null, exception);
        }

        using (response)
        {
            try
            {
                // Inside the try so that a foreign final host is translated with the answer's
                // status, like an oversized body.
                RequireApiAnswer(call, response);
                var bytes = await _http.ReadBoundedAsync(response, _limits.MaxBodyBytes, _limits.Deadline, ct);
                // Decoded as UTF-8 whatever charset the answer declares. The text is copied out
                // before the response is disposed, so Read can use it afterwards.
                return Classify(call, response, Encoding.UTF8.GetString(bytes));
            }
            catch (PluginHttpException exception)
            {
                throw Translate(call, response.StatusCode, exception);
            }
        }
    }

    private VultrResult<VultrReply> Classify(VultrCall call, HttpResponseMessage response, string text)
    {
        if (response.IsSuccessStatusCode)
        {
            return VultrResult<VultrReply>.Accept(new VultrReply(response.StatusCode, text));
        }

        // The status written in the body may be missing. VultrErrors decides with the HTTP status
        // alone or with both.
        if (VultrErrors.Classify(response.StatusCode, ReadErrorStatus(text)) is { } stop)
        {
            // Only the operation and the status are logged, never the body text.
            _logger.LogWarning("Vultr {Operation} was refused (HTTP {Status}).",
                call.Operation, (int)response.StatusCode);
            return VultrResult<VultrReply>.Fail(stop);
        }

        // Every non-success that VultrErrors does not classify raises, with its kind taken from
        // the HTTP status.
        throw new VultrApiException(VultrErrors.KindOf(response.StatusCode), call.Operation,
            response.StatusCode, "unexpected answer");
    }

    /// <summary>
    /// Turns a transport fault into the plugin's exception: an oversized answer and a
    /// foreign final address are unexpected answers, a timeout and an unreachable platform
    /// keep their own kinds, and any other fault is a programming error.
    /// </summary>
    private static VultrApiException Translate(
        VultrCall call, HttpStatusCode? status, PluginHttpException exception) => exception.Fault switch
    {
        PluginHttpFault.TooLarge => Refuse(call, status, "the answer is larger than the plugin reads"),
        PluginHttpFault.Redirected => Refuse(call, status, "the answer did not come from the platform's address"),
        PluginHttpFault.TimedOut => new(VultrApiFailureKind.TimedOut, call.Operation,
            "the platform did not answer within the deadline"),
        PluginHttpFault.Unreachable => new(VultrApiFailureKind.Unreachable, call.Operation,
            "the platform could not be reached"),
        _ => throw new InvalidOperationException("Unknown HTTP fault."),
    };

    private static VultrApiException Refuse(VultrCall call, HttpStatusCode? status, string problem)
    {
        // No status means the fault came before any response, as when sending failed.
        return status.HasValue
            ? new VultrApiException(VultrApiFailureKind.Unexpected, call.Operation, status.Value, problem)
            : new VultrApiException(VultrApiFailureKind.Unexpected, call.Operation, problem);
    }

    /// <summary>
    /// Builds the request with the resolved URL, the authorization header, a JSON accept
    /// header and, when there is one, the JSON body.
    /// </summary>
    private HttpRequestMessage BuildMessage(VultrCall call)
    {
        // The URL and the authorization header are built afresh for every request from the
        // configured endpoint.
        var request = new HttpRequestMessage(call.Method, _endpoint.Resolve(call.Path, call.Query))
        {
            Headers = { Authorization = _endpoint.Authorization() },
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));

        // A call with no body sends no content, and so no content type.
        if (call.Body is { } body)
        {
            request.Content = new StringContent(body, Encoding.UTF8, JsonMediaType);
        }

        return request;
    }
}
