/*
 * Sends JSON and multipart requests to the API over one HttpClient, adding the bearer token from
 * SessionStore to each call. The public methods each pass a request factory to SendAsync.
 * SendAsync sends the request, and on a 401 it refreshes the tokens under a lock and sends the
 * request once more. ReadAsync then deserializes the response or throws ApiException. The tokens
 * live in SessionStore, and ApplyAccessToken copies them onto the client's default headers before
 * every send.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VelteTec.Mobile.Models;

namespace VelteTec.Mobile.Services;

public sealed class ApiClient
{
    /// <summary>
    /// These options are shared, and AuthService uses them too: property names are written in
    /// camelCase and matched case-insensitively when read.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly SessionStore _session;
    private readonly HttpClient _http;
    /// <summary>
    /// An async lock with one slot, so that only one token refresh runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public ApiClient(SessionStore session)
    {
        _session = session;
        // Relative paths such as "/auth/refresh" resolve against this base address, which
        // ApiHost.Current supplies.
        _http = new HttpClient { BaseAddress = new Uri(ResolveBaseUrl()) };
        ApplyAccessToken();
    }

    /// <summary>
    /// This method checks the status itself because it reads raw bytes and does not pass through
    /// ReadAsync.
    /// </summary>
    public async Task<byte[]> GetBytesAsync(string path, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, path), cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadErrorAsync(response, cancellationToken);
            throw new ApiException(response.StatusCode, error?.Message ?? "Falha na comunicação.", error?.Code);
        }

        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    public async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, path), cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    /// <summary>
    /// It takes a factory rather than ready content, because a retry after a refresh must build a
    /// new request with new content.
    /// </summary>
    public async Task<T> PostMultipartAsync<T>(string path, Func<MultipartFormDataContent> contentFactory, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = contentFactory()
        }, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    public async Task<T> PostAsync<T>(string path, object? body, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path);
            // A null body sends a POST with no content.
            if (body is not null)
                request.Content = JsonContent.Create(body, options: Json);
            return request;
        }, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    /// <summary>
    /// No refresh or retry happens here: the caller gets the response whatever its status and must
    /// dispose it.
    /// </summary>
    public async Task<HttpResponseMessage> SendRawAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
    {
        ApplyAccessToken();
        return await _http.SendAsync(request, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> factory, CancellationToken cancellationToken)
    {
        ApplyAccessToken();
        var response = await _http.SendAsync(factory(), cancellationToken);
        // The response is returned unchanged unless it is a 401 and a refresh token exists. A 401
        // with no refresh token therefore reaches ReadAsync and becomes an ApiException with
        // status 401.
        if (response.StatusCode != HttpStatusCode.Unauthorized || string.IsNullOrWhiteSpace(_session.RefreshToken))
            return response;

        // The first response is disposed before retrying. The factory is called again because a
        // request message cannot be sent twice.
        response.Dispose();
        // When the refresh fails, the method builds a 401 whose body holds an ApiError, so
        // ReadErrorAsync finds the expired-session message.
        if (!await TryRefreshAsync(cancellationToken))
            return new HttpResponseMessage(HttpStatusCode.Unauthorized)
            {
                Content = JsonContent.Create(new ApiError("Sessão expirada. Entre novamente."), options: Json)
            };

        // The header is applied again so that the retry carries the new access token.
        ApplyAccessToken();
        return await _http.SendAsync(factory(), cancellationToken);
    }

    private async Task<bool> TryRefreshAsync(CancellationToken cancellationToken)
    {
        // Callers that hit a 401 at the same time queue here, one after another.
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            // This is checked again inside the lock, because a refresh that failed while this call
            // waited has cleared the session.
            if (string.IsNullOrWhiteSpace(_session.RefreshToken))
                return false;

            using var request = new HttpRequestMessage(HttpMethod.Post, "/auth/refresh")
            {
                Content = JsonContent.Create(new RefreshRequest(_session.RefreshToken!), options: Json)
            };
            request.Headers.Authorization = null;
            using var response = await _http.SendAsync(request, cancellationToken);
            // A rejected refresh clears the whole session, so HasSession is false afterwards.
            if (!response.IsSuccessStatusCode)
            {
                _session.Clear();
                return false;
            }

            var auth = await response.Content.ReadFromJsonAsync<AuthResponse>(Json, cancellationToken);
            // A success response with a null body returns false and leaves the stored tokens in
            // place.
            if (auth is null)
                return false;

            _session.AccessToken = auth.AccessToken;
            _session.RefreshToken = auth.RefreshToken;
            return true;
        }
        finally
        {
            // The release is in finally, so a refresh that throws or is cancelled does not block
            // later refreshes.
            _refreshGate.Release();
        }
    }

    private void ApplyAccessToken()
    {
        // The header is rebuilt from the store on every call, and a blank token removes it.
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(_session.AccessToken)
            ? null
            : new AuthenticationHeaderValue("Bearer", _session.AccessToken);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadErrorAsync(response, cancellationToken);
            throw new ApiException(response.StatusCode, error?.Message ?? "Falha na comunicação.", error?.Code);
        }

        // The null-forgiving operator means that a JSON body of null comes back as null for T.
        return (await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken))!;
    }

    /// <summary>
    /// An empty or non-JSON error body reads as no ApiError, so the caller still gets the status.
    /// </summary>
    internal static async Task<ApiError?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try { return await response.Content.ReadFromJsonAsync<ApiError>(Json, cancellationToken); }
        catch (JsonException) { return null; }
    }

    private static string ResolveBaseUrl() => ApiHost.Current;
}

/// <summary>
/// Carries the HTTP status and an optional error code taken from the server's ApiError.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(HttpStatusCode statusCode, string message, string? code = null) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public HttpStatusCode StatusCode { get; }
    public string? Code { get; }
}
