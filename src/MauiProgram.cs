/*
 * Builds the MAUI app and its dependency-injection container. The messenger, session, API client,
 * data layer, services and shell are singletons, so one session, connection holder and queue serve
 * the whole app. Each view model and page is transient and built fresh whenever it is resolved.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using VelteTec.Mobile.Data;
using VelteTec.Mobile.Pages;
using VelteTec.Mobile.Services;
using VelteTec.Mobile.ViewModels;

namespace VelteTec.Mobile;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        var services = builder.Services;
        // The weak-reference default instance is the messenger App sends DarkModeChangedMessage
        // through.
        services.AddSingleton<IMessenger>(WeakReferenceMessenger.Default);
        services.AddSingleton<SessionStore>();
        services.AddSingleton<ApiClient>();
        services.AddSingleton<LocalDatabase>();
        services.AddSingleton<LocalStore>();
        services.AddSingleton<AuthService>();
        services.AddSingleton<SyncEngine>();
        services.AddSingleton<WorkOrderService>();
        // A singleton because App receives it in its constructor and hands it to the window it
        // creates.
        services.AddSingleton<AppShell>();

        services.AddTransient<LoginViewModel>();
        services.AddTransient<HomeViewModel>();
        services.AddTransient<DetailViewModel>();
        services.AddTransient<ExpenseViewModel>();
        services.AddTransient<HistoryViewModel>();
        services.AddTransient<SyncViewModel>();
        services.AddTransient<AgendaViewModel>();

        services.AddTransient<LoginPage>();
        services.AddTransient<HomePage>();
        services.AddTransient<ExecutePage>();
        services.AddTransient<ExpensePage>();
        services.AddTransient<HistoryPage>();
        services.AddTransient<SyncPage>();
        services.AddTransient<AgendaPage>();

        return builder.Build();
    }
}
