namespace VelteTec.Mobile.Services;

/// <summary>
/// Host único da API — produção. Altere só aqui se mudar o domínio.
/// </summary>
internal static class ApiHost
{
    public const string Production = "https://api.service.example";
    public const string Development = "http://10.0.2.2:5288";

    /// <summary>
    /// Every ApiClient takes its base address from this value.
    /// </summary>
    public static string Current => Production;
}
