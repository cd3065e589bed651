using CommunityToolkit.Mvvm.Messaging;
using VelteTec.Mobile.Messages;

namespace VelteTec.Mobile;

public partial class App : Application
{
    private readonly AppShell _shell;

    public App(AppShell shell, IMessenger messenger)
    {
        InitializeComponent();
        _shell = shell;
        // HomePage listens, to fix the list colours for the new theme.
        RequestedThemeChanged += (_, e) => messenger.Send(new DarkModeChangedMessage(e.RequestedTheme == AppTheme.Dark));
    }

    protected override Window CreateWindow(IActivationState? activationState) => new(_shell);
}
