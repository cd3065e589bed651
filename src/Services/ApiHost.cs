namespace VelteTec.Mobile.Services;

/// <summary>
/// Host único da API — produção. Altere só aqui se mudar o domínio.
/// </summary>
internal static class ApiHost
{
    public const string Production = "https://api.service.example";
    public const string Development = "http://10.0.2.2:5288";

    /// <summary>
    /// Every ApiClient takes its base address from this value; VELTETEC_API_URL points it at another
    /// host (a test server), otherwise it is Production.
    /// </summary>
    public static string Current =>
        Environment.GetEnvironmentVariable("VELTETEC_API_URL") is { Length: > 0 } url ? url : Production;
}
