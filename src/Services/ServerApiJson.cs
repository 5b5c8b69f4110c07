/*
 * Reads the JSON body of a pending HTTP response, and separates two kinds of failure. A
 * non-success status throws ServerResponseException with the numeric code. Deserialization errors
 * of three kinds (JSON, not supported, invalid operation) are wrapped in ServerProtocolException.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Cynovik.RemoteManager.Services;

internal static class HttpClientJsonExtensions
{
    public static async Task<T?> ReadJsonAsync<T>(this Task<HttpResponseMessage> task, CancellationToken ct)
    {
        using HttpResponseMessage response = await task;
        if (!response.IsSuccessStatusCode)
            throw new ServerResponseException((int)response.StatusCode);

        try
        {
            return await response.Content.ReadFromJsonAsync<T>(ct);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException or InvalidOperationException)
        {
            throw new ServerProtocolException("The service returned an invalid response.", ex);
        }
    }
}

public sealed class ServerResponseException : Exception
{
    public ServerResponseException(int statusCode)
        : base("The service returned an error response.")
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// The numeric HTTP status, e.g. 404, which ServerAdminService tests to detect a missing
    /// endpoint.
    /// </summary>
    public int StatusCode { get; }
}

public sealed class ServerProtocolException : Exception
{
    public ServerProtocolException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
