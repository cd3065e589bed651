using VelteTec.Mobile.Data;
using VelteTec.Mobile.Pages;
using VelteTec.Mobile.Services;

namespace VelteTec.Mobile;

/// <summary>
/// //login and //home, plus the routes the screens navigate to. A stored session reopens that
/// user's local store and starts on Home.
/// </summary>
public sealed class AppShell : Shell
{
    public AppShell(AuthService auth, LocalDatabase database)
    {
        Items.Add(new ShellContent { Route = "login", ContentTemplate = new DataTemplate(typeof(LoginPage)) });
        Items.Add(new ShellContent { Route = "home", ContentTemplate = new DataTemplate(typeof(HomePage)) });
        Routing.RegisterRoute("detail", typeof(ExecutePage));
        Routing.RegisterRoute("expense", typeof(ExpensePage));
        Routing.RegisterRoute("history", typeof(HistoryPage));
        Routing.RegisterRoute("sync", typeof(SyncPage));
        Routing.RegisterRoute("agenda", typeof(AgendaPage));

        if (auth.IsSignedIn && auth.CurrentUser is { } user)
        {
            _ = database.OpenAsync(user.Id);
            CurrentItem = Items[1];
        }
    }
}
