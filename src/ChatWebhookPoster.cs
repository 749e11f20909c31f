using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Enums;

namespace CYVITIX.Integration.Adapters;

/// <summary>
/// Posts a provider-native JSON payload to an incoming-webhook URL and maps the
/// HTTP outcome to an <see cref="AdapterResult"/>.
/// </summary>
/// <remarks>
/// The chat webhook adapters have much in common: one URL, one POST, and the same
/// failure classification. Their only real differences are the provider name and
/// the shape of the JSON body (Cards v2 vs Block Kit). This helper holds the shared
/// half; each adapter keeps its own message-rendering methods.
/// </remarks>
internal static class ChatWebhookPoster
{
    /// <summary>
    /// Null properties are omitted, for example a Cards v2 header subtitle when HeaderSubtitle
    /// returns null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static async Task<AdapterResult> PostJsonAsync(
        IHttpClientFactory httpClientFactory,
        ILogger logger,
        string? targetUrl,
        object body,
        string tenantCode,
        string provider,
        CancellationToken cancellationToken)
    {
        // A missing URL fails without a request and without an error class.
        if (string.IsNullOrWhiteSpace(targetUrl))
        {
            return AdapterResult.Fail($"{provider} webhook URL is not configured");
        }

        var json = JsonSerializer.Serialize(body, JsonOptions);
        // Uses the named client "integration-webhook", so timeouts and handlers come from that
        // registration.
        var client = httpClientFactory.CreateClient("integration-webhook");

        // Disposing the request also disposes its StringContent.
        using var request = new HttpRequestMessage(HttpMethod.Post, targetUrl)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };

        try
        {
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The provider's response body is put in the failure message to help diagnosis.
                var detail = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                return AdapterResult.Fail(
                    $"{provider} delivery failed: {(int)response.StatusCode} {detail}",
                    ClassifyStatus((int)response.StatusCode));
            }

            logger.LogInformation("{Provider} message delivered for tenant {Tenant}", provider, tenantCode);
            // Webhooks return no message id, so a random GUID in N format stands in as the
            // external id.
            return AdapterResult.Ok("Message", Guid.NewGuid().ToString("N"));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "{Provider} delivery error for tenant {Tenant}", provider, tenantCode);
            return AdapterResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Unlisted statuses, including 5xx, return null (unclassified).
    /// </summary>
    internal static CrmErrorClass? ClassifyStatus(int statusCode) => statusCode switch
    {
        400 => CrmErrorClass.InvalidPayload,
        401 or 403 => CrmErrorClass.AuthFailed,
        404 or 410 => CrmErrorClass.NotFound,
        429 => CrmErrorClass.RateLimited,
        _ => null,
    };
}
