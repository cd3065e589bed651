using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Networking;
using VelteTec.Mobile.Services;

namespace VelteTec.Mobile.ViewModels;

// Unica tela sem sessao: se nao conectarmos agora, nao ha o que restaurar
// offline na proxima abertura. Por isso Offline orienta em vez de so falhar.
public partial class LoginViewModel : ObservableObject
{
    private readonly AuthService _auth;
    private readonly SyncEngine _sync;

    [ObservableProperty] private string email;
    [ObservableProperty] private string password;
    [ObservableProperty] private string? error;
    [ObservableProperty] private bool busy;
    [ObservableProperty] private bool offline;

    public LoginViewModel(AuthService auth, SyncEngine sync)
    {
        _auth = auth;
        _sync = sync;
        email = "";
        password = "";
    }

    [RelayCommand]
    private async Task EnterAsync()
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            Error = "Informe e-mail e senha.";
            return;
        }

        // Sem rede nao ha como autenticar.
        // Marca o estado visivel da tela em vez de so falhar no botao.
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            Offline = true;
            Error = "Conecte-se uma vez para entrar.";
            return;
        }

        // Clears any offline flag left by an earlier attempt before trying again.
        Offline = false;
        Busy = true;
        try
        {
            await _auth.LoginAsync(Email, Password);
            // Sync runs before navigation so home opens with fresh data. If the sync throws, the
            // user stays on this screen even though sign-in already succeeded.
            await _sync.SynchronizeAsync(false);
            await Shell.Current.GoToAsync("//home");
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
        }
        catch (HttpRequestException)
        {
            // Falha de transporte no meio da chamada:
            // mesma orientacao de primeiro uso offline.
            Offline = true;
            Error = "Conecte-se uma vez para entrar.";
        }
        finally
        {
            // Clears Busy on success and failure alike. Exceptions other than the two caught still
            // propagate after this runs.
            Busy = false;
        }
    }
}
