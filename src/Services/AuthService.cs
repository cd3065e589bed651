/*
 * Signs a technician in and out. Login posts the credentials through SendRawAsync, so a 401 for a
 * bad password does not start a token refresh. A successful login that passes the role check
 * stores both tokens and the user in SessionStore, then opens the local database for that user.
 * Logout clears the session and closes the database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using VelteTec.Mobile.Data;
using VelteTec.Mobile.Models;

namespace VelteTec.Mobile.Services;

public sealed class AuthService
{
    public const string TechnicianRole = "Technician";
    private readonly ApiClient _api;
    private readonly SessionStore _session;
    private readonly LocalDatabase _database;

    public AuthService(ApiClient api, SessionStore session, LocalDatabase database)
    {
        _api = api;
        _session = session;
        _database = database;
    }

    public bool IsSignedIn => _session.HasSession;

    public UserDto? CurrentUser
    {
        get
        {
            // The user is read from the stored JSON each time. A blank value means no user is
            // signed in.
            if (string.IsNullOrWhiteSpace(_session.UserJson))
                return null;
            return JsonSerializer.Deserialize<UserDto>(_session.UserJson, ApiClient.Json);
        }
    }

    public async Task LoginAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/auth/login")
        {
            Content = JsonContent.Create(new LoginRequest(email.Trim(), password), options: ApiClient.Json)
        };

        using var response = await _api.SendRawAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await ApiClient.ReadErrorAsync(response, cancellationToken);
            // A 403 shows the server's own message. Every other failure shows the generic
            // wrong-credentials text.
            if (response.StatusCode == HttpStatusCode.Forbidden)
                throw new ApiException(response.StatusCode, error?.Message ?? "Acesso negado.", error?.Code);
            throw new ApiException(response.StatusCode, "E-mail ou senha inválidos.", error?.Code);
        }

        var auth = await response.Content.ReadFromJsonAsync<AuthResponse>(ApiClient.Json, cancellationToken)
                   ?? throw new ApiException(response.StatusCode, "Resposta de login inválida.");

        // The role is matched case-insensitively. A user without the role is rejected before any
        // token is saved.
        if (!auth.User.Roles.Contains(TechnicianRole, StringComparer.OrdinalIgnoreCase))
            throw new ApiException(response.StatusCode, "Use o painel web para gestão. Este app é só do Technician.");

        // The session is written first and the database opened last, so if opening fails the
        // tokens are already stored.
        _session.AccessToken = auth.AccessToken;
        _session.RefreshToken = auth.RefreshToken;
        _session.UserJson = JsonSerializer.Serialize(auth.User, ApiClient.Json);
        await _database.OpenAsync(auth.User.Id, cancellationToken);
    }

    public Task Logout()
    {
        // The session is cleared at once, and the returned task completes when the database has
        // closed.
        _session.Clear();
        return _database.CloseAsync();
    }
}
