/*
 * Wraps one HttpClient whose base address comes from settings and whose default Authorization
 * header carries the current bearer token. The GET, POST and DELETE helpers send through
 * SendWithRefreshAsync: on a 401, when a refresh token is held, it calls /auth/refresh and then
 * sends a rebuilt request once more. After that, a non-success status becomes
 * ServerResponseException and an unreadable body becomes ServerProtocolException. Tokens live both
 * in properties and in ISecretStore under keys read from settings; SetToken, SaveTokens and
 * ClearToken keep the header, properties and store in step.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Cynovik.RemoteManager.Core;

namespace Cynovik.RemoteManager.Services;

/// <summary>
/// Thin authenticated HTTP session over the RemoteManager API. Holds the bearer token
/// behind <see cref="ISecretStore"/>.
/// </summary>
public sealed class ServerApiSession
{
    private readonly IConfigService _config;
    private readonly ISecretStore _secrets;
    private readonly HttpClient _http;
    /// <summary>
    /// Both secret-store keys are read from settings once, at construction.
    /// </summary>
    private readonly string _tokenKey;
    private readonly string _refreshKey;

    public ServerApiSession(IConfigService config, ISecretStore secrets, HttpClient http)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // The keys must be set before LoadSavedToken runs, since it reads the store with them.
        _tokenKey = config.Settings.Storage.Server.TokenSecretKey;
        _refreshKey = config.Settings.Storage.Server.RefreshTokenSecretKey;
        // Throws InvalidOperationException when the configured base URL fails normalization, so no
        // session exists without a valid base address.
        ConfigureClient();
        LoadSavedToken();
    }

    /// <summary>Shared HTTP client for services that need direct API calls.</summary>
    public HttpClient Http => _http;

    /// <summary>The signed-in server user.</summary>
    public Models.User? CurrentUser { get; set; }

    /// <summary>
    /// Set only through SetToken, which keeps this property and the request header in step.
    /// </summary>
    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }

    public void SetToken(string? token)
    {
        AccessToken = token;
        // Null, empty or whitespace removes the header; anything else becomes "Bearer <token>".
        // Because this is DefaultRequestHeaders, it applies to every later request on this
        // HttpClient, including calls made through Http.
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(token)
            ? null
            : new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>Persist an access + refresh token.</summary>
    public void SaveTokens(string accessToken, string refreshToken)
    {
        SetToken(accessToken);
        RefreshToken = refreshToken;
        // Both tokens are stored under Environment.UserName as the account name.
        _secrets.Save(_tokenKey, Environment.UserName, accessToken);
        _secrets.Save(_refreshKey, Environment.UserName, refreshToken);
    }

    public void ClearToken()
    {
        // Clears the header, both token properties and the signed-in user, then deletes both
        // stored secrets.
        SetToken(null);
        RefreshToken = null;
        CurrentUser = null;
        _secrets.Delete(_tokenKey);
        _secrets.Delete(_refreshKey);
    }

    /// <summary>Check out a connection's credentials.</summary>
    public Task<ApiCredentialCheckoutResponse?> CheckoutAsync(Guid connectionId, CancellationToken ct)
        => PostJsonAsync<object, ApiCredentialCheckoutResponse>(
            $"/connections/{connectionId}/checkout", new { }, ct);

    public async Task<T?> GetJsonAsync<T>(string path, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendWithRefreshAsync(
            () => new HttpRequestMessage(HttpMethod.Get, path), ct);
        // Any non-success status left after the retry, including a second 401, throws here before
        // the body is read.
        await EnsureSuccessAsync(response, ct);
        return await ReadResponseJsonAsync<T>(response, ct);
    }

    public async Task<TResponse?> PostJsonAsync<TRequest, TResponse>(
        string path, TRequest body, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendWithRefreshAsync(
            () => JsonRequest(HttpMethod.Post, path, body), ct);
        await EnsureSuccessAsync(response, ct);
        return await ReadResponseJsonAsync<TResponse>(response, ct);
    }

    public async Task<T?> DeleteJsonAsync<T>(string path, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendWithRefreshAsync(
            () => new HttpRequestMessage(HttpMethod.Delete, path), ct);
        await EnsureSuccessAsync(response, ct);
        return await ReadResponseJsonAsync<T>(response, ct);
    }

    private void ConfigureClient()
    {
        if (!ServerEndpointPolicy.TryNormalize(
                _config.Settings.Storage.Server.BaseUrl,
                out string normalizedBaseUrl,
                out string error))
        {
            throw new InvalidOperationException(error);
        }

        // Requires an absolute URL; relative paths such as /admin/users resolve against it.
        _http.BaseAddress = new Uri(normalizedBaseUrl, UriKind.Absolute);
    }

    private void LoadSavedToken()
    {
        // The token is kept in the stored entry's Password field. If that is blank, no
        // Authorization header is set.
        string? token = _secrets.Get(_tokenKey)?.Password;
        if (!string.IsNullOrWhiteSpace(token))
        {
            SetToken(token);
        }

        // The refresh token is loaded whether or not an access token was found, and may stay null.
        RefreshToken = _secrets.Get(_refreshKey)?.Password;
    }

    private async Task<HttpResponseMessage> SendWithRefreshAsync(
        Func<HttpRequestMessage> createRequest, CancellationToken ct)
    {
        var response = await _http.SendAsync(createRequest(), ct);
        // The first response is returned untouched unless it is a 401 and a refresh token is held.
        // For example, a 401 with no refresh token goes straight back, and EnsureSuccessAsync then
        // throws ServerResponseException(401).
        if (response.StatusCode != HttpStatusCode.Unauthorized || string.IsNullOrWhiteSpace(RefreshToken))
            return response;

        // The first 401 response is disposed here, because only the resent response is handed to
        // the caller.
        response.Dispose();
        // Whether or not the refresh succeeds, a rebuilt request is sent exactly once more, and no
        // second refresh is attempted. After a successful refresh it carries the new bearer
        // header.
        if (!await TryRefreshAsync(ct))
            return await _http.SendAsync(createRequest(), ct);

        return await _http.SendAsync(createRequest(), ct);
    }

    private async Task<bool> TryRefreshAsync(CancellationToken ct)
    {
        try
        {
            // Posts directly through _http rather than through SendWithRefreshAsync, so a 401 from
            // the refresh call cannot start another refresh.
            using var response = await _http.PostAsJsonAsync(
                "/auth/refresh",
                new ApiRefreshTokenRequest(RefreshToken ?? string.Empty),
                ct);
            // A failing status returns false and leaves the stored tokens as they are.
            if (!response.IsSuccessStatusCode)
                return false;

            var result = await response.Content.ReadFromJsonAsync<ApiCompleteSignInResponse>(ct);
            // The reply counts only if Success is true, a user is present and both tokens are
            // non-blank. Otherwise all tokens are cleared, so later 401s skip refreshing because
            // RefreshToken is null.
            if (result is not { Success: true, User: not null } ||
                string.IsNullOrWhiteSpace(result.AccessToken) ||
                string.IsNullOrWhiteSpace(result.RefreshToken))
            {
                ClearToken();
                return false;
            }

            // The signed-in user is replaced before the new tokens are saved and put in the
            // header.
            CurrentUser = ToUser(result.User);
            SaveTokens(result.AccessToken, result.RefreshToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static HttpRequestMessage JsonRequest<T>(HttpMethod method, string path, T body) =>
        new(method, path) { Content = JsonContent.Create(body) };

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Only a 2xx status passes; otherwise the body is never read and the status code alone is
        // reported.
        if (response.IsSuccessStatusCode)
            return;

        throw new ServerResponseException((int)response.StatusCode);
    }

    private static async Task<T?> ReadResponseJsonAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // A body of the JSON literal null yields null for T. Exceptions other than the three
            // caught kinds pass through unwrapped.
            return await response.Content.ReadFromJsonAsync<T>(ct);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException or InvalidOperationException)
        {
            throw new ServerProtocolException("The service returned an invalid response.", ex);
        }
    }

    private static Models.User ToUser(ApiSessionUser user)
    {
        Models.User result = new()
        {
            Id = user.Id,
            Email = user.Email,
            DisplayName = user.DisplayName,
            Role = user.Role == Core.ApiUserRole.Admin ? Models.UserRole.Admin : Models.UserRole.Standard,
            IsActive = user.IsActive,
            EnforceConnectionAssignments = user.EnforceConnectionAssignments,
        };

        // A null id list adds nothing; each id is added into the collection the new User already
        // holds.
        foreach (Guid id in user.AllowedConnectionIds ?? Array.Empty<Guid>())
            result.AllowedConnectionIds.Add(id);
        return result;
    }
}
