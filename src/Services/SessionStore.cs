/*
 * Stores the session under three fixed keys. The two tokens go in SecureStorage and the user JSON
 * in Preferences. The async SecureStorage calls are blocked on, so every property can be read and
 * set synchronously. Setting a null or blank value deletes the key instead of storing it.
 */
namespace VelteTec.Mobile.Services;

/// <summary>
/// Persists the session: the tokens in MAUI SecureStorage, the user in Preferences. Each property
/// reads and writes straight through, so there is no cached copy to go stale.
/// </summary>
public sealed class SessionStore
{
    private const string AccessKey = "veltetec.access";
    private const string RefreshKey = "veltetec.refresh";
    private const string UserJsonKey = "veltetec.user";

    public string? AccessToken
    {
        // The getter blocks the calling thread until the secure-storage read finishes.
        get => SecureStorage.Default.GetAsync(AccessKey).GetAwaiter().GetResult();
        set => SetOrRemoveSecret(AccessKey, value);
    }

    public string? RefreshToken
    {
        get => SecureStorage.Default.GetAsync(RefreshKey).GetAwaiter().GetResult();
        set => SetOrRemoveSecret(RefreshKey, value);
    }

    public string? UserJson
    {
        get => Preferences.Default.Get<string?>(UserJsonKey, null);
        set => SetOrRemove(UserJsonKey, value);
    }

    /// <summary>
    /// Only the access token counts here. A stored refresh token or user without an access token is
    /// not a session.
    /// </summary>
    public bool HasSession => !string.IsNullOrWhiteSpace(AccessToken);

    public void Clear()
    {
        SecureStorage.Default.Remove(AccessKey);
        SecureStorage.Default.Remove(RefreshKey);
        Preferences.Default.Remove(UserJsonKey);
    }

    private static void SetOrRemove(string key, string? value)
    {
        // A value that is only whitespace counts as blank, so it removes the key rather than being
        // stored.
        if (string.IsNullOrWhiteSpace(value))
            Preferences.Default.Remove(key);
        else
            Preferences.Default.Set(key, value);
    }

    private static void SetOrRemoveSecret(string key, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            SecureStorage.Default.Remove(key);
        else
            SecureStorage.Default.SetAsync(key, value).GetAwaiter().GetResult();
    }
}
